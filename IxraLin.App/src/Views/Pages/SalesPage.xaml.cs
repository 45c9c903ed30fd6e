/*
 * Drives a sales-invoice screen: it lists pending dispatch weighments and the invoices of a date
 * range, and builds an invoice from loose stock lines and from ticked own bales. Choosing a
 * pending dispatch starts a draft seeded from that weighment, and choosing an invoice loads it for
 * editing, cancelling or printing. Every change to the line collection asks the sales service for
 * a fresh tax quote, and a version counter drops replies that arrive out of order. Saving sends
 * the lines, the customer, any weighment and the e-way strip together, then reloads both grids and
 * returns to an empty draft.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Extensions.DependencyInjection;
using IxraLin.App.Ui;
using IxraLin.Domain;
using IxraLin.Services.Ginning;
using IxraLin.Services.Masters;
using IxraLin.Services.Sales;

namespace IxraLin.App.Views.Pages;

/// <summary>
/// Sales Invoice — load a pending dispatch, add priced lines, save, cancel. Own bales
/// are picked from their own list and become lines of their own.
/// </summary>
public partial class SalesPage : UserControl
{
    /// <summary>
    /// Every number typed into or shown from a text box goes through this culture, so input parsing
    /// does not depend on the machine's regional settings.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>A stock line being built; <see cref="BaleIds"/> is set for a bale-type line.</summary>
    public sealed record LineRow(SaleableStock Stock, int Bags, decimal Kg, decimal Rate,
        IReadOnlyList<long>? BaleIds = null, decimal BasisKg = 100m)
    {
        /// <summary>
        /// What to show on the line — item, variety and, for a bale line, the number of bales.
        /// </summary>
        public string ItemText => Stock.ItemName
            + (Stock.VarietyName == null ? "" : " · " + Stock.VarietyName)
            + (BaleIds == null ? "" : $" — {BaleIds.Count} bales");

        /// <summary>
        /// Loose lines keep the default basis of 100 kg and show "/ qtl"; any other basis is shown
        /// as "candy".
        /// </summary>
        public string RateText => $"{Rate:#,##0.00} / {(BasisKg == 100 ? "qtl" : "candy")}";
    }

    /// <summary>A bale in the pick-to-sell list.</summary>
    public sealed class BalePick : System.ComponentModel.INotifyPropertyChanged
    {
        private readonly Action _changed;
        /// <summary>
        /// The callback is run on every tick change, so the selection summary beside the picker
        /// stays current.
        /// </summary>
        public BalePick(BaleInfo bale, Action changed) { _changed = changed; Bale = bale; }
        public BaleInfo Bale { get; }
        public string Text => $"{Bale.BaleNo}   ·   {Bale.Kg:0.###} kg   ·   {Bale.GradeName ?? "—"}   ·   {Bale.GodownName}";
        private bool _isChecked;
        public bool IsChecked
        {
            get => _isChecked;
            // The setter raises the change and calls the callback even when the value is
            // unchanged, so Select all and Select none always refresh the summary.
            set { _isChecked = value; PropertyChanged?.Invoke(this,
                new System.ComponentModel.PropertyChangedEventArgs(nameof(IsChecked))); _changed(); }
        }
        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    }

    /// <summary>
    /// Services and the session are resolved once, when the page is constructed, and are held for
    /// the page's lifetime.
    /// </summary>
    private readonly SalesService _svc = App.Services.GetRequiredService<SalesService>();
    private readonly BaleService _bales = App.Services.GetRequiredService<BaleService>();
    private readonly GinningSettingsService _ginSettings = App.Services.GetRequiredService<GinningSettingsService>();
    /// <summary>
    /// Own bales that can still be picked. Bales moved into a line leave this list and come back
    /// only through ReloadStockAsync.
    /// </summary>
    private List<BalePick> _balePicks = [];
    /// <summary>
    /// Before InitAsync finishes, BasisKg and the candy label read from these default settings.
    /// </summary>
    private GinningSettings _settings = new();   // until init
    private readonly MasterService _masters = App.Services.GetRequiredService<MasterService>();
    private readonly Services.Core.SessionInfo _session = App.Services.GetRequiredService<Services.Core.UserSession>().Require();
    private readonly ObservableCollection<LineRow> _lines = [];

    private SalesInvoice? _editing;             // null while drafting a new invoice
    private PendingDispatch? _dispatch;         // the weighment a draft came from
    private int _quoteVersion;                  // stale quotes are discarded (fast line entry)

    public SalesPage()
    {
        InitializeComponent();
        LinesGrid.ItemsSource = _lines;
        // Adding, removing or clearing lines re-runs the quote. A Clear leaves zero lines, so the
        // totals show dashes.
        _lines.CollectionChanged += (_, _) => Requote();
        // This goes back to the first day of the month: on the 17th, AddDays(-16) gives the 1st.
        FromDate.SelectedDate = DateTime.Today.AddDays(-(DateTime.Today.Day - 1));   // from the 1st
        ToDate.SelectedDate = DateTime.Today;
        // F2 beside the party picker opens the master popup, then selects the new one.
        MasterQuickAdd.Attach(ECustomer, "parties", async saved =>
        {
            // The party list is reloaded before the saved id is selected, so that the new party is
            // in the list.
            await LoadCustomersAsync();
            ECustomer.SelectedValue = saved.Id;
        }, () =>
        {
            // Seed the popup with what was already typed in the picker's text box as the party name.
            var draft = new MasterRecord();
            // A name is seeded only when no party is selected and some text was typed.
            if (ECustomer.SelectedValue is not long && ECustomer.Text?.Trim() is { Length: > 0 } typed)
                draft["name"] = typed;
            draft["roles"] = new[] { "CUSTOMER" };    // this entry point offers the CUSTOMER role
            return draft;
        });
        Loaded += async (_, _) => await InitAsync();
    }

    private async Task InitAsync()
    {
        try
        {
            // Settings are loaded first because NewInvoice, at the end, picks the bale rate unit
            // from LintRateUnit.
            _settings = await _ginSettings.GetAsync(_session);
            UnitCandy.Content = $"Candy ({_settings.CandyKg:0.##} kg)";
            await LoadCustomersAsync();
            var godowns = (await _masters.LookupAsync("godowns", _session))
                .Where(g => g.IsActive).Prepend(new LookupItem(0, "All godowns", true)).ToList();
            BGodown.ItemsSource = godowns;
            // The value is given as 0L so that VisibleBales' "as long?" reads it; any other type
            // reads as 0 as well.
            BGodown.SelectedValue = 0L;
            BGrade.ItemsSource = (await _bales.GradesAsync(_session)).Prepend(new BaleGrade(0, "All grades")).ToList();
            BGrade.SelectedValue = 0L;
            await ReloadAsync();
            // The first draft is opened only after the grids and lookups are filled, so its stock
            // reload finds its controls bound.
            NewInvoice(null);
        }
        catch (Exception ex)
        {
            // Any failure while loading is logged and shown, and the page stays open with whatever
            // did load.
            Serilog.Log.Error(ex, "Sales page init");
            Notify.Error(ex.Message);
        }
    }

    private async Task LoadCustomersAsync()
    {
        // Only active parties can be chosen as customers.
        ECustomer.ItemsSource = (await _masters.LookupAsync("parties", _session)).Where(p => p.IsActive).ToList();
    }

    /// <summary>The two grids — pending dispatches and the invoices of the chosen period.</summary>
    private async Task ReloadAsync()
    {
        // Each list is wrapped in a row type, so the grids bind to plain string properties.
        var pending = (await _svc.ListPendingDispatchesAsync(_session)).Select(d => new PendingItem(d)).ToList();
        PendingGrid.ItemsSource = pending;
        PendingTab.Header = $"Pending dispatches ({pending.Count})";
        var list = (await _svc.ListAsync(_session,
            DateOnly.FromDateTime(FromDate.SelectedDate ?? DateTime.Today),
            DateOnly.FromDateTime(ToDate.SelectedDate ?? DateTime.Today))).Select(i => new InvoiceItem(i)).ToList();
        InvoiceGrid.ItemsSource = list;
        // Only POSTED invoices count in the footer totals, so cancelled ones are listed but not
        // added.
        var active = list.Where(i => i.I.Status == "POSTED").ToList();
        // Line quantities are summed in grams and shown in quintals; the taxes are CGST, SGST and
        // IGST added together.
        InvoiceTotal.Text = $"{active.Count} invoice(s)   ·   {new Weight(active.Sum(i => i.I.Lines.Sum(l => l.QtyG))).Quintals:#,##0.00} qtl   ·   " +
            $"taxable ₹ {new Money(active.Sum(i => i.I.TaxableP))}   ·   GST ₹ {new Money(active.Sum(i => i.I.CgstP + i.I.SgstP + i.I.IgstP))}   ·   total ₹ {new Money(active.Sum(i => i.I.TotalP))}";
    }

    /// <summary>Reloads the saleable stock and the bale picker; bales already on this invoice's lines
    /// drop out of the bale picker (and come back when their line is removed).</summary>
    private async Task ReloadStockAsync()
    {
        // The edited invoice's id is passed, or 0 for a new draft. Stock rows with no kg left are
        // hidden.
        EStock.ItemsSource = (await _svc.SaleableStockAsync(_session, _editing?.Id ?? 0))
            .Where(s => s.Kg > 0).ToList();
        // This collects every bale already on a line of the form, so the same bale cannot be
        // picked twice.
        var inLines = _lines.SelectMany(l => l.BaleIds ?? []).ToHashSet();
        _balePicks = (await _bales.StockAsync(_session))
            .Where(b => b.OwnerKind == "OWN" && !inLines.Contains(b.BaleId)).Select(b => new BalePick(b, BaleSelectionChanged)).ToList();
        ApplyBaleFilter();
    }

    private IEnumerable<BalePick> VisibleBales()
    {
        // A null or non-long selection counts as 0, meaning all godowns or all grades.
        long godown = BGodown.SelectedValue as long? ?? 0;
        long grade = BGrade.SelectedValue as long? ?? 0;
        return _balePicks.Where(p => (godown == 0 || p.Bale.GodownId == godown)
            && (grade == 0 || p.Bale.GradeId == grade));
    }
    private void ApplyBaleFilter()
    {
        // This returns early while the bale list control does not yet exist.
        if (BaleList == null) return;
        BaleList.ItemsSource = VisibleBales().ToList();
        BaleSelectionChanged();
    }
    private void BaleSelectionChanged()
    {
        var picked = _balePicks.Where(p => p.IsChecked).ToList();
        // The counts come from the whole picker, not just the filtered view, so a tick hidden by a
        // filter still counts.
        BaleSelText.Text = _balePicks.Count == 0 ? "No own bales in stock."
            : picked.Count == 0 ? $"{_balePicks.Count} bales in stock — tick the bales sold."
            : $"Selected {picked.Count} bales · {picked.Sum(p => p.Bale.Kg):#,##0.###} kg";
    }
    private void BaleFilter_Changed(object sender, SelectionChangedEventArgs e) => ApplyBaleFilter();
    private void BaleAll_Click(object sender, RoutedEventArgs e)
    { foreach (var p in VisibleBales()) p.IsChecked = true; }
    private void BaleNone_Click(object sender, RoutedEventArgs e)
    { foreach (var p in _balePicks) p.IsChecked = false; }

    /// <summary>Kg per the bale-rate unit chosen: the candy first, the quintal second.</summary>
    private decimal BasisKg => BUnit.SelectedIndex != 0 ? 100m : _settings.CandyKg;

    /// <summary>Ticked bales become sale lines — grouped by godown and Item/Variety, one rate for the
    /// group; the billed kg is the group's total.</summary>
    private void AddBales_Click(object sender, RoutedEventArgs e)
    {
        ErrorText.Text = "";
        try
        {
            var ticked = _balePicks.Where(p => p.IsChecked).Select(p => p.Bale).ToList();
            if (ticked.Count == 0) throw new BusinessRuleException("Tick the bales sold.");
            // An empty box reads as 0 and is rejected on the next line, the same as a negative
            // rate.
            decimal rate = Dec(BRate, "Rate");
            if (rate <= 0) throw new BusinessRuleException("Enter the bale rate.");
            // For example, three ticked bales in godown A and two in godown B, all of one item and
            // variety, give two lines: 3 bags with their kg summed, and 2 bags with theirs.
            foreach (var grp in ticked.GroupBy(b => (b.GodownId, b.ItemId, b.VarietyId)))
            {
                var b0 = grp.First();
                var stock = new SaleableStock(b0.ItemId, b0.ItemName, b0.VarietyId, b0.VarietyName,
                    b0.GodownId!.Value, b0.GodownName ?? "", 0, 0);
                // Every group gets the same typed rate and the unit chosen now. A later change of
                // unit does not alter lines already added.
                _lines.Add(new LineRow(stock, grp.Count(), grp.Sum(b => b.Kg), rate,
                    grp.Select(b => b.BaleId).ToList(), BasisKg));
            }
            // The added bales leave the picker at once. Later reloads keep them out because they
            // now sit in _lines.
            _balePicks.RemoveAll(p => p.IsChecked);
            ApplyBaleFilter();
        }
        catch (BusinessRuleException ex) { ErrorText.Text = ex.Message; }
    }

    private async void Show_Click(object sender, RoutedEventArgs e) => await ReloadAsync();

    /// <summary>
    /// async void: the stock reload at the end runs after the caller has returned, and its
    /// exceptions are not caught here.
    /// </summary>
    private async void NewInvoice(PendingDispatch? d)
    {
        _editing = null;
        _dispatch = d;
        FormTitle.Text = "New sales invoice";
        CancelButton.Visibility = PrintButton.Visibility = StatusPill.Visibility = Visibility.Collapsed;
        // Both the whole form and Save depend on the create right.
        Form.IsEnabled = SaveButton.IsEnabled = _session.Has("SALES.CREATE");
        SaveButton.Content = "Save invoice (Ctrl+S)";
        ErrorText.Text = "";
        WeighmentText.Text = d == null ? "No dispatch weighment — pick one from the right, or just type the vehicle."
            : $"Slip {d.SlipNo}  ·  {d.VehicleNumber}  ·  {Fmt.Date(d.BusinessDate)}  ·  net {d.NetKg:#,##0} kg";
        ECustomer.SelectedValue = d?.PartyId;
        // When no party comes from the dispatch, the picker's typed text is cleared along with its
        // selection.
        if (d?.PartyId == null) ECustomer.Text = "";   // cleared programmatically; also reset by the field's ×
        EVehicle.Text = d?.VehicleNumber ?? "";
        // The vehicle is fixed when the draft comes from a weighment; a free draft lets the user
        // type one.
        EVehicle.IsReadOnly = d != null;
        // Lines are cleared before ReloadStockAsync, so no bale is held back from the picker.
        _lines.Clear();
        ERemarks.Text = ERate.Text = BRate.Text = EKg.Text = EBags.Text = ""; BUnit.SelectedIndex = _settings.LintRateUnit == "QTL" ? 1 : 0;
        ShowEway(null);
        FormScroll.ScrollToTop();
        // The stock combo gets its new items here, so the dispatch seeding must come after this
        // await.
        await ReloadStockAsync();
        // A weighment seeds the matching (richest) stock line; kg the dispatched net.
        if (d != null)
        {
            // When the dispatch has no variety, any variety of the item matches. Of the matches,
            // the row with the most kg is chosen.
            EStock.SelectedItem = (EStock.ItemsSource as IEnumerable<SaleableStock>)?
                .Where(s => s.ItemId == d.ItemId && (d.VarietyId == null || s.VarietyId == d.VarietyId))
                .OrderByDescending(s => s.Kg).FirstOrDefault();
            // Selecting the stock row first fills the empty kg box with its free kg. This line
            // then replaces it with the dispatch net, for example 8,450 kg against 12,000 free.
            EKg.Text = d.NetKg.ToString("0.###", Inv);
            EBags.Text = d.Bags?.ToString(Inv) ?? "";
        }
        // Focus is queued at Input priority, so it lands after the combo and text updates. The
        // rate box gets focus when the party is known, otherwise the customer picker does.
        Dispatcher.BeginInvoke(() => (d?.PartyId != null ? (UIElement)ERate : ECustomer).Focus(),
            System.Windows.Threading.DispatcherPriority.Input);
    }

    private async void ShowInvoice(SalesInvoice inv)
    {
        _editing = inv;
        _dispatch = null;
        FormTitle.Text = "Sales invoice " + inv.InvoiceNo;
        WeighmentText.Text = inv.WeighmentId == null ? "No dispatch weighment."
            : $"Weighment #{inv.WeighmentId}.";
        ECustomer.SelectedValue = inv.CustomerId;
        EVehicle.Text = inv.VehicleNumber ?? "";
        EVehicle.IsReadOnly = true;
        _lines.Clear();
        // The unit selector is reset to candy. Saved lines keep their own basis, which is taken
        // from the stored line.
        BUnit.SelectedIndex = 0;
        // Saved lines keep their rate basis (candy or quintal) and their bales, so re-saving prices them as billed.
        foreach (var l in inv.Lines) _lines.Add(new LineRow(
            new SaleableStock(l.ItemId, l.ItemName, l.VarietyId, l.VarietyName, l.GodownId, l.GodownName, 0, 0),
            l.Bags, l.QtyG / 1000m, l.RateP / 100m, l.BaleIds, l.RateBasisKg));
        ERemarks.Text = inv.Remarks ?? "";
        ShowEway(inv.Eway);
        FormScroll.ScrollToTop();
        // Only a POSTED invoice can be edited or cancelled; any other status opens read-only.
        bool editable = inv.Status == "POSTED";
        Form.IsEnabled = editable && _session.Has("SALES.EDIT");
        SaveButton.IsEnabled = editable && _session.Has("SALES.EDIT");
        // The label switches to "Save changes" whenever the user holds the edit right, even on an
        // invoice that cannot be edited.
        SaveButton.Content = _session.Has("SALES.EDIT") ? "Save changes (Ctrl+S)" : "Save invoice (Ctrl+S)";
        CancelButton.Visibility = editable && _session.Has("SALES.CANCEL") ? Visibility.Visible : Visibility.Collapsed;
        PrintButton.Visibility = _session.Has("SALES.PRINT") ? Visibility.Visible : Visibility.Collapsed;
        StatusPill.Visibility = Visibility.Visible;
        // Cancelled invoices get a translucent red fill built in code; posted ones use the theme's
        // accent brushes.
        StatusPill.Background = editable ? FindResource("BrushAccentBg") as Brush : new SolidColorBrush(System.Windows.Media.Color.FromArgb(32, 210, 74, 74));
        StatusPill.BorderBrush = editable ? FindResource("BrushAccent") as Brush : FindResource("BrushRed") as Brush;
        ((TextBlock)StatusPill.Child).Text = editable ? "Posted" : "Cancelled";
        ((TextBlock)StatusPill.Child).Foreground = editable ? FindResource("BrushAccent") as Brush : FindResource("BrushRed") as Brush;
        // The stock reload comes after the lines are filled, so this invoice's bales stay out of
        // the picker.
        await ReloadStockAsync();
    }

    /// <summary>
    /// A change of customer can change the tax split, so the quote is redone.
    /// </summary>
    private void ECustomer_SelectionChanged(object sender, SelectionChangedEventArgs e) => Requote();

    /// <summary>Pre-fills an empty kg box with the selected stock's free qty;
    /// the operator overwrites for a part load.</summary>
    private void EStock_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The kg box is filled only when it is empty, so a part-load figure the user has typed is
        // kept.
        if (EStock.SelectedItem is SaleableStock s && EKg.Text.Trim().Length == 0)
            EKg.Text = s.Kg.ToString("0.###", Inv);
    }

    // ---- lines ---------------------------------------------------------------------------------------

    private static decimal Dec(System.Windows.Controls.TextBox box, string label)
    {
        // Grouping commas are stripped: "1,250.5" parses as 1250.5.
        var t = box.Text.Trim().Replace(",", "");
        // Empty input gives 0 and each caller decides whether 0 is allowed. Text that does not
        // parse throws the rule error with the field label.
        if (t.Length == 0) return 0;
        if (!decimal.TryParse(t, NumberStyles.Number, Inv, out var v))
            throw new BusinessRuleException(label + ": enter a number.");
        return v;
    }

    private void AddLine_Click(object sender, RoutedEventArgs e)
    {
        ErrorText.Text = "";
        try
        {
            if (EStock.SelectedItem is not SaleableStock stock) throw new BusinessRuleException("Select the item from stock.");
            decimal kg = Dec(EKg, "Kg");
            decimal rate = Dec(ERate, "Rate");
            if (kg <= 0) throw new BusinessRuleException("Enter the kg.");
            if (rate <= 0) throw new BusinessRuleException("Enter the rate per quintal.");
            // The combo's own list says what's free — total what the grid already holds from the same row.
            // Bale lines are not in the loose stock row, so only loose lines count.
            decimal queued = _lines.Where(l => l.BaleIds == null && l.Stock.ItemId == stock.ItemId && l.Stock.VarietyId == stock.VarietyId
                                               && l.Stock.GodownId == stock.GodownId).Sum(l => l.Kg);
            if (kg + queued > stock.Kg)
                throw new BusinessRuleException(
                    $"Only {stock.Kg:#,##0.###} kg of {stock.ItemName} in {stock.GodownName}.");
            string bagsText = EBags.Text.Trim();
            int bags = 0;
            // An empty bags box is taken as 0 bags; any other text must be a whole number.
            if (bagsText.Length > 0 && !int.TryParse(bagsText, NumberStyles.Integer, Inv, out bags))
                throw new BusinessRuleException("Bags: enter a whole number.");
            _lines.Add(new LineRow(stock, bags, kg, rate));
            // Clearing the selection leaves the kg box empty, ready for the next line's pre-fill.
            EStock.SelectedItem = null;
            EBags.Text = EKg.Text = "";
            // keep the line's rate — the usual next line is another qty of the same price
        }
        catch (BusinessRuleException ex) { ErrorText.Text = ex.Message; }
    }

    private async void RemoveLine_Click(object sender, RoutedEventArgs e)
    {
        // Lines are removed only while the form is enabled, so a cancelled or read-only invoice
        // keeps its lines.
        if (sender is not FrameworkElement { Tag: LineRow row } || !Form.IsEnabled) return;
        _lines.Remove(row);
        // Only a bale line needs the reload that puts its bales back in the picker.
        try { if (row.BaleIds != null) await ReloadStockAsync(); }   // its bales are pickable again
        catch (Exception ex) { Serilog.Log.Error(ex, "Sales stock reload"); Notify.Error(ex.Message, "Please check"); }
    }

    /// <summary>
    /// The quote and the save both use this same mapping, so the quoted totals match what is saved.
    /// </summary>
    private List<SalesLineInput> Lines() => _lines.Select(l =>
            new SalesLineInput(l.Stock.ItemId, l.Stock.VarietyId, l.Stock.GodownId, l.Bags, l.Kg, l.Rate, l.BaleIds, l.BasisKg))
        .ToList();

    // ---- E-way strip --------------------------------------------------------------------

    /// <summary>Fill the strip from a saved invoice (or leave it empty for a new one).</summary>
    private void ShowEway(EwayInfo? e)
    {
        EEwayNo.Text = e?.BillNo ?? "";
        // The stored date is shown at midnight in the date picker.
        EEwayDate.SelectedDate = e?.BillDate?.ToDateTime(TimeOnly.MinValue);
        ETransporter.Text = e?.TransporterName ?? "";
        ETransporterId.Text = e?.TransporterId ?? "";
        ELr.Text = e?.LrNo ?? "";
        EKm.Text = e?.DistanceKm.HasValue == true ? e.DistanceKm.Value.ToString(Inv) : "";
        // The strip opens only when a saved invoice carries e-way data.
        EwayExpander.IsExpanded = e != null;
    }

    private EwayInfo? ReadEway()
    {
        int? km = null;
        if (EKm.Text.Trim().Length > 0)
        {
            // Any distance entered must parse as a whole number; otherwise the save stops with a
            // rule error.
            if (!int.TryParse(EKm.Text.Trim(), NumberStyles.Integer, Inv, out var k))
                throw new BusinessRuleException("Distance: enter whole kilometres.");
            km = k;
        }
        // Blank text fields become null rather than empty strings.
        var info = new EwayInfo(
            EEwayNo.Text.Trim() is { Length: > 0 } n ? n : null,
            EEwayDate.SelectedDate is { } d ? DateOnly.FromDateTime(d) : null,
            ETransporter.Text.Trim() is { Length: > 0 } tn ? tn : null,
            ETransporterId.Text.Trim() is { Length: > 0 } ti ? ti : null,
            ELr.Text.Trim() is { Length: > 0 } l ? l : null,
            km);
        // When Any is false and no bill date is set, this returns null, so an untouched strip
        // saves as no e-way data.
        return info.Any || info.BillDate != null ? info : null;
    }

    // ---- live quote ----------------------------------------------------------------------------------

    /// <summary>
    /// Shows the tax split for the typed lines. <see cref="_quoteVersion"/> guards against a slow
    /// response overwriting a newer one while lines are being typed.
    /// </summary>
    private async void Requote()
    {
        // For example, two quick edits take versions 5 and 6; if the reply for 5 arrives after 6
        // was taken, the check below discards it.
        int version = ++_quoteVersion;
        try
        {
            if (_lines.Count == 0)
            {
                foreach (var t in new[] { STaxable, SCgst, SSgst, SIgst, SRound, STotal }) t.Text = "—";
                GstText.Text = "";
                return;
            }
            long customer = ECustomer.SelectedValue as long? ?? 0;
            // With no customer chosen, 0 is sent and a quote is still shown.
            var (igst, state, r) = await _svc.QuoteAsync(_session, customer, Lines());
            if (version != _quoteVersion) return;
            STaxable.Text = new Money(r.TaxableP).ToString();
            SCgst.Text = new Money(r.CgstP).ToString();
            SSgst.Text = new Money(r.SgstP).ToString();
            SIgst.Text = new Money(r.IgstP).ToString();
            SRound.Text = new Money(r.RoundOffP).ToString();
            STotal.Text = "₹ " + new Money(r.TotalP);
            // With no customer the note stays blank; otherwise it names the other state for IGST
            // or says within the state.
            GstText.Text = customer == 0 ? "" : igst ? $"Other state ({state}) — IGST" : "Within the state — CGST + SGST"
                + (state == null ? " (customer has no GSTIN / state)" : "");
        }
        catch (BusinessRuleException ex)
        {
            // A rule error is shown only if no newer quote has started since. Other exceptions are
            // not caught in this method.
            if (version == _quoteVersion) ErrorText.Text = ex.Message;
        }
    }

    // ---- grids ---------------------------------------------------------------------------------------

    /// <summary>Grid rows — plain string properties avoid relying on indexer bindings.</summary>
    public sealed record PendingItem(PendingDispatch D)
    {
        public string SlipNo => D.SlipNo;
        public string DateText => Fmt.Date(D.BusinessDate);
        public string VehicleNumber => D.VehicleNumber;
        public string PartyName => D.PartyName;
        public int? Bags => D.Bags;
        public string NetText => D.NetKg.ToString("#,##0", Inv);
    }

    public sealed record InvoiceItem(SalesInvoice I)
    {
        public string DateText => Fmt.Date(I.InvoiceDate);
        public string QtlText => new Weight(I.Lines.Sum(l => l.QtyG)).Quintals.ToString("#,##0.00", Inv);
        public string TaxableText => new Money(I.TaxableP).ToString();
        public string TaxText => new Money(I.CgstP + I.SgstP + I.IgstP).ToString();
        public string TotalText => new Money(I.TotalP).ToString();
        public string StatusText => I.Status == "POSTED" ? "" : "Cancelled";
    }

    private void PendingGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The other grid's selection is cleared, so only one row is highlighted across both grids.
        if (PendingGrid.SelectedItem is PendingItem p) { InvoiceGrid.SelectedItem = null; NewInvoice(p.D); }
    }
    private void InvoiceGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (InvoiceGrid.SelectedItem is InvoiceItem i) { PendingGrid.SelectedItem = null; ShowInvoice(i.I); }
    }

    private void Clear_Click(object sender, RoutedEventArgs e)
    {
        // Clearing both selections lets the same row be chosen again later and still raise
        // SelectionChanged.
        InvoiceGrid.SelectedItem = PendingGrid.SelectedItem = null;
        NewInvoice(null);
    }

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        // Ctrl+S calls this handler directly, so the button's enabled state is checked here as
        // well.
        if (!SaveButton.IsEnabled) return;
        ErrorText.Text = "";
        try
        {
            if (ECustomer.SelectedValue is not long customer) throw new BusinessRuleException("Select the customer (F2 to add a new one).");
            if (_lines.Count == 0) throw new BusinessRuleException("Add at least one item (select from stock, enter kg and rate, press Add).");
            // Save is disabled while the request runs, which blocks a second save from a repeated
            // click or Ctrl+S.
            SaveButton.IsEnabled = false;
            // This is read before saving, because NewInvoice resets _editing afterwards.
            bool creating = _editing == null;
            var inv = await _svc.SaveAsync(_session, new SalesInvoiceInput(
                _editing?.Id ?? 0, _editing?.RowVersion ?? 0, customer,
                _editing?.WeighmentId ?? _dispatch?.WeighmentId, EVehicle.Text, ERemarks.Text, Lines(), ReadEway()));
            Notify.Success($"{inv.InvoiceNo}: {inv.CustomerName} — ₹ {new Money(inv.TotalP)}.",
                creating ? "Invoice saved" : "Invoice updated");
            await ReloadAsync();
            // A print is offered only for a newly created invoice. Print failures are handled
            // inside PrintAsync.
            if (creating && await Notify.ConfirmAsync("Print invoice",
                    $"Print invoice {inv.InvoiceNo} now?", "Print"))
                await PrintAsync(inv);
            (InvoiceGrid.SelectedItem, PendingGrid.SelectedItem) = (null, null);
            NewInvoice(null);
        }
        catch (BusinessRuleException ex)
        {
            ErrorText.Text = ex.Message;
            Notify.Error(ex.Message, "Not saved");
            ErrorText.BringIntoView();
        }
        catch (Exception ex)
        {
            // Errors that are not rule errors are logged and shown only in the error text, with no
            // popup.
            Serilog.Log.Error(ex, "Sales invoice save failed");
            ErrorText.Text = "Unexpected error: " + ex.Message;
        }
        finally
        {
            // The same rule as NewInvoice and ShowInvoice: a new invoice needs the create right, a
            // posted one the edit right.
            SaveButton.IsEnabled = _editing == null ? _session.Has("SALES.CREATE") : _editing.Status == "POSTED" && _session.Has("SALES.EDIT");
        }
    }

    private async void CancelInvoice_Click(object sender, RoutedEventArgs e)
    {
        var inv = _editing;
        if (inv == null) return;
        var dlg = new PromptWindow("Cancel invoice",
            $"Invoice {inv.InvoiceNo} of {inv.CustomerName} will be cancelled and its stock returned. The number stays used (GST rules).",
            "Cancel invoice") { Owner = Window.GetWindow(this) };
        // Nothing is sent unless the dialog is confirmed; its reason text goes to the service.
        if (dlg.ShowDialog() != true) return;
        try
        {
            await _svc.CancelAsync(_session, inv.Id, dlg.Reason);
            Notify.Success("Invoice " + inv.InvoiceNo + " cancelled.");
            await ReloadAsync();
            NewInvoice(null);
        }
        catch (BusinessRuleException ex) { Notify.Error(ex.Message, "Not cancelled"); }
        catch (Exception ex) { Serilog.Log.Error(ex, "Cancel failed"); Notify.Error(ex.Message, "Please check"); }
    }

    private async void Print_Click(object sender, RoutedEventArgs e)
    {
        // Print acts only on an invoice already shown.
        if (_editing != null) await PrintAsync(_editing);
    }

    /// <summary>Prints the invoice; a failure is logged and shown.</summary>
    private async Task PrintAsync(SalesInvoice inv)
    {
        // Printing errors never propagate, so the save flow carries on after a failed print.
        try { await InvoicePrinter.PrintAsync(inv, _session); }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Invoice print failed");
            Notify.Error("Printing failed: " + ex.Message);
        }
    }

    private void Page_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Only Control on its own counts, so Ctrl+Shift+S does nothing here.
        if (e.Key == Key.S && Keyboard.Modifiers == ModifierKeys.Control) { Save_Click(sender, e); e.Handled = true; return; }
        // Esc clears the whole screen; a combo's own Esc (closing its dropdown) wins.
        if (e.Key == Key.Escape && !(e.OriginalSource is ComboBox cb && cb.IsDropDownOpen))
        { Clear_Click(sender, e); e.Handled = true; }
    }
}
