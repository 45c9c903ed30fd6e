/*
 * Prints one sales invoice as a GST tax invoice. PrintAsync loads the company record, asks the
 * user for a printer, sizes a FixedPage from the chosen media and orientation, and places the
 * panel that Build returns inside fixed margins before sending a one-page FixedDocument. Build
 * stacks the header, title band, party and meta columns, item table, sums and signature block top
 * to bottom. Its local functions share the brushes and the grids being filled, so each grid must
 * exist before the helper that writes into it is called. Quantities, rates and counts are
 * formatted with the invariant culture.
 */
using System.Printing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using IxraLin.Domain;
using IxraLin.Services.Core;
using IxraLin.Services.Sales;
using Microsoft.Extensions.DependencyInjection;

namespace IxraLin.App.Ui;

/// <summary>
/// GST tax invoice laid out on a FixedPage and sent to the printer chosen in
/// the PrintDialog as a single-page FixedDocument. A4 portrait 210 × 297 mm
/// when the printer reports no media size.
/// </summary>
public static class InvoicePrinter
{
    /// <summary>
    /// 210 mm ÷ 25.4 mm per inch × 96 gives about 793.7 DIP; the height gives about 1122.5. These
    /// are used only when the print ticket reports no media width or height.
    /// </summary>
    const double A4Width = 210 / 25.4 * 96;   // device-independent pixels (96 dpi)
    const double A4Height = 297 / 25.4 * 96;

    /// <summary>
    /// Quantity, GST rate, line number and bag count strings use this culture, so separators do not
    /// follow the machine's regional settings; Money's ToString is called without it.
    /// </summary>
    static readonly System.Globalization.CultureInfo Inv =
        System.Globalization.CultureInfo.InvariantCulture;

    public static async Task PrintAsync(SalesInvoice inv, SessionInfo session)
    {
        // The company is fetched before the dialog opens, so the lookup happens even when the user
        // then cancels; GetRequiredService throws if CompanyService is not registered.
        var company = await App.Services.GetRequiredService<CompanyService>().GetCompanyAsync(session.CompanyId);

        var dlg = new PrintDialog();
        // ShowDialog returns a nullable bool, and both false and null end the method without
        // printing.
        if (dlg.ShowDialog() != true) return;

        // A4 portrait. The printed size follows the chosen media; orientation the user picked.
        double pageW = dlg.PrintTicket.PageMediaSize?.Width ?? A4Width;
        // Width and height fall back independently, so a ticket reporting only one of them still
        // gets A4 for the other.
        double pageH = dlg.PrintTicket.PageMediaSize?.Height ?? A4Height;
        // In landscape the two sides are swapped, so the FixedPage's width is the long edge.
        if (dlg.PrintTicket.PageOrientation == PageOrientation.Landscape)
        { (pageW, pageH) = (pageH, pageW); }

        var page = new FixedPage { Width = pageW, Height = pageH, Background = Brushes.White };
        var logo = await ImageLoader.LoadStoredAsync(company.LogoPath);
        var content = Build(inv, company, session, logo);
        // 76 is twice the 38 DIP margin (about 10 mm); on A4 portrait the content is 793.7 − 76 ≈
        // 717.7 DIP wide, and every star column inside Build shares what is left of that width.
        content.Width = pageW - 76;   // 38 px margins each side
        FixedPage.SetLeft(content, 38); FixedPage.SetTop(content, 38);
        page.Children.Add(content);

        // Single-page FixedDocument wrapping the laid-out page.
        // PageContent implements IAddChild explicitly, so the page is added through the interface.
        var pc = new PageContent(); ((System.Windows.Markup.IAddChild)pc).AddChild(page);
        var fixedDoc = new FixedDocument();
        // The paginator's page size is set to match the FixedPage so the printed page and the
        // laid-out page agree.
        fixedDoc.DocumentPaginator.PageSize = new Size(pageW, pageH);
        fixedDoc.Pages.Add(pc);

        // The string is the job description passed to the print queue.
        dlg.PrintDocument(fixedDoc.DocumentPaginator, $"Invoice {inv.InvoiceNo}");
    }

