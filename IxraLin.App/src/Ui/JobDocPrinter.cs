/*
 * Builds one-page job-work and agency bills and delivery or dispatch challans, and prints them on
 * a printer the user picks. Each public method turns its record into the same inputs: header
 * label/value pairs, column headers, item rows, a totals list and footer notes. It passes them to
 * PrintAsync, which loads the company letterhead, shows the print dialog and lays the content out
 * in a StackPanel on a FixedPage sized to the chosen paper. Money amounts arrive in paise and are
 * formatted by Rs, and Txt creates every text block, so fonts and wrapping match across the page.
 */
using IxraLin.Services.JobWork;
using IxraLin.Services.Agency;
using IxraLin.Services.Core;
using IxraLin.Domain;
using Microsoft.Extensions.DependencyInjection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Printing;

namespace IxraLin.App.Ui;

/// <summary>
/// Fixed-format job-work and agency documents printed on request through the
/// plain WPF print dialog.
/// </summary>
public static class JobDocPrinter
{
    /// <summary>
    /// A5 width (148 mm) in WPF units of 1/96 inch; used only when the print ticket reports no
    /// media size.
    /// </summary>
    private const double A5Width = 559.3700787401575;

    /// <summary>
    /// A5 height (210 mm) in the same units, the fallback for a missing media height.
    /// </summary>
    private const double A5Height = 793.7007874015749;

    /// <summary>
    /// Prints a job-work bill from its precomputed Calc amounts; nothing is recalculated here, only
    /// labelled and formatted.
    /// </summary>
    public static async Task PrintBillAsync(JobBill b, SessionInfo s)
    {
        var c = b.Calc;
        var items = new List<string[]>
        {
            new[] { "Ginning charges", $"{b.SysalorQtl:#,##0.00} qtl sysalor", $"{b.GinningRatePerQtl:#,##0.00} / qtl", Rs(c.GinningP) },
            new[] { "Bale pressing", $"{c.Bales} bales", $"{b.PressingRatePerBale:#,##0.00} / bale", Rs(c.PressingP) }
        };
        // The "other charges" row appears only for a positive amount, and falls back to a generic
        // label when no note was entered.
        if (c.OtherP > 0)
            items.Add(new[] { b.OtherNote ?? "Other charges", "", "", Rs(c.OtherP) });

        var totals = new List<(string, string, bool)> { ("Taxable value", Rs(c.TaxableP), false) };
        // Inter-state bills show one IGST line at the full rate; otherwise the rate is split in
        // half across CGST and SGST. For example, 18 % prints as "CGST 9 %" and "SGST 9 %".
        if (c.InterState)
            totals.Add(("IGST " + b.GstPercent.ToString("0.##") + " %", Rs(c.IgstP), false));
        else
        {
            totals.Add(("CGST " + (b.GstPercent / 2).ToString("0.##") + " %", Rs(c.CgstP), false));
            totals.Add(("SGST " + (b.GstPercent / 2).ToString("0.##") + " %", Rs(c.SgstP), false));
        }
        totals.Add(("Total charges", Rs(c.ChargesP), true));
        // The seed purchase is shown as a deduction below the charges, with a minus sign prefixed
        // to the formatted amount.
        if (c.SeedP > 0)
            totals.Add(($"Less: cotton seed bought {b.SeedKg:#,##0.###} kg @ {b.SeedRatePerQtl:#,##0.00}/qtl", "− " + Rs(c.SeedP), false));
        // Round-off is in paise and printed with an explicit sign: -37 becomes "-0.37" and 50
        // becomes "+0.50".
        if (c.RoundOffP != 0)
            totals.Add(("Round off", ((decimal)c.RoundOffP / 100).ToString("+0.00;-0.00"), false));
        // A negative net flips the label and prints the absolute value. A NetP of -12345 therefore
        // appears as Rs(12345) under "NET PAYABLE TO PARTY".
        totals.Add((c.NetP < 0 ? "NET PAYABLE TO PARTY" : "NET AMOUNT DUE", Rs(Math.Abs(c.NetP)), true));

        // Null entries, such as the batch list when there are no ginning records, are dropped
        // later by PrintAsync, so those rows simply don't print.
        var info = new List<(string, string)>
        {
            ("Bill no", b.BillNo),
            ("Date", Fmt.Date(b.BillDate)),
            ("Party", b.PartyName),
            ("Party GSTIN", b.PartyGstin),
            ("Batches", b.Ginning.Count == 0 ? null : string.Join(", ", b.Ginning.Select(g => g.BatchNo))),
            ("Pressings", b.Pressings.Count == 0 ? null : string.Join(", ", b.Pressings.Select(p => p.PressNo))),
        };
        // Any status other than "POSTED" prints the cancelled title, while the body stays the
        // same.
        await PrintAsync(s, b.Status == "POSTED" ? "JOB WORK BILL (TAX INVOICE)" : "JOB WORK BILL — CANCELLED",
            info, new[] { "Description", "Quantity", "Rate ₹", "Amount ₹" }, items, totals,
            new[] { "Service: ginning and pressing of cotton (job work)." },
            "Job work bill " + b.BillNo);
    }

