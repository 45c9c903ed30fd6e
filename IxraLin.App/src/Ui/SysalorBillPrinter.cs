/*
 * Prints one purchase bill page through the WPF print dialog. PrintAsync loads the company record,
 * lets the user pick a printer, sizes a FixedPage from the chosen paper (A5 if none is reported),
 * and places the StackPanel that Build returns onto it, scaled to fit. Build stacks the parts top
 * to bottom: letterhead, a title bar (any Status other than "POSTED" prints as cancelled), a
 * four-column details grid, the calculation worksheet, the payable box, signatures and a footer.
 * Row and Calc append rows to the static _grid and _calc fields, which Build assigns just before
 * each group of calls.
 */
using System.Globalization;
using System.Printing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Xps.Packaging;
using Microsoft.Extensions.DependencyInjection;
using IxraLin.Domain;
using IxraLin.Services.Core;
using IxraLin.Services.Purchase;

namespace IxraLin.App.Ui;

/// <summary>
/// SysalorBillPrinter — the Sysalor purchase bill, printed on a single page (A5 by default),
/// laid out as its weight-calculation chain: gross − bags − moisture cut = net → × rate − charges ± round off = payable.
/// </summary>
public static class SysalorBillPrinter
{
    /// <summary>
    /// Invariant culture keeps '.' as the decimal point and ',' as the grouping separator whatever
    /// the machine's locale is.
    /// </summary>
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// A5 in WPF units of 1/96 inch: 148 mm / 25.4 × 96 ≈ 559.37 and 210 mm ≈ 793.70.
    /// </summary>
    const double A5Width = 559.3700787401575;
    const double A5Height = 793.7007874015749;

    /// <summary>
    /// The company lookup runs before the dialog opens. If the dialog is cancelled, the method
    /// returns and nothing is printed.
    /// </summary>
    public static async Task PrintAsync(SysalorPurchase b, SessionInfo session)
    {
        var company = await App.Services.GetRequiredService<CompanyService>().GetCompanyAsync(session.CompanyId);
        var dlg = new PrintDialog();
        if (dlg.ShowDialog() != true) return;

        // A null media size falls back to the A5 dimensions.
        double pageWidth  = dlg.PrintTicket.PageMediaSize?.Width  ?? A5Width;
        double pageHeight = dlg.PrintTicket.PageMediaSize?.Height ?? A5Height;
        // The media size describes the sheet as it is fed. For landscape the two values are
        // swapped so that pageWidth is the horizontal extent of the printed page.
        if (dlg.PrintTicket.PageOrientation == PageOrientation.Landscape)
            (pageWidth, pageHeight) = (pageHeight, pageWidth);

        var page = new FixedPage { Width = pageWidth, Height = pageHeight, Background = Brushes.White };
        var stack = Build(b, company, session, await ImageLoader.LoadStoredAsync(company.LogoPath));
        // 38 units of margin on each side (76 in total). The scale compares the printable width
        // with A5's printable width, clamped to 1.0–1.35. For A4 (793.7 wide), 717.7 / 483.37 ≈
        // 1.48 is clamped to 1.35. Paper narrower than A5 gives 1.0, so the content is never
        // shrunk.
        double scale = Math.Clamp((pageWidth - 76) / (A5Width - 76), 1.0, 1.35);
        // The layout width is divided by the scale so that, after the transform, the panel spans
        // exactly pageWidth − 76. On A4 that is 717.7 / 1.35 ≈ 531.6 layout units.
        stack.Width = (pageWidth - 76) / scale;
        stack.LayoutTransform = new ScaleTransform(scale, scale);
        FixedPage.SetLeft(stack, 38);
        FixedPage.SetTop(stack, 38);
        page.Children.Add(stack);

        // A FixedPage has to be wrapped in a PageContent through IAddChild before FixedDocument
        // can hold it.
        var content = new PageContent();
        ((IAddChild)content).AddChild(page);
        var fixedDoc = new FixedDocument();
        fixedDoc.DocumentPaginator.PageSize = new Size(pageWidth, pageHeight);
        fixedDoc.Pages.Add(content);
        // The bill number appears in the print job's name.
        dlg.PrintDocument(fixedDoc.DocumentPaginator, $"Sysalor bill {b.BillNo}");
    }