    /// <summary>
    /// Returns a StackPanel of all invoice sections. Its width is set by the caller, and the item
    /// table's Description column takes whatever width the fixed columns leave.
    /// </summary>
    static StackPanel Build(SalesInvoice inv, CompanyInfo c, SessionInfo s, BitmapSource logoImage)
    {
        var dark = new SolidColorBrush(Color.FromRgb(17, 17, 17));
        var grey = new SolidColorBrush(Color.FromRgb(85, 85, 85));
        var shade = new SolidColorBrush(Color.FromRgb(238, 238, 238));
        var page = new StackPanel();

        // ---- Supplier header: logo + legal name + address/GSTIN centred ----
        var hdr = new Grid();
        // Auto column for the logo, star column for the supplier text, so the name and address are
        // centred in the space the logo leaves; with no logo column 0 collapses.
        hdr.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        hdr.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        if (logoImage is not null)
            hdr.Children.Add(new Image
            {
                Source = logoImage, Height = 56, MaxWidth = 100,
                Margin = new Thickness(0, 0, 12, 0), Stretch = Stretch.Uniform
            });
        var supplier = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        // LegalName falls back to Name only when it is null, not when it is empty.
        supplier.Children.Add(Txt(c.LegalName ?? c.Name, 17, FontWeights.Bold, align: TextAlignment.Center));
        if (!string.IsNullOrWhiteSpace(c.Address))
            supplier.Children.Add(Txt(c.Address.Replace("\r\n", ", ").Replace('\n', ' '), 9.5,
                fg: grey, align: TextAlignment.Center));
        // Null or blank parts are dropped and the rest joined with three spaces, so GSTIN plus
        // email without phone prints "GSTIN: X   email"; email has no label, and if all three are
        // missing an empty line is still added.
        supplier.Children.Add(Txt(string.Join("   ", new[]
            {
                c.Gstin is not null ? "GSTIN: " + c.Gstin : null,
                c.Phone is not null ? "Ph: " + c.Phone : null, c.Email
            }.Where(x => !string.IsNullOrWhiteSpace(x))), 9.5,
            FontWeights.SemiBold, null, TextAlignment.Center));
        Grid.SetColumn(supplier, 1);
        hdr.Children.Add(supplier);
        page.Children.Add(hdr);

        // ---- Title band ----
        var band = new Grid { Margin = new Thickness(0, 10, 0, 0) };
        // Any status other than exactly "POSTED" prints the cancelled title.
        band.Children.Add(Txt(inv.Status == "POSTED" ? "TAX INVOICE" : "TAX INVOICE — CANCELLED", 14,
            FontWeights.Bold, align: TextAlignment.Center));
        // Both text blocks sit in the same single grid cell, so the centred title and the
        // right-aligned note share one line.
        band.Children.Add(Txt("Original for recipient", 8.5, fg: grey, align: TextAlignment.Right));
        var bandBorder = new Border { BorderBrush = dark, BorderThickness = new Thickness(0, 1.5, 0, 1.5), Child = band,
            Padding = new Thickness(0, 4, 0, 4) };
        page.Children.Add(bandBorder);

        // ---- Party + meta: two columns ----
        var meta = new Grid { Margin = new Thickness(0, 8, 0, 8) };
        // A 1.3 : 1 star split gives the Bill-to column about 56.5% of the width.
        meta.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.3, GridUnitType.Star) });
        meta.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var party = new StackPanel();
        party.Children.Add(Txt("Bill to", 9, fg: grey));
        party.Children.Add(Txt(inv.CustomerName, 11.5, FontWeights.Bold));
        if (inv.CustomerAddress is not null) party.Children.Add(Txt(inv.CustomerAddress, 9.5));
        party.Children.Add(Txt("GSTIN: " + (inv.CustomerGstin ?? "Unregistered"), 9.5, FontWeights.SemiBold));
        meta.Children.Add(party);

        // MetaRow captures metaRows, so this panel must be created before the first MetaRow call.
        var metaRows = new StackPanel();
        MetaRow("Invoice no", inv.InvoiceNo);
        MetaRow("Date", Fmt.Date(inv.InvoiceDate));
        MetaRow("Place of supply", inv.PlaceOfSupply);
        MetaRow("Vehicle no", inv.VehicleNumber);
        MetaRow("W/B slip", inv.SlipNo);
        if (inv.Eway is { } eway)
        {
            // The date is appended only when a bill number exists; with no number the row is
            // skipped even if a date is set.
            MetaRow("E-way bill", eway.BillNo is { } bn
                ? bn + (eway.BillDate is { } bd ? $"  ({bd:dd-MM-yyyy})" : "") : null);
            // Name only prints the name, name and ID print "Name  (ID)", ID only prints the ID,
            // and neither yields null so the row is skipped.
            MetaRow("Transporter", eway.TransporterName is null ? eway.TransporterId
                : eway.TransporterName + (eway.TransporterId is null ? "" : "  (" + eway.TransporterId + ")"));
            MetaRow("LR no", eway.LrNo);
            MetaRow("Distance", eway.DistanceKm is { } km ? $"{km} km" : null);
        }
        Grid.SetColumn(metaRows, 1);
        meta.Children.Add(metaRows);
        page.Children.Add(meta);

        // ---- Item table ----
        string[] heads = inv.InterState
            ? new[] { "#", "Description", "HSN", "Bags / bales", "Qty (qtl)", "Rate ₹", "Taxable ₹", "IGST %", "IGST ₹" }
            : new[] { "#", "Description", "HSN", "Bags / bales", "Qty (qtl)", "Rate ₹", "Taxable ₹", "GST %", "CGST ₹", "SGST ₹" };
        // A zero width makes Description a star column. Fixed widths total 440 DIP inter-state and
        // 486 intra-state, leaving about 277.7 or 231.7 DIP for Description on A4 portrait. Each
        // branch must have as many entries as its heads and cells arrays (9 or 10).
        double[] widths = inv.InterState
            ? new[] { 24.0, 0, 44, 44, 60, 80, 78, 42, 68 } : new[] { 24.0, 0, 44, 44, 60, 80, 76, 38, 60, 60 };
        var table = new Grid();
        foreach (var w in widths)
            table.ColumnDefinitions.Add(new ColumnDefinition
            { Width = w > 0 ? new GridLength(w) : new GridLength(1, GridUnitType.Star) });
        TableRow(heads, true, false);
        foreach (var l in inv.Lines)
        {
            // Bags and bales must not be mislabelled as bags — a bale lot would
            // otherwise read as a bag count. Bale nos goes on a detail line.
            string desc = l.ItemName + (l.VarietyName is null ? "" : " — " + l.VarietyName)
                + (l.IsBales ? $" — {l.Bags} bales" : "")
                + (l.BaleNos is null ? "" : "\nBale nos: " + l.BaleNos);
            // Three decimals with group separators, e.g. 12345.5 quintals prints "12,345.500".
            string qty = new Weight(l.QtyG).Quintals.ToString("#,##0.000", Inv);
            // Per-unit rate: per quintal on a 100 kg basis, otherwise per candy with its weight.
            string rate = new Money(l.RateP) + (l.RateBasisG == 100_000L
                ? " /qtl" : $" /candy\n({l.RateBasisKg:0.##} kg)");
            // "0.##" drops trailing zeros, so 5 prints "5" and 2.5 prints "2.5".
            string gst = new BasisPoints(l.GstRateBp).Percent.ToString("0.##", Inv);
            string[] cells = inv.InterState
                ? new[] { l.LineNo.ToString(Inv), desc, l.HsnCode ?? "", l.Bags == 0 ? "" : l.Bags.ToString(Inv),
                    qty, rate, new Money(l.TaxableP).ToString(), gst, new Money(l.IgstP).ToString() }
                : new[] { l.LineNo.ToString(Inv), desc, l.HsnCode ?? "", l.Bags == 0 ? "" : l.Bags.ToString(Inv),
                    qty, rate, new Money(l.TaxableP).ToString(), gst,
                    new Money(l.CgstP).ToString(), new Money(l.SgstP).ToString() };
            TableRow(cells, false, false);
        }
        // The quantity and bag totals are summed from the lines, while the taxable and tax totals
        // come from the invoice's own fields.
        string tq = new Weight(inv.Lines.Sum(l => l.QtyG)).Quintals.ToString("#,##0.000", Inv);
        int tb = inv.Lines.Sum(l => l.Bags);
        // The totals row passes bold = true and head = false, so it is SemiBold without the header
        // shading.
        TableRow(inv.InterState ? new[] { "", "Total", "", tb == 0 ? "" : tb.ToString(Inv), tq, "", new Money(inv.TaxableP).ToString(), "", new Money(inv.IgstP).ToString() }
            : new[] { "", "Total", "", tb == 0 ? "" : tb.ToString(Inv), tq, "", new Money(inv.TaxableP).ToString(), "",
                new Money(inv.CgstP).ToString(), new Money(inv.SgstP).ToString() }, false, true);
        page.Children.Add(table);

        // ---- Sums ----
        var sums = new Grid { Margin = new Thickness(0, 8, 0, 0) };
        sums.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // A fixed 250 DIP column for the totals; the amount-in-words panel takes the rest.
        sums.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(250) });

        var words = new StackPanel { Margin = new Thickness(0, 0, 16, 0) };
        words.Children.Add(Txt("Amount in words", 9, fg: grey));
        // The cast to long drops any fraction of the rupee amount, so only whole rupees are
        // spelled out.
        words.Children.Add(Txt("Rupees " + AmountInWords.Words((long)new Money(inv.TotalP).Rupees) + " only", 10,
            FontWeights.SemiBold));
        if (inv.Remarks is not null) words.Children.Add(Txt("Remarks: " + inv.Remarks, 9.5, fg: grey));
        sums.Children.Add(words);

        var totals = new Grid();
        totals.ColumnDefinitions.Add(new ColumnDefinition());
        totals.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // SumRow hides zero amounts except this row and the bold total, so an intra-state invoice
        // shows CGST and SGST but no IGST line, and a zero round-off is omitted.
        SumRow("Taxable value", inv.TaxableP, false);
        SumRow("CGST", inv.CgstP, false);
        SumRow("SGST", inv.SgstP, false);
        SumRow("IGST", inv.IgstP, false);
        SumRow("Round off", inv.RoundOffP, false);
        SumRow("Invoice total", inv.TotalP, true);
        Grid.SetColumn(totals, 1);
        sums.Children.Add(totals);
        page.Children.Add(sums);

        // The next line reaches this TextBlock as the last child added to set its top margin.
        page.Children.Add(Txt("We declare that this invoice shows the actual price of the goods described and "
            + "that all particulars are true and correct.", 8.5, fg: grey));
        ((TextBlock)page.Children[^1]).Margin = new Thickness(0, 14, 0, 0);

        // ---- Signatures ----
        var sig = new Grid { Margin = new Thickness(0, 40, 0, 0) };
        sig.ColumnDefinitions.Add(new ColumnDefinition());
        sig.ColumnDefinitions.Add(new ColumnDefinition());
        sig.Children.Add(Txt("Receiver's signature", 10, fg: grey));
        var seal = Txt("For " + (c.LegalName ?? c.Name) + "\n\nAuthorised signatory", 10, fg: grey,
            align: TextAlignment.Right);
        Grid.SetColumn(seal, 1); sig.Children.Add(seal);
        page.Children.Add(sig);
        // DateTime.Now is local time, printed on a 12-hour clock with AM/PM.
        page.Children.Add(Txt($"Computer generated · IxraLin · {s.FullName} · printed {DateTime.Now:dd-MM-yyyy hh:mm tt}", 8, fg: grey,
            align: TextAlignment.Center));
        ((TextBlock)page.Children[^1]).Margin = new Thickness(0, 16, 0, 0);

        return page;

        // Every text block wraps, uses Segoe UI, and defaults to size 10, normal weight, the dark
        // brush and left alignment.
        TextBlock Txt(string text, double size = 10, FontWeight? w = null, Brush? fg = null,
            TextAlignment align = TextAlignment.Left) => new()
        {
            Text = text,
            FontSize = size,
            FontWeight = w ?? FontWeights.Normal,
            Foreground = fg ?? dark,
            TextAlignment = align,
            TextWrapping = TextWrapping.Wrap,
            FontFamily = new FontFamily("Segoe UI"),
        };

        void MetaRow(string label, string? value)
        {
            // A null or blank value skips the whole row, so absent fields leave no bare label.
            if (string.IsNullOrWhiteSpace(value)) return;
            var row = new Grid();
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(95) });
            row.ColumnDefinitions.Add(new ColumnDefinition());
            row.Children.Add(Txt(label, 9.5, null, grey));
            var val = Txt(value, 10, FontWeights.SemiBold); Grid.SetColumn(val, 1);
            row.Children.Add(val); metaRows.Children.Add(row);
        }

        void TableRow(string[] cells, bool head = false, bool bold = false)
        {
            // The new row's index is the current row count, so rows appear in call order and index
            // 0 is the header.
            int ri = table.RowDefinitions.Count;
            table.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            for (int i = 0; i < cells.Length; i++)
            {
                var cell = new Border
                {
                    BorderBrush = dark,
                    BorderThickness = new Thickness(i == 0 ? 0.8 : 0, head || ri == 0 ? 0.8 : 0, .8, .8),
                    Padding = new Thickness(4, 3, 4, 3),
                    Background = head ? shade : Brushes.Transparent,
                    Child = Txt(cells[i], head ? 9 : 9.5, head || bold ? FontWeights.SemiBold : FontWeights.Normal,
                        align: i <= 1 ? TextAlignment.Left : TextAlignment.Right)
                };
                Grid.SetRow(cell, ri); Grid.SetColumn(cell, i);
                table.Children.Add(cell);
            }
        }

        void SumRow(string label, long p, bool bold = false)
        {
            // Skips a row only when the amount is zero, it is not the bold total, and it is not
            // the taxable value row.
            if (p == 0 && !bold && label != "Taxable value") return;
            int ri = totals.RowDefinitions.Count;
            totals.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var l = Txt(label, bold ? 12 : 10, bold ? FontWeights.Bold : FontWeights.Normal);
            // Only the bold invoice total carries the "₹ " prefix.
            var v = Txt((bold ? "₹ " : "") + new Money(p), bold ? 12 : 10, bold ? FontWeights.Bold : FontWeights.SemiBold,
                null, TextAlignment.Right);
            l.Margin = v.Margin = new Thickness(0, 1, 0, 1);
            Grid.SetRow(l, ri); Grid.SetRow(v, ri); Grid.SetColumn(v, 1);
            totals.Children.Add(l); totals.Children.Add(v);
        }
    }

}