    public static async Task PrintDeliveryAsync(JobDelivery d, SessionInfo s)
    {
        // Bale lines get the bale number appended to the item name, a zero bag count prints blank,
        // and weight keeps up to three decimals.
        var rows = d.Lines.Select(l => new[] { l.LineNo.ToString(), l.BaleNo == null ? l.ItemName : l.ItemName + " bale " + l.BaleNo, l.Bags == 0 ? "" : l.Bags.ToString(), l.Kg.ToString("#,##0.###") }).ToList();
        var info = new List<(string, string)>
        {
            ("Challan no", d.DeliveryNo),
            ("Date", Fmt.Date(d.DeliveryDate)),
            ("Party", d.PartyName),
            ("Vehicle", d.VehicleNumber),
            ("Weighbridge slip", d.SlipNo),
        };
        var totals = new List<(string, string, bool)>
        {
            ("Bales", d.BaleCount.ToString(), false),
            ("Total weight", $"{d.Kg:#,##0.###} kg", true),
        };
        // Uses the default party signature label, unlike the agency documents, which pass their
        // own.
        await PrintAsync(s, d.Status == "POSTED" ? "JOB WORK DELIVERY CHALLAN" : "DELIVERY CHALLAN — CANCELLED",
            info, new[] { "#", "Goods", "Bags", "Kg" }, rows, totals,
            new[] { "Goods belonging to the party, returned after ginning / pressing. Not a sale." },
            "Delivery challan " + d.DeliveryNo);
    }

    // ---------- agency versions (same report, different parties) ----------

    public static async Task PrintAgencyBillAsync(AgencyBill b, SessionInfo s)
    {
        // Same layout as PrintBillAsync, with an agency-side deduction line and an outturn row
        // added.
        var c = b.Calc;
        var items = new List<string[]>
        {
            new[] { "Ginning charges", $"{b.SysalorQtl:#,##0.00} qtl sysalor", $"{b.GinningRatePerQtl:#,##0.00} / qtl", Rs(c.GinningP) },
            new[] { "Bale pressing", $"{c.Bales} bales", $"{b.PressingRatePerBale:#,##0.00} / bale", Rs(c.PressingP) },
        };
        if (c.OtherP > 0)
            items.Add(new[] { b.OtherNote ?? "Other charges", "", "", Rs(c.OtherP) });

        var totals = new List<(string, string, bool)> { ("Taxable value", Rs(c.TaxableP), false) };
        if (c.InterState)
            totals.Add(("IGST " + b.GstPercent.ToString("0.##") + " %", Rs(c.IgstP), false));
        else
        {
            totals.Add(("CGST " + (b.GstPercent / 2).ToString("0.##") + " %", Rs(c.CgstP), false));
            totals.Add(("SGST " + (b.GstPercent / 2).ToString("0.##") + " %", Rs(c.SgstP), false));
        }
        totals.Add(("Total charges", Rs(c.ChargesP), true));
        // The deduction comes before the seed line and uses "recovery" when no note is stored.
        if (c.DeductionP > 0)
            totals.Add(("Less: " + (b.DeductionNote ?? "recovery"), "− " + Rs(c.DeductionP), false));
        if (c.SeedP > 0)
            totals.Add(($"Less: cotton seed bought {b.SeedKg:#,##0.###} kg @ {b.SeedRatePerQtl:#,##0.00}/qtl", "− " + Rs(c.SeedP), false));
        if (c.RoundOffP != 0)
            totals.Add(("Round off", ((decimal)c.RoundOffP / 100).ToString("+0.00;-0.00"), false));
        // A negative net here is labelled as payable to the agency, again printed as an absolute
        // value.
        totals.Add((c.NetP < 0 ? "NET PAYABLE TO AGENCY" : "NET AMOUNT DUE", Rs(Math.Abs(c.NetP)), true));

        // "Billed to" is nulled, and so omitted, when the party and the agency are the same name.
        // Outturn shows only when the sysalor weight is positive.
        var info = new List<(string, string)>
        {
            ("Bill no", b.BillNo),
            ("Date", Fmt.Date(b.BillDate)),
            ("Agency", b.AgencyName),
            ("Billed to", b.PartyName == b.AgencyName ? null : b.PartyName),
            ("GSTIN", b.PartyGstin),
            ("Outturn", c.SysalorG > 0 ? $"{c.OutturnPercent:0.00} % lint" : null),
            ("Batches", b.Ginning.Count == 0 ? null : string.Join(", ", b.Ginning.Select(g => g.BatchNo))),
            ("Pressings", b.Pressings.Count == 0 ? null : string.Join(", ", b.Pressings.Select(p => p.PressNo))),
        };
        await PrintAsync(s, b.Status == "POSTED" ? "GINNING & PRESSING BILL (TAX INVOICE)" : "G&P BILL — CANCELLED",
            info, new[] { "Description", "Quantity", "Rate ₹", "Amount ₹" }, items, totals,
            new[] { "Service: ginning and pressing of cotton for the agency." },
            "G&P bill " + b.BillNo, "Agency's signature");
    }