    /// <summary>
    /// The value is grouped with up to three decimals, so a Kg value of 12345.5 prints as
    /// "12,345.5". Num has no grouping and drops trailing zeros, so 40.000 prints as "40".
    /// </summary>
    static string Kg(long g)  => new Weight(g).Kg.ToString("#,##0.###", Inv);
    static string Num(decimal v) => v.ToString("0.###", Inv);

    static StackPanel Build(SysalorPurchase b, CompanyInfo c, SessionInfo s, System.Windows.Media.Imaging.BitmapSource? logoImage)
    {
        var dark = new SolidColorBrush(Color.FromRgb(0x11, 0x11, 0x11));
        var grey = new SolidColorBrush(Color.FromRgb(0x55, 0x55, 0x55));
        var stack = new StackPanel();

        // ---- Letterhead: logo + company block ----
        var head = new Grid();
        // The logo sits in the Auto column, which is column 0 by default. Without a logo that
        // column collapses to zero width and the company block fills the row.
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        if (logoImage is not null)
            head.Children.Add(new Image { Source = logoImage, Height = 50, MaxWidth = 90,
                                          Margin = new Thickness(0, 0, 10, 0), Stretch = Stretch.Uniform });
        var block = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        block.Children.Add(Tb(c.Name, 16, FontWeights.Bold, align: TextAlignment.Center));
        if (!string.IsNullOrWhiteSpace(c.Address))
            block.Children.Add(Tb(c.Address.Replace("\r\n", ", ").Replace('\n', ' '), 9.5, fg: grey, align: TextAlignment.Center));
        // Phone and GSTIN are each included only when not null and are joined by three spaces. If
        // both are null the line is skipped.
        var contact = string.Join("   ", new[] { c.Phone is null ? null : $"Ph: {c.Phone}", c.Gstin is null ? null : $"GSTIN: {c.Gstin}" }.Where(x => x is not null));
        if (contact.Length > 0) block.Children.Add(Tb(contact, 9.5, fg: grey, align: TextAlignment.Center));
        Grid.SetColumn(block, 1);
        head.Children.Add(block);
        stack.Children.Add(head);

        // thick divider + title bar
        stack.Children.Add(new Border { BorderBrush = dark, BorderThickness = new Thickness(0, 1.5, 0, 1.5),
                                        Margin = new Thickness(0, 10, 0, 8), Padding = new Thickness(0, 4, 0, 4),
                                        Child = Tb(b.Status == "POSTED" ? "SYSALOR PURCHASE BILL" : "SYSALOR PURCHASE BILL — CANCELLED",
                                                   13, FontWeights.Bold, align: TextAlignment.Center) });

        // ---- Details grid (2 pairs per row) ----
        _grid = new Grid();
        // 64 gives the fixed label columns. 0 marks the value columns, which share the remaining
        // width as star columns.
        foreach (var w in new double[] { 64, 0, 64, 0 })
            _grid.ColumnDefinitions.Add(new ColumnDefinition { Width = w > 0 ? new GridLength(w) : new GridLength(1, GridUnitType.Star) });
        Row("Bill no", b.BillNo, "Date", Fmt.Date(b.BillDate));
        // The village is appended after a comma only when it is present.
        Row("Farmer", $"{b.SupplierName}{(b.SupplierVillage is null ? "" : $", {b.SupplierVillage}")}", "Phone", b.SupplierPhone);
        Row("Vehicle", b.VehicleNumber, "W/B slip", b.SlipNo);
        Row("Sysalor", $"{b.ItemName}{(b.VarietyName is null ? "" : $" — {b.VarietyName}")}", "Grade", b.GradeName);
        // The broker/season row appears when either value exists. A missing one leaves its pair
        // blank.
        if (b.BrokerName is not null || b.SeasonName is not null) Row("Broker", b.BrokerName, "Season", b.SeasonName);
        stack.Children.Add(_grid);

        // ---- Calculation worksheet ----
        _calc = new Grid { Margin = new Thickness(0, 10, 0, 0) };
        // Labels take the star column. Values sit in an Auto column sized to the widest amount, so
        // all figures line up at the right.
        _calc.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        _calc.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // Rows follow the deduction chain in order. Each deduction row appears only when its
        // amount is positive.
        Calc("Weight (kg)", Kg(b.GrossG));
        if (b.BagDeductionG > 0)
            Calc($"Less: empty bags  {b.Bags} × {Num(new Weight(b.BagTareG).Kg)} kg", Kg(b.BagDeductionG));
        // The moisture row needs both a positive deduction and a recorded MoistureBp, which the
        // pattern binds to m0.
        if (b.MoistureDeductionG > 0 && b.MoistureBp is { } m0)
            Calc($"Less: moisture  {new BasisPoints(m0)} (no cut up to {new BasisPoints(b.MoistureLimitBp)}, {Num(new Weight(b.MoistureKgPerQtlG).Kg)} kg/qtl per 1 %)", Kg(b.MoistureDeductionG));
        // Net is shown in kg with a two-decimal quintal figure in the label.
        Calc($"Net weight  ({new Weight(b.NetG).Quintals:#,##0.00} qtl)", Kg(b.NetG), bold: true);

        // The rate adjustment row appears only when the effective rate differs from the base rate
        // and a moisture reading exists.
        if (b.EffectiveRateP != b.RateP && b.MoistureBp is { } m1)
            Calc($"Rate ₹ {new Money(b.RateP)} less moisture cut ({new BasisPoints(m1)}, limit {new BasisPoints(b.MoistureLimitBp)})", $"₹ {new Money(b.EffectiveRateP)}");
        Calc($"Amount @ ₹ {new Money(b.EffectiveRateP)} per quintal", new Money(b.AmountP).ToString());
        if (b.QualityDeductionP > 0) Calc("Less: quality deduction", new Money(b.QualityDeductionP).ToString());
        if (b.HamaliP > 0)           Calc("Less: hamali", new Money(b.HamaliP).ToString());
        if (b.TransportP > 0)        Calc("Less: transport", new Money(b.TransportP).ToString());
        if (b.OtherChargesP > 0)     Calc($"Less: {b.OtherChargesNote ?? "other charges"}", new Money(b.OtherChargesP).ToString());
        // Round off is printed whenever it is nonzero, whichever its sign.
        if (b.RoundOffP != 0)        Calc("Round off", new Money(b.RoundOffP).ToString());

        stack.Children.Add(new Border { BorderBrush = dark, BorderThickness = new Thickness(1), Padding = new Thickness(10, 6, 10, 6), Child = _calc });

        // ---- Net payable box ----
        var net = new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(0xEE, 0xEE, 0xEE)), BorderBrush = dark,
            BorderThickness = new Thickness(1, 0, 1, 1), Padding = new Thickness(10, 6, 10, 6),
        };
        // The payable box's top border is zero, so it sits flush under the worksheet border
        // without doubling the line.
        var netStack = new StackPanel();
        netStack.Children.Add(Tb($"NET PAYABLE   ₹ {new Money(b.PayableP)}", 15, FontWeights.Bold));
        // Only the Rupees part of the payable, cast to long, is passed to AmountInWords.
        netStack.Children.Add(Tb($"(Rupees {AmountInWords.Words((long)new Money(b.PayableP).Rupees)} only)", 9.5, fg: grey));
        // The advance and balance line appears only when an advance is positive. The account name
        // is optional.
        if (b.AdvanceP > 0)
            netStack.Children.Add(Tb($"Advance paid ₹ {new Money(b.AdvanceP)}{(b.AdvanceAccountName is null ? "" : $" ({b.AdvanceAccountName})")}   ·   BALANCE ₹ {new Money(b.BalanceP)}", 11, FontWeights.SemiBold));
        net.Child = netStack;
        stack.Children.Add(net);
        if (b.Remarks is not null) stack.Children.Add(Tb($"Remarks: {b.Remarks}", 9.5, fg: grey));

        // ---- Signatures ----
        var sig = new Grid { Margin = new Thickness(0, 44, 0, 0) };
        // Two equal star columns. The left label stays in column 0 by default.
        sig.ColumnDefinitions.Add(new ColumnDefinition());
        sig.ColumnDefinitions.Add(new ColumnDefinition());
        var left = Tb("Farmer signature", 10, fg: grey);
        var right = Tb($"For {c.Name}", 10, fg: grey, align: TextAlignment.Right);
        Grid.SetColumn(right, 1);
        sig.Children.Add(left);
        sig.Children.Add(right);
        stack.Children.Add(sig);

        // The timestamp uses the local clock in 12-hour format.
        var foot = Tb($"Computer generated · IxraLin26 · {s.FullName} · printed {System.DateTime.Now:dd-MM-yyyy hh:mm tt}", 8, fg: grey, align: TextAlignment.Center);
        foot.Margin = new Thickness(0, 18, 0, 0);
        stack.Children.Add(foot);
        return stack;
    }

    /// <summary>
    /// Shared text factory. The default colour matches Build's dark brush, and wrapping lets long
    /// values grow a row instead of being clipped.
    /// </summary>
    static TextBlock Tb(string text, double size = 10.5, FontWeight? w = null, Brush? fg = null, TextAlignment align = TextAlignment.Left)
        => new()
        {
            Text = text, FontSize = size, FontWeight = w ?? FontWeights.Normal,
            Foreground = fg ?? new SolidColorBrush(Color.FromRgb(0x11, 0x11, 0x11)),
            TextAlignment = align, TextWrapping = TextWrapping.Wrap,
            FontFamily = new FontFamily("Segoe UI"),
        };

    // Details grid: col 0 label, col 1 value, col 2 label, col 3 value.
    // Every call adds a row; a pair with no value is left blank so the grid positions stay fixed.
    static void Row(string l1, string? v1, string l2, string? v2)
    {
        // The count is read before the row is added, so r is the new row's index, which Cell
        // captures.
        var r = _grid.RowDefinitions.Count;
        _grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        Cell(0, l1, v1); Cell(2, l2, v2);

        void Cell(int col, string label, string? value)
        {
            // Only null counts as missing. An empty string still prints its label.
            if (value is null) return;
            var lb = Tb(label, 9.5, fg: new SolidColorBrush(Color.FromRgb(0x55, 0x55, 0x55)));
            var vl = Tb(value, 10.5, FontWeights.SemiBold);
            lb.Margin = vl.Margin = new Thickness(0, 2, 8, 2);
            Grid.SetRow(lb, r); Grid.SetColumn(lb, col);
            Grid.SetRow(vl, r); Grid.SetColumn(vl, col + 1);
            _grid.Children.Add(lb); _grid.Children.Add(vl);
        }
    }

    /// <summary>
    /// Both fields are null until Build assigns them. Row or Calc called before that would throw
    /// NullReferenceException.
    /// </summary>
    static Grid _grid = null!, _calc = null!;
    static void Calc(string label, string value, bool bold = false)
    {
        // The count is read before the add, so r is the index of the row being appended.
        var r = _calc.RowDefinitions.Count;
        _calc.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        // Bold rows use 11.5 pt bold for both cells. Other rows use a normal label and a semi-bold
        // value.
        var lb = Tb(label, bold ? 11.5 : 10.5, fg: null, w: bold ? FontWeights.Bold : FontWeights.Normal);
        var vl = Tb(value, bold ? 11.5 : 10.5, align: TextAlignment.Right, w: bold ? FontWeights.Bold : FontWeights.SemiBold);
        lb.Margin = vl.Margin = new Thickness(0, 2, 0, 2);
        Grid.SetRow(lb, r); Grid.SetRow(vl, r); Grid.SetColumn(vl, 1);
        _calc.Children.Add(lb); _calc.Children.Add(vl);
    }
}