    /// <summary>
    /// Builds rows exactly as PrintDeliveryAsync does, with the agency, delivery order and buyer
    /// added to the header block.
    /// </summary>
    public static async Task PrintAgencyDispatchAsync(AgencyDispatch d, SessionInfo s)
    {
        var rows = d.Lines.Select(l => new[] { l.LineNo.ToString(), l.BaleNo == null ? l.ItemName : l.ItemName + " bale " + l.BaleNo, l.Bags == 0 ? "" : l.Bags.ToString(), l.Kg.ToString("#,##0.###") }).ToList();
        var info = new List<(string, string)>
        {
            ("Challan no", d.DispatchNo),
            ("Date", Fmt.Date(d.DispatchDate)),
            ("Agency", d.AgencyName),
            ("DO no", d.DoNo),
            ("Buyer", d.BuyerName),
            ("Vehicle", d.VehicleNumber),
            ("Weighbridge slip", d.SlipNo),
        };
        var totals = new List<(string, string, bool)>
        {
            ("Bales", d.BaleCount.ToString(), false),
            ("Total weight", $"{d.Kg:#,##0.###} kg", true),
        };
        await PrintAsync(s, d.Status == "POSTED" ? "DISPATCH CHALLAN (AGENCY GOODS)" : "DISPATCH CHALLAN — CANCELLED",
            info, new[] { "#", "Goods", "Bags", "Kg" }, rows, totals,
            new[] { $"Goods belonging to {d.AgencyName}, dispatched on its delivery order. Not a sale by the mill." },
            "Dispatch challan " + d.DispatchNo, "Receiver's signature");
    }

    /// <summary>
    /// Converts a paise amount to display text through Money; the exact format is whatever
    /// Money.ToString produces.
    /// </summary>
    static string Rs(long paise) => new Money(paise).ToString();

    /// <summary>
    /// Company data and the logo are loaded before the dialog opens, so a cancelled dialog still
    /// costs those reads. A cancel returns without printing anything.
    /// </summary>
    static async Task PrintAsync(SessionInfo s, string title,
        IReadOnlyList<(string label, string value)> info, string[] headers, IReadOnlyList<string[]> rows,
        IReadOnlyList<(string label, string value, bool total)> totals, IReadOnlyList<string> notes,
        string jobName, string signLabel = "Party's signature")
    {
        var company = await App.Services.GetRequiredService<CompanyService>().GetCompanyAsync(s.CompanyId);
        var logo = await ImageLoader.LoadStoredAsync(company.LogoPath);
        var pd = new System.Windows.Controls.PrintDialog();
        if (pd.ShowDialog() != true)
            return;
        // Orientation picked in the printer driver — honour it for both axes.
        var pageW = pd.PrintTicket.PageMediaSize?.Width ?? A5Width;
        var pageH = pd.PrintTicket.PageMediaSize?.Height ?? A5Height;
        if (pd.PrintTicket.PageOrientation == System.Printing.PageOrientation.Landscape)
            (pageW, pageH) = (pageH, pageW);

        // One near-black and one grey brush are shared by the borders and secondary text on the
        // page.
        var dark = new SolidColorBrush(Color.FromRgb(17, 17, 17));
        var grey = new SolidColorBrush(Color.FromRgb(85, 85, 85));

        var body = new StackPanel();

        // letterhead: logo + company block, centred
        var hdr = new Grid();
        // The auto column holds the logo when there is one; the star column takes the remaining
        // width, so the company text centres in what is left.
        hdr.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        hdr.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        if (logo != null)
            hdr.Children.Add(new Image { Source = logo, Height = 50, MaxWidth = 90, Margin = new Thickness(0, 0, 10, 0), Stretch = System.Windows.Media.Stretch.Uniform });
        var texts = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        texts.Children.Add(Txt(company.Name, 16, FontWeights.Bold, align: TextAlignment.Center));
        if (!string.IsNullOrWhiteSpace(company.Address))
            texts.Children.Add(Txt(company.Address.Replace("\r\n", ", ").Replace('\n', ' '), 9.5, foreground: grey, align: TextAlignment.Center));
        // Phone and GSTIN are joined with three spaces, skipping whichever is null; if both are
        // null the line is empty and not added.
        var line = string.Join("   ", new[] { company.Phone == null ? null : "Ph: " + company.Phone, company.Gstin == null ? null : "GSTIN: " + company.Gstin }.Where(x => x != null));
        if (line.Length > 0)
            texts.Children.Add(Txt(line, 9.5, foreground: grey, align: TextAlignment.Center));
        Grid.SetColumn(texts, 1);
        hdr.Children.Add(texts);
        body.Children.Add(hdr);

        body.Children.Add(new Border
        {
            BorderBrush = dark, BorderThickness = new Thickness(0, 1.5, 0, 1.5),
            Margin = new Thickness(0, 10, 0, 8), Padding = new Thickness(0, 4, 0, 4),
            Child = Txt(title, 13, FontWeights.Bold, align: TextAlignment.Center)
        });

        var star = new GridLength(1, GridUnitType.Star);
        var meta = new Grid();
        // Fixed 96-unit label column with values filling the rest; one auto-height row is added
        // per kept entry.
        meta.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(96) });
        meta.ColumnDefinitions.Add(new ColumnDefinition { Width = star });
        // Entries whose value is null, empty or whitespace are skipped entirely, label included.
        foreach (var (label, value) in info.Where(i => !string.IsNullOrWhiteSpace(i.value)))
        {
            meta.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var l = Txt(label, 10, FontWeights.SemiBold, grey);
            var v = Txt(value, 10.5);
            Grid.SetRow(l, meta.RowDefinitions.Count - 1);
            Grid.SetRow(v, meta.RowDefinitions.Count - 1);
            Grid.SetColumn(v, 1);
            meta.Children.Add(l);
            meta.Children.Add(v);
        }
        body.Children.Add(meta);

        var table = new Grid { Margin = new Thickness(0, 10, 0, 0) };
        // Column 1 always stretches, and column 0 also stretches unless its header is "#". Bill
        // tables therefore share width between Description and Quantity, while challans keep "#"
        // narrow and stretch only Goods.
        for (int i = 0; i < headers.Length; i++)
            table.ColumnDefinitions.Add(new ColumnDefinition { Width = i == 1 || (i == 0 && headers[0] != "#") ? star : GridLength.Auto });
        // Each cell is wrapped in a bottom-ruled Border. The header uses a 1-unit rule and body
        // rows 0.4, and the last two cells of a row (never cell 0) are right-aligned for numbers.
        void AddRow(string[] cells, bool bold, bool thickRule)
        {
            table.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            for (int i = 0; i < cells.Length; i++)
            {
                var bd = new Border { BorderBrush = grey, BorderThickness = new Thickness(0, 0, 0, thickRule ? 1 : 0.4), Padding = new Thickness(4, 3, 4, 3),
                    Child = Txt(cells[i], 10, bold ? FontWeights.SemiBold : FontWeights.Normal, align: i >= cells.Length - 2 && i > 0 ? TextAlignment.Right : TextAlignment.Left) };
                Grid.SetRow(bd, table.RowDefinitions.Count - 1);
                Grid.SetColumn(bd, i);
                table.Children.Add(bd);
            }
        }
        // The header row is added first, so it occupies row 0 and data rows follow in the order
        // given.
        AddRow(headers, true, true);
        foreach (var r in rows)
            AddRow(r, false, false);
        body.Children.Add(table);

        var tot = new Grid { Margin = new Thickness(0, 8, 0, 0) };
        tot.ColumnDefinitions.Add(new ColumnDefinition { Width = star });
        tot.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // Totals use a right-aligned label column and an auto value column with a 90-unit minimum,
        // so amounts line up on the right. Rows flagged as totals print larger and bold.
        foreach (var (label, value, total) in totals)
        {
            tot.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var l = Txt(label, total ? 11 : 10, total ? FontWeights.Bold : FontWeights.Normal, align: TextAlignment.Right);
            var v = Txt(value, total ? 11.5 : 10.5, total ? FontWeights.Bold : FontWeights.Normal, align: TextAlignment.Right);
            l.Margin = new Thickness(0, 1, 12, 1);
            v.MinWidth = 90;
            Grid.SetRow(l, tot.RowDefinitions.Count - 1);
            Grid.SetRow(v, tot.RowDefinitions.Count - 1);
            Grid.SetColumn(v, 1);
            tot.Children.Add(l);
            tot.Children.Add(v);
        }
        body.Children.Add(tot);

        foreach (var note in notes)
            body.Children.Add(Txt(note, 9, foreground: grey));

        // Two equal columns: the signer label on the left and "For" plus the company name
        // right-aligned on the right.
        var sig = new Grid { Margin = new Thickness(0, 36, 0, 0) };
        sig.ColumnDefinitions.Add(new ColumnDefinition());
        sig.ColumnDefinitions.Add(new ColumnDefinition());
        sig.Children.Add(Txt(signLabel, 9.5, foreground: grey));
        var forCompany = Txt("For " + company.Name, 9.5, FontWeights.SemiBold, align: TextAlignment.Right);
        Grid.SetColumn(forCompany, 1);
        sig.Children.Add(forCompany);
        body.Children.Add(sig);

        var page = new FixedPage { Width = pageW, Height = pageH, Background = Brushes.White };
        // The scale is clamped to 1.0–1.35. On A5, (559.37 − 76) / 503.37 ≈ 0.96 rises to 1.0 and
        // the body is 483.37 wide. On A4 (793.7 wide) the ratio ≈ 1.43 is capped at 1.35, giving a
        // body width of about 531.6.
        var scale = Math.Clamp((pageW - 76) / 503.3700787401575, 1.0, 1.35);
        // Width × scale always equals pageW − 76, so the scaled body spans exactly the page width
        // inside the two 38-unit margins. Larger paper therefore gets bigger text, not a wider
        // layout.
        body.Width = (pageW - 76) / scale;
        // LayoutTransform, unlike RenderTransform, makes layout account for the scaled size.
        body.LayoutTransform = new ScaleTransform(scale, scale);
        // 38-unit offsets on the left and top match the 76 units taken out of the width above.
        FixedPage.SetLeft(body, 38);
        FixedPage.SetTop(body, 38);
        page.Children.Add(body);
        // A FixedDocument holds pages only through PageContent, so the page is attached via
        // IAddChild and the single-page document is printed under the given job name.
        var content = new PageContent();
        ((System.Windows.Markup.IAddChild)content).AddChild(page);
        var doc = new FixedDocument();
        doc.DocumentPaginator.PageSize = new Size(pageW, pageH);
        doc.Pages.Add(content);
        pd.PrintDocument(doc.DocumentPaginator, jobName);
    }

    /// <summary>
    /// Shared text factory: every block wraps, uses Segoe UI and defaults to the near-black colour
    /// with a new brush each call.
    /// </summary>
    static TextBlock Txt(string text, double size = 10.5, FontWeight? w = null, Brush foreground = null, TextAlignment align = TextAlignment.Left)
    {
        return new TextBlock
        {
            Text = text,
            FontSize = size,
            FontWeight = w ?? FontWeights.Normal,
            Foreground = foreground ?? new SolidColorBrush(Color.FromRgb(17, 17, 17)),
            TextAlignment = align,
            TextWrapping = TextWrapping.Wrap,
            FontFamily = new FontFamily("Segoe UI")
        };
    }
}
