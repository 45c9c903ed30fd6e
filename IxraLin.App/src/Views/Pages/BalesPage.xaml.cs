/*
 * The code-behind for a WPF page that records bale pressings and manages the bale stock they
 * produce. On load, InitAsync fills the pickers, reloads the pressing list, bale stock and
 * available lint lots, then opens a blank pressing. The form keeps two observable collections,
 * lint lot inputs and bale entries; any change to either runs Recalculate, while the _filling flag
 * holds those recalculations back during bulk refills. _editing holds the pressing open in the
 * form, and _numbering with the Opening checkbox decides whether bale numbers are typed. Save
 * reads the form into a service input, then reloads everything and starts a new pressing. The
 * stock side filters bales, moves them, re-weighs them and prints labels through BaleService.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using IxraLin.App.Ui;
using IxraLin.Domain;
using IxraLin.Services.Core;
using IxraLin.Services.Ginning;
using IxraLin.Services.Masters;
using Microsoft.Extensions.DependencyInjection;
using WpfColors = System.Windows.Media.Colors;
using WpfBrush = System.Windows.Media.Brush;
using WpfBrushes = System.Windows.Media.Brushes;
using WpfColor = System.Windows.Media.Color;


namespace IxraLin.App.Views.Pages;

/// <summary>Bale pressing: a lint lot (or several) in, bales out, with the lint weight per bale.</summary>
public partial class BalesPage : UserControl
{
    /// <summary>
    /// Numbers are parsed and shown with this culture so that a decimal point always means the same
    /// thing, whatever the machine's regional settings are.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

    /// <summary>
    /// Each service is resolved once per page instance from the application container, and the
    /// session must exist because Require is called while the page is constructed.
    /// </summary>
    private readonly BaleService _svc = App.Services.GetRequiredService<BaleService>();
    private readonly IxraLin.Services.Masters.MasterService _masters = App.Services.GetRequiredService<IxraLin.Services.Masters.MasterService>();
    private readonly SessionInfo _session = App.Services.GetRequiredService<UserSession>().Require();

    /// <summary>
    /// Lint lots taken into the pressing being edited; the inputs grid is bound to this collection.
    /// </summary>
    private readonly ObservableCollection<InputRow> _inputs = new();
    /// <summary>
    /// Bales of the pressing being edited, in entry order; their position sets LineNo through
    /// Renumber.
    /// </summary>
    private readonly ObservableCollection<BaleEntry> _bales = new();
    /// <summary>
    /// The full bale stock as last loaded; ApplyStockFilter builds the grid's rows from this list
    /// without going back to the service.
    /// </summary>
    private IReadOnlyList<BaleInfo> _stock = Array.Empty<BaleInfo>();
    private IReadOnlyList<BaleGrade> _grades = Array.Empty<BaleGrade>();
    /// <summary>
    /// Placeholder numbering until LoadNumberingAsync replaces it: automatic mode, no next number
    /// known, and the quality fields shown.
    /// </summary>
    private BaleNumberingInfo _numbering = new("AUTO", null, true);
    /// <summary>
    /// The saved pressing shown in the form, or null while a new one is entered; ReadForm takes its
    /// Id and RowVersion, so null sends 0 for both.
    /// </summary>
    private BalePressing? _editing;
    /// <summary>
    /// True while NewPressing or ShowPressing refills the form, so that each collection change does
    /// not recalculate totals on half-loaded data.
    /// </summary>
    private bool _filling;

    /// <summary>Print labels for the pressing that was just saved — a sticky preference.</summary>
    private static bool _printAfterSave;

    /// <summary>
    /// Opening mode enters bales that already exist, with no lint lot behind them, instead of
    /// pressing lint.
    /// </summary>
    private bool Opening => OpeningMode.IsChecked == true;

    /// <summary>Manual numbering asks for a bale number on every bale.</summary>
    private bool Manual => _numbering.Mode == "MANUAL" || Opening;

    /// <summary>
    /// Event wiring comes before anything fills the collections, so the first load already updates
    /// totals and line numbers.
    /// </summary>
    public BalesPage()
    {
        InitializeComponent();
        InputsGrid.ItemsSource = _inputs;
        BalesGrid.ItemsSource = _bales;
        _inputs.CollectionChanged += (_, _) => Recalculate();
        // Renumber must run before Recalculate, so a removed bale closes the gap in line numbers
        // before the totals are shown.
        _bales.CollectionChanged += (_, _) => { Renumber(); Recalculate(); };

        // Subtracting (day − 1) days gives the first of the current month; on the 17th, for
        // example, it goes back 16 days to the 1st.
        FromDate.SelectedDate = DateTime.Today.AddDays(-(DateTime.Today.Day - 1));
        ToDate.SelectedDate = DateTime.Today;

        // The preference is a static field, so it outlives this page instance and is restored
        // whenever the page is opened again in the same run.
        PrintAfterSave.IsChecked = _printAfterSave;
        PrintAfterSave.Checked += (_, _) => _printAfterSave = true;
        PrintAfterSave.Unchecked += (_, _) => _printAfterSave = false;
        // Moving and re-weighing stock share one permission; without it both buttons stay
        // disabled.
        MoveButton.IsEnabled = ReweighButton.IsEnabled = _session.Has("BALES.MOVE");

        // + Add button next to each picker so a missing godown / machine / shift / grade
        // doesn't mean leaving the page.
        MasterQuickAdd.Attach(EGodown, "godowns", async saved => { await LoadLookupsAsync(); EGodown.SelectedValue = saved.Id; });
        // A machine added from here starts with its type set to press, so it matches the machines
        // this page deals with.
        MasterQuickAdd.Attach(EMachine, "machines",
            async saved => { await LoadLookupsAsync(); EMachine.SelectedValue = saved.Id; },
            defaults: () => new IxraLin.Services.Masters.MasterRecord { ["machine_type"] = "PRESS" });
        MasterQuickAdd.Attach(EShift, "shifts", async saved => { await LoadLookupsAsync(); EShift.SelectedValue = saved.Id; });
        // A grade added from here is marked as applying to lint.
        MasterQuickAdd.Attach(EGrade, "grades",
            async saved => { await LoadLookupsAsync(); EGrade.SelectedValue = saved.Id; },
            defaults: () => new IxraLin.Services.Masters.MasterRecord { ["applies_to"] = "LINT" });

        // Initialisation waits for Loaded so the lookups and lists are fetched only once the page
        // is in the visual tree.
        Loaded += async (_, _) => await InitAsync();
    }

    private async Task InitAsync()
    {
        // Any failure while loading is logged and shown as a notice, and the page stays open.
        try
        {
            await LoadLookupsAsync();
            await ReloadAsync();
            NewPressing();
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Bales page init");
            Notify.Error(ex.Message);
        }
    }

    /// <summary>The active entries of a master list.</summary>
    private async Task<List<LookupItem>> ActiveLookupAsync(string key) =>
        (await _masters.LookupAsync(key, _session)).Where(i => i.IsActive).ToList();

    /// <summary>
    /// Reloads every picker while keeping each current selection, so it can run again after a quick
    /// add without clearing what the user picked.
    /// </summary>
    private async Task LoadLookupsAsync()
    {
        var godowns = (await ActiveLookupAsync("godowns")).ToList();
        // The filter combo gets an "All godowns" entry with id 0; the two entry combos get only
        // real godowns.
        foreach (var (combo, all) in new[] { (EGodown, false), (MoveGodown, false), (FGodown, true) })
        {
            var keep = combo.SelectedValue;
            combo.ItemsSource = all ? godowns.Prepend(new LookupItem(0, "All godowns")).ToList() : godowns;
            // When nothing was selected, the filter falls back to id 0, meaning all godowns, and
            // the entry combos are left empty.
            combo.SelectedValue = keep ?? (all ? (object)0L : null);
        }
        var keepMachine = EMachine.SelectedValue;
        // An entry with id 0 stands for "none"; ReadForm turns 0 back into null.
        EMachine.ItemsSource = (await ActiveLookupAsync("machines")).Prepend(new LookupItem(0, "—")).ToList();
        EMachine.SelectedValue = keepMachine ?? 0L;
        var keepShift = EShift.SelectedValue;
        EShift.ItemsSource = (await ActiveLookupAsync("shifts")).Prepend(new LookupItem(0, "—")).ToList();
        EShift.SelectedValue = keepShift ?? 0L;

        // Grades come from the bale service, not from the master lookups, and are kept in _grades
        // as well.
        _grades = await _svc.GradesAsync(_session);
        var keepGrade = EGrade.SelectedValue;
        EGrade.ItemsSource = _grades.Prepend(new BaleGrade(0, "—")).ToList();
        EGrade.SelectedValue = keepGrade ?? 0L;
        var keepFilter = FGrade.SelectedValue;
        FGrade.ItemsSource = _grades.Prepend(new BaleGrade(0, "All grades")).ToList();
        FGrade.SelectedValue = keepFilter ?? 0L;

        var items = await ActiveLookupAsync("items");
        OItem.ItemsSource = items;
        // The item is only defaulted when none is chosen: it picks the first active item whose
        // name contains "Lint", ignoring case, or stays empty if there is none.
        if (OItem.SelectedValue is null)
            OItem.SelectedValue = items.FirstOrDefault(i => i.Display.Contains("Lint", StringComparison.OrdinalIgnoreCase))?.Id;
        OVariety.ItemsSource = (await ActiveLookupAsync("varieties")).Prepend(new LookupItem(0, "—")).ToList();
        if (OVariety.SelectedValue is null) OVariety.SelectedValue = 0L;
        // Owner id 0 means the mill's own stock; every other entry is a party whose lint is
        // pressed as job work.
        OOwner.ItemsSource = (await ActiveLookupAsync("parties")).Select(p => new LookupItem(p.Id, "Job work · " + p.Display))
            .Prepend(new LookupItem(0, "Own (mill's stock)")).ToList();
        if (OOwner.SelectedValue is null) OOwner.SelectedValue = 0L;

        // Numbering is loaded last because ApplyMode, which it triggers, reads both the numbering
        // and the freshly filled pickers.
        await LoadNumberingAsync();
    }

    private void OpeningMode_Click(object sender, RoutedEventArgs e) => ApplyMode();

    private void OOwner_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Only the mill's own opening bales are valued at a rate; job-work lint carries none.
        ORatePanel.Visibility = OOwner.SelectedValue is long owner && owner > 0 ? Visibility.Hidden : Visibility.Visible;
    }

    /// <summary>Shows the opening or the pressing fields, and the bale number entry when numbers are typed.</summary>
    private void ApplyMode()
    {
        // Opening mode swaps the lint lot panel for the opening panel; both modes share the bale
        // list and the godown picker.
        OpeningPanel.Visibility = Opening ? Visibility.Visible : Visibility.Collapsed;
        LintPanel.Visibility = Opening ? Visibility.Collapsed : Visibility.Visible;
        BaleNoPanel.Visibility = Manual ? Visibility.Visible : Visibility.Collapsed;
        // In automatic mode the bale number column is narrowed to zero width, not removed, so the
        // grid's columns keep their order.
        BaleNoColumn.Width = Manual ? new GridLength(130) : new GridLength(0);
        // The line shows which numbering applies, including the next automatic number when the
        // service gives one.
        NumberingText.Text = Opening ? "Opening bales: type the numbers"
            : _numbering.Mode != "MANUAL" ? (_numbering.NextNo is { } next ? "New bales are numbered from " + next : "Automatic bale numbers")
            : "Bale numbers typed by hand";
        // Opening bales need typed numbers — auto-numbered bales already in the list are dropped.
        if (_bales.Any(b => b.BaleNo is null) && Opening) _bales.Clear();
        // Recalculate runs last so the totals reflect any bales cleared just above.
        Recalculate();
    }

    private async Task LoadNumberingAsync()
    {
        // Whether the lint quality fields show comes from the numbering settings; ReadForm and
        // ReadOpening send those values only while the panel is visible.
        _numbering = await _svc.NumberingAsync(_session);
        QualityPanel.Visibility = _numbering.LintQuality ? Visibility.Visible : Visibility.Collapsed;
        ApplyMode();
    }

    // ================================================================== loading

    private async Task ReloadAsync()
    {
        // A date left empty falls back to today on either end of the range.
        var from = DateOnly.FromDateTime(FromDate.SelectedDate ?? DateTime.Today);
        var to = DateOnly.FromDateTime(ToDate.SelectedDate ?? DateTime.Today);
        var presses = (await _svc.ListAsync(_session, from, to)).Select(p => new PressItem(p)).ToList();
        PressGrid.ItemsSource = presses;

        // Only posted pressings count in the totals; cancelled ones stay in the grid but are left
        // out.
        var posted = presses.Where(p => p.P.Status == "POSTED").ToList();
        int count = posted.Sum(p => p.P.BaleCount);
        decimal kg = posted.Sum(p => p.P.OutputKg);
        // Kilograms are divided by 100 to show quintals: 60 bales weighing 10,200 kg show as
        // 102.00 qtl with an average of 170 kg; with no bales the average is left out.
        PressTotal.Text = $"{posted.Count} pressing(s)   ·   {count} bales   ·   {kg / 100m:#,##0.00} qtl"
            + (count > 0 ? $"   ·   average {kg / count:0.##} kg" : "");

        await ReloadStockAsync();
        await ReloadLotsAsync();
    }

    /// <summary>Lint lots not yet fully pressed — including the lot this pressing holds, when editing.</summary>
    private async Task ReloadLotsAsync()
    {
        // The entry picker passes the id of the pressing being edited, while the lots grid is
        // loaded by the call without an id.
        ELot.ItemsSource = await _svc.AvailableLintAsync(_session, _editing?.Id ?? 0);
        LotsGrid.ItemsSource = await _svc.AvailableLintAsync(_session);
    }

    private async Task ReloadStockAsync()
    {
        // The owner filter's choices are rebuilt from the distinct owners in the new stock,
        // sorted, after an "All owners" entry.
        _stock = await _svc.StockAsync(_session);
        var keep = FOwner.SelectedItem as string;
        FOwner.ItemsSource = new[] { "All owners" }.Concat(_stock.Select(b => b.OwnerText).Distinct().Order()).ToList();
        // The previous owner choice is kept only if that owner still has stock; otherwise the
        // filter goes back to all owners.
        FOwner.SelectedItem = keep is not null && ((IEnumerable<string>)FOwner.ItemsSource).Contains(keep) ? keep : "All owners";
        ApplyStockFilter();
    }

    /// <summary>New list, so the scroll position and the selection start afresh after each change.</summary>
    private void ApplyStockFilter()
    {
        // Filter events can reach this method while StockGrid is still null, and then nothing is
        // done.
        if (StockGrid is null) return;
        string find = FindBale.Text.Trim();
        long godown = FGodown.SelectedValue is long g ? g : 0;
        long grade = FGrade.SelectedValue is long gr ? gr : 0;
        string? owner = FOwner.SelectedItem as string;
        // Each filter is skipped at its neutral value: empty text, godown 0, grade 0, or no owner
        // / "All owners". Text matches anywhere in the bale number, ignoring case.
        StockGrid.ItemsSource = _stock
            .Where(b => (find.Length == 0 || b.BaleNo.Contains(find, StringComparison.OrdinalIgnoreCase))
                && (godown == 0 || b.GodownId == godown)
                && (grade == 0 || b.GradeId == grade)
                && (owner is null or "All owners" || b.OwnerText == owner))
            .Select(b => new StockItem(b)).ToList();
        // The total is rebuilt from the new rows, because the old selection no longer applies.
        ShowStockTotal();
    }

    /// <summary>Total of what is selected, or of everything shown when nothing is.</summary>
    private void ShowStockTotal()
    {
        // The first figure covers every row shown, in quintals; the "Selected" part is added in
        // kilograms only when rows are selected.
        var shown = (StockGrid.ItemsSource as IEnumerable<StockItem>)?.ToList() ?? new List<StockItem>();
        var selected = StockGrid.SelectedItems.OfType<StockItem>().ToList();
        StockTotal.Text = $"{shown.Count} bales   ·   {shown.Sum(r => r.B.Kg) / 100m:#,##0.00} qtl"
            + (selected.Count > 0 ? $"      Selected: {selected.Count} bales · {selected.Sum(r => r.B.Kg):#,##0.###} kg" : "");
    }

    private void StockFilter_Changed(object sender, EventArgs e) => ApplyStockFilter();
    private void StockGrid_SelectionChanged(object sender, SelectionChangedEventArgs e) => ShowStockTotal();

    /// <summary>
    /// Handlers are async void because WPF event handlers must return void; errors inside them are
    /// not caught here.
    /// </summary>
    private async void RefreshStock_Click(object sender, RoutedEventArgs e) => await ReloadStockAsync();

    private async void Show_Click(object sender, RoutedEventArgs e) => await ReloadAsync();

    // ================================================================== form: new pressing

    private async void NewPressing()
    {
        // While _filling is true, clearing the collections below does not recalculate; a single
        // Recalculate runs once the form is reset.
        _filling = true;
        _editing = null;
        FormTitle.Text = "New bale pressing";
        StatusPill.Visibility = CancelButton.Visibility = LabelsButton.Visibility = Visibility.Collapsed;
        // Without the create permission the form opens read-only.
        Form.IsEnabled = SaveButton.IsEnabled = _session.Has("BALES.CREATE");
        SaveButton.Content = "Save (Ctrl+S)";
        ErrorText.Text = "";

        EMachine.SelectedValue = 0L;
        EShift.SelectedValue = 0L;
        EOperator.Text = "";
        // A godown already chosen is kept for the next pressing; otherwise the first active godown
        // is picked.
        if (EGodown.SelectedValue is null)
            EGodown.SelectedValue = (EGodown.ItemsSource as IEnumerable<LookupItem>)?.FirstOrDefault()?.Id;
        _inputs.Clear();
        _bales.Clear();
        ELot.SelectedItem = null;
        ELotKg.Text = EBaleNo.Text = EBaleKg.Text = "";
        EStaple.Text = EMic.Text = EStrength.Text = ETrash.Text = EMoisture.Text = "";
        ERemarks.Text = "";

        // Only a new entry may switch between opening and work mode; ShowPressing locks the
        // checkbox.
        OpeningMode.IsEnabled = true;
        ORate.Text = "";
        _filling = false;
        Recalculate();
        FormScroll.ScrollToTop();
        // The form is usable before the lot list and the numbering arrive; a failure of either is
        // shown.
        try { await Task.WhenAll(ReloadLotsAsync(), LoadNumberingAsync()); }
        catch (Exception ex) { Serilog.Log.Error(ex, "New pressing"); Notify.Error(ex.Message, "Please check"); }
    }

    /// <summary>
    /// Empty text for a missing value, otherwise up to two decimals: 28.50 shows as "28.5".
    /// </summary>
    private static string Num(decimal? v) => v?.ToString("0.##", Inv) ?? "";

    /// <summary>
    /// Fills the form from a saved pressing; only a posted pressing can be edited, and only with
    /// the create permission.
    /// </summary>
    private void ShowPressing(BalePressing p)
    {
        _filling = true;
        _editing = p;
        bool posted = p.Status == "POSTED";

        FormTitle.Text = "Pressing " + p.PressNo + "  ·  " + Fmt.Date(p.PressDate);
        StatusPill.Visibility = posted ? Visibility.Collapsed : Visibility.Visible;
        // A cancelled pressing is shown read-only, with its cancel reason in the error line.
        Form.IsEnabled = SaveButton.IsEnabled = posted && _session.Has("BALES.CREATE");
        SaveButton.Content = "Save changes";
        CancelButton.Visibility = posted && _session.Has("BALES.CANCEL") ? Visibility.Visible : Visibility.Collapsed;
        LabelsButton.Visibility = posted ? Visibility.Visible : Visibility.Collapsed;
        ErrorText.Text = posted ? "" : "Cancelled: " + p.CancelReason;

        OpeningMode.IsChecked = p.IsOpening;
        OpeningMode.IsEnabled = false;   // an opening batch cannot be turned into work pressing
        ApplyMode();
        // For opening entries the message on a posted entry explains why editing is blocked; a
        // cancelled one keeps its cancel reason.
        if (p.IsOpening) ErrorText.Text = posted ? "Opening bales cannot be edited — cancel the entry and enter it again."
            : ErrorText.Text;
        // Opening entries stay read-only even when posted; the only way to change one is to cancel
        // it and enter it again.
        if (p.IsOpening) { Form.IsEnabled = SaveButton.IsEnabled = false; }

        EMachine.SelectedValue = p.MachineId ?? 0L;
        EShift.SelectedValue = p.ShiftId ?? 0L;
        EOperator.Text = p.OperatorName ?? "";
        EGodown.SelectedValue = p.GodownId;
        EStaple.Text = Num(p.Quality.StapleMm); EMic.Text = Num(p.Quality.Micronaire);
        EStrength.Text = Num(p.Quality.StrengthGtex); ETrash.Text = Num(p.Quality.TrashPercent);
        EMoisture.Text = Num(p.Quality.MoisturePercent);

        // Every input row takes the pressing's owner, because all lots in one pressing belong to
        // the same owner.
        _inputs.Clear();
        foreach (var i in p.Inputs)
            _inputs.Add(new InputRow(i.BatchId, i.BatchNo, i.GodownId, i.GodownName, i.VarietyName,
                i.ItemName, p.OwnerText, i.Kg));
        _bales.Clear();
        foreach (var b in p.Bales)
            AddEntry(new BaleEntry { BaleNo = b.BaleNo, GradeId = b.GradeId, GradeName = b.GradeName, Kg = b.PressedKg });
        ERemarks.Text = p.Remarks ?? "";

        // _filling is cleared before Recalculate, which would return at once otherwise.
        _filling = false;
        Recalculate();
        FormScroll.ScrollToTop();
        // The lot list is reloaded without awaiting, so the entry picker includes the lots this
        // pressing already holds; errors from that reload are not observed here.
        _ = ReloadLotsAsync();
    }

    /// <summary>A weight edited in the grid updates the totals.</summary>
    private void AddEntry(BaleEntry e)
    {
        // The entry calls back whenever its Kg is set, including edits typed into the grid, which
        // the collection's own change event would not report.
        e.Changed = Recalculate;
        _bales.Add(e);
    }

    private void Renumber()
    {
        // Line numbers start at 1 and follow list order, so they close up after any removal.
        for (int i = 0; i < _bales.Count; i++) _bales[i].LineNo = i + 1;
    }

    // ================================================================== lots and bales

    private void ELot_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Suggest the lot's remaining lint, minus any of that lot already in this pressing.
        if (ELot.SelectedItem is not AvailableLintLot lot) return;
        // A lot is matched on both batch and godown, because the same batch can sit in more than
        // one godown; with 800 kg left and 300 kg already in the form, 500 is suggested.
        decimal inForm = _inputs.Where(i => i.BatchId == lot.BatchId && i.GodownId == lot.GodownId).Sum(i => i.Kg);
        ELotKg.Text = Math.Max(0m, lot.Kg - inForm).ToString("0.###", Inv);
    }

    private void AddLot_Click(object sender, RoutedEventArgs e)
    {
        ErrorText.Text = "";
        try
        {
            // Validation errors are thrown as BusinessRuleException and caught below, so they
            // appear in the error line and nothing is added.
            if (ELot.SelectedItem is not AvailableLintLot lot) throw new BusinessRuleException("Select a lint lot.");
            // An empty kg box parses as 0 and is then rejected by the check that follows.
            decimal kg = Dec(ELotKg, "Kg");
            if (kg <= 0) throw new BusinessRuleException("Enter the kg of lint pressed from this lot.");
            // One row per lot and godown: the kg is entered as a single total, not added up over
            // several rows.
            if (_inputs.Any(i => i.BatchId == lot.BatchId && i.GodownId == lot.GodownId))
                throw new BusinessRuleException("This lot is already added. Remove it and add again with the total.");
            var first = _inputs.FirstOrDefault();
            // The first lot sets the pressing's owner, and every later lot must have the same
            // owner text.
            if (first is not null && first.OwnerText != lot.OwnerText)
                throw new BusinessRuleException($"This pressing is for {first.OwnerText} lint. Press {lot.OwnerText} lint separately.");
            _inputs.Add(new InputRow(lot.BatchId, lot.BatchNo, lot.GodownId, lot.GodownName,
                lot.VarietyName, lot.ItemName, lot.OwnerText, kg));
            ELot.SelectedItem = null;
            ELotKg.Text = "";
            EBaleKg.Focus();
        }
        catch (BusinessRuleException ex) { ErrorText.Text = ex.Message; }
    }

    private void RemoveLot_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement fe && fe.Tag is InputRow row) _inputs.Remove(row);
    }

    private async void LotsGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Nothing happens while the form is read-only.
        if (LotsGrid.SelectedItem is not AvailableLintLot lot || Form.IsEnabled == false) return;
        // The picker list is reloaded first, so the lot is looked up again with up-to-date
        // remaining kg.
        await ReloadLotsAsync();
        // Setting the selection fires ELot_SelectionChanged, which fills in the lot's remaining
        // kg; AddLot_Click then adds the lot with that amount. If the lot is no longer available,
        // nothing is selected and the add reports "Select a lint lot."
        ELot.SelectedItem = (ELot.ItemsSource as IEnumerable<AvailableLintLot>)?.FirstOrDefault(l =>
            l.BatchId == lot.BatchId && l.GodownId == lot.GodownId);
        AddLot_Click(sender, e);
    }

    /// <summary>
    /// Lint in equals lint placed in bales (no pressing loss): sets the lint taken from the
    /// lots to the bales' total weight, lot by lot in the order they were added, each up to
    /// what the lot has left.
    /// </summary>
    private void LintEqualsBales_Click(object sender, RoutedEventArgs e)
    {
        // Lots with bales 900 kg and two lots with 500 and 600 kg left become 500 and 400; bales
        // of 1,200 kg take 500 and 600 and report 100 kg short.
        ErrorText.Text = "";
        if (_inputs.Count == 0 || _bales.Count == 0)
        {
            ErrorText.Text = "Add the lint lot(s) and the bales first."; return;
        }
        // The ceiling for each lot comes from the picker's list; a lot not found there is capped
        // at the kg already entered for it.
        var available = (ELot.ItemsSource as IEnumerable<AvailableLintLot>)?.ToList() ?? new();
        decimal totalBales = _bales.Sum(b => b.Kg);
        var inputs = _inputs.ToList();
        // The rows are rebuilt in their old order; a lot with nothing left to take is dropped from
        // the pressing.
        _inputs.Clear();
        foreach (var input in inputs)
        {
            decimal ceiling = available.FirstOrDefault(a => a.BatchId == input.BatchId && a.GodownId == input.GodownId)?.Kg ?? input.Kg;
            decimal take = Math.Min(totalBales, ceiling);
            totalBales -= take;
            // The record's with expression copies the row with only Kg changed, keeping batch,
            // godown and owner.
            if (take > 0) _inputs.Add(input with { Kg = take });
        }
        if (totalBales > 0)
            ErrorText.Text = $"The added lots have {totalBales:#,##0.###} kg less lint than the bales weigh. Add another lot or check the weights.";
    }

    private void EBaleKg_KeyDown(object sender, KeyEventArgs e)
    {
        // Enter in the weight box adds the bale, which allows typing weight, Enter, weight, Enter.
        if (e.Key != Key.Enter) return;
        AddBale_Click(sender, e);
        // Marking the key handled keeps Enter from reaching other handlers once the bale is added.
        e.Handled = true;
    }

    private void AddBale_Click(object sender, RoutedEventArgs e)
    {
        ErrorText.Text = "";
        // This also guards the Enter key path, which can run even when the form is disabled.
        if (Form.IsEnabled == false) return;
        try
        {
            decimal kg = Dec(EBaleKg, "Weight");
            if (kg <= 0) throw new BusinessRuleException("Enter the bale weight in kg.");
            // Accepted weights are above 0 and at most 1,000 kg.
            if (kg > 1000m) throw new BusinessRuleException($"{kg:0.###} kg is too heavy for one bale. Check the weight.");

            string? no = null;
            // Typed numbers must be non-empty and unique within this list, ignoring case;
            // uniqueness against saved bales is not checked here.
            if (Manual)
            {
                no = EBaleNo.Text.Trim();
                if (no.Length == 0) throw new BusinessRuleException("Enter the bale number.");
                if (_bales.Any(b => string.Equals(b.BaleNo, no, StringComparison.OrdinalIgnoreCase)))
                    throw new BusinessRuleException("Bale " + no + " is already in the list.");
            }

            var grade = EGrade.SelectedItem as BaleGrade;
            AddEntry(new BaleEntry
            {
                BaleNo = no,
                GradeId = grade is { Id: > 0 } ? grade.Id : null,
                GradeName = grade is { Id: > 0 } ? grade.Name : null,
                Kg = kg,
            });
            BalesGrid.ScrollIntoView(_bales[^1]);
            EBaleKg.Text = "";
            // Manual mode always sets no, so it is not null here; the next number is suggested
            // from it.
            if (Manual) EBaleNo.Text = NextNo(no!);
            EBaleKg.Focus();
        }
        catch (BusinessRuleException ex) { ErrorText.Text = ex.Message; }
    }

    /// <summary>HJB1337 → HJB1338 (keeps the width of the number).</summary>
    private static string NextNo(string no)
    {
        // Walks back over the trailing digits only; any digits earlier in the string stay part of
        // the prefix.
        int i = no.Length;
        while (i > 0 && char.IsDigit(no[i - 1])) i--;
        // Without trailing digits, the number comes back unchanged, so the suggestion matches the
        // last bale and would be rejected as a duplicate until edited.
        if (i == no.Length) return no;
        string digits = no[i..];
        // The zero-padded format keeps the width: A099 becomes A100. Once the digits run out, the
        // number grows: A999 becomes A1000.
        return no[..i] + (long.Parse(digits, Inv) + 1).ToString(new string('0', digits.Length), Inv);
    }

    private void RemoveBale_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement fe && fe.Tag is BaleEntry row) _bales.Remove(row);
    }

    /// <summary>
    /// Commas are stripped as thousand separators before parsing, so "1,234.5" reads as 1234.5. An
    /// empty box gives 0, and text that is not a number throws BusinessRuleException with the
    /// label.
    /// </summary>
    private static decimal Dec(TextBox box, string label)
    {
        string t = box.Text.Trim().Replace(",", "");
        if (t.Length == 0) return 0;
        if (!decimal.TryParse(t, System.Globalization.NumberStyles.Number, Inv, out decimal v))
            throw new BusinessRuleException(label + ": enter a number.");
        return v;
    }

    /// <summary>
    /// Unlike Dec, an empty box gives null, so optional quality values are left unset instead of
    /// set to 0.
    /// </summary>
    private static decimal? Opt(TextBox box, string label) =>
        box.Text.Trim().Length == 0 ? null : Dec(box, label);

    // ================================================================== totals

    private void Recalculate()
    {
        // Refills set _filling, and the caller runs Recalculate once they finish.
        if (_filling) return;
        decimal lintKg = _inputs.Sum(i => i.Kg);
        decimal outKg = _bales.Sum(b => b.Kg);
        // The owner is read from the first lot; AddLot_Click keeps all lots on the same owner.
        OwnerText.Text = _inputs.FirstOrDefault() is { } o ? "Owner: " + o.OwnerText + " — the bales go to the same owner." : "";
        SIn.Text = lintKg.ToString("#,##0.###") + " kg";
        SCount.Text = _bales.Count.ToString(Inv);
        SOut.Text = outKg.ToString("#,##0.###") + " kg";
        SAvg.Text = _bales.Count > 0 ? (outKg / _bales.Count).ToString("0.##") + " kg" : "—";
        // Loss is lint in minus bale weight, as a share of lint in: 1,000 kg in and 985 kg out
        // shows 15 kg (1.50 %). With no lint, such as in opening mode, it shows a dash.
        SLoss.Text = lintKg > 0 ? (lintKg - outKg).ToString("#,##0.###") + " kg (" + ((lintKg - outKg) / lintKg * 100).ToString("0.00") + " %)" : "—";
        // The loss turns red when the bales weigh more than the lint taken in, which makes the
        // loss negative.
        SLoss.Foreground = lintKg > 0 && outKg > lintKg ? WpfBrushes.Firebrick : SOut.Foreground;
    }

    // ================================================================== save

    private BalePressingInput ReadForm()
    {
        // Builds the service input for a work pressing; id and row version are 0 for a new
        // pressing.
        if (EGodown.SelectedValue is not long godown) throw new BusinessRuleException("Select the godown where the bales are kept.");

        // Quality values are read only when the panel is visible, so hidden fields cannot fail
        // parsing or send stale text.
        bool quality = QualityPanel.Visibility == Visibility.Visible;
        return new BalePressingInput(
            _editing?.Id ?? 0,
            _editing?.RowVersion ?? 0,
            EShift.SelectedValue is long s && s > 0 ? s : null,
            EMachine.SelectedValue is long m && m > 0 ? m : null,
            EOperator.Text,
            godown,
            quality ? Opt(EStaple, "Staple") : null,
            quality ? Opt(EMic, "Micronaire") : null,
            quality ? Opt(EStrength, "Strength") : null,
            quality ? Opt(ETrash, "Trash") : null,
            quality ? Opt(EMoisture, "Moisture") : null,
            ERemarks.Text,
            _inputs.Select(i => new PressingInputLine(i.BatchId, i.GodownId, i.Kg)).ToList(),
            _bales.Select(b => new BaleLineInput(b.BaleNo, b.Kg, b.GradeId)).ToList());
    }

    /// <summary>
    /// Builds the opening entry: bales with no lint lots, tied to an item, an optional variety and
    /// an owner.
    /// </summary>
    private OpeningBalesInput ReadOpening()
    {
        if (EGodown.SelectedValue is not long godown) throw new BusinessRuleException("Select the godown where the bales are kept.");
        if (OItem.SelectedValue is not long item) throw new BusinessRuleException("Select the lint item.");
        // Owner id 0 stands for the mill's own stock and is sent as null.
        long? owner = OOwner.SelectedValue is long id && id > 0 ? id : null;
        bool quality = QualityPanel.Visibility == Visibility.Visible;
        return new OpeningBalesInput(
            godown, item,
            OVariety.SelectedValue is long v && v > 0 ? v : null,
            owner,
            // Only the mill's own opening bales carry a rate.
            owner is null ? Dec(ORate, "Rate") : 0m,
            quality ? Opt(EStaple, "Staple") : null,
            quality ? Opt(EMic, "Micronaire") : null,
            ERemarks.Text,
            _bales.Select(b => new BaleLineInput(b.BaleNo, b.Kg, b.GradeId)).ToList());
    }

    private void PressGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Choosing a pressing in the list loads it into the form; clearing the selection does not
        // reset the form.
        if (PressGrid.SelectedItem is PressItem p) ShowPressing(p.P);
    }

    private void Clear_Click(object sender, RoutedEventArgs e)
    {
        // The selection is cleared first, so picking the same pressing again later still raises a
        // selection change.
        PressGrid.SelectedItem = null;
        NewPressing();
    }

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        if (SaveButton.IsEnabled == false) return;
        // A weight still being typed in a grid cell is committed first, so it is part of what is
        // saved.
        BalesGrid.CommitEdit(DataGridEditingUnit.Row, true);
        ErrorText.Text = "";
        try
        {
            // The button is off while the save runs, which blocks a second Ctrl+S from saving
            // twice.
            SaveButton.IsEnabled = false;
            // Which service call runs, and which form reader builds its input, depends only on the
            // Opening checkbox.
            var saved = Opening ? await _svc.SaveOpeningAsync(_session, ReadOpening()) : await _svc.SaveAsync(_session, ReadForm());
            Notify.Success($"{saved.PressNo}: {saved.BaleCount} bales ({saved.BaleRange}), {saved.OutputKg:#,##0.###} kg.",
                _editing is null ? "Bales saved" : "Pressing updated");
            // Labels are printed for the bales returned by the save, so the ids are the saved
            // ones; a print error is reported on its own and does not undo the save.
            if (_printAfterSave) await PrintLabelsAsync(saved.Bales.Select(b => b.Id).ToList());
            PressGrid.SelectedItem = null;
            // After a successful save the lists are reloaded and the form starts a new pressing.
            await ReloadAsync();
            NewPressing();
        }
        catch (BusinessRuleException ex)
        {
            ErrorText.Text = ex.Message;
            Notify.Error(ex.Message, "Not saved");
            ErrorText.BringIntoView();
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Bale pressing save failed");
            ErrorText.Text = "Unexpected error: " + ex.Message;
        }
        finally { SaveButton.IsEnabled = _session.Has("BALES.CREATE") && (_editing is null || _editing.Status == "POSTED"); }
    }

    private async void CancelPressing_Click(object sender, RoutedEventArgs e)
    {
        // The pressing is captured before the prompt, so the cancel acts on the one shown when the
        // button was pressed.
        var p = _editing;
        if (p is null) return;
        var prompt = new PromptWindow("Cancel bale pressing", $"Pressing {p.PressNo}: its {p.BaleCount} bales are removed and the lint goes back to loose lint stock.",
            "Cancel pressing") { Owner = Window.GetWindow(this) };
        // Closing the prompt without confirming leaves the pressing as it is.
        if (prompt.ShowDialog() != true) return;
        try
        {
            await _svc.CancelAsync(_session, p.Id, prompt.Reason);
            Notify.Success("Pressing " + p.PressNo + " cancelled.");
            PressGrid.SelectedItem = null;
            await ReloadAsync();
            NewPressing();
        }
        catch (BusinessRuleException ex) { Notify.Error(ex.Message, "Not cancelled"); }
        catch (Exception ex) { Serilog.Log.Error(ex, "Cancel failed"); Notify.Error(ex.Message, "Please check"); }
    }

    // ================================================================== labels

    /// <summary>Reprint the labels of the pressing that is open in the form.</summary>
    private async void PrintPressingLabels_Click(object sender, RoutedEventArgs e)
    {
        // Only bales stored in the pressing shown are printed, with no reload first.
        if (_editing is { } p) await PrintLabelsAsync(p.Bales.Select(b => b.Id).ToList());
    }

    /// <summary>Bales selected in the stock list — one label per whole bale, across pressings.</summary>
    private async void PrintStockLabels_Click(object sender, RoutedEventArgs e)
    {
        // Bales may come from any pressing; only the selected stock rows count.
        var ids = StockGrid.SelectedItems.OfType<StockItem>().Select(s => s.B.BaleId).ToList();
        if (ids.Count == 0)
        {
            Notify.Info("Select the bales (Ctrl / Shift + click) to print labels for.");
            return;
        }
        await PrintLabelsAsync(ids);
    }

    /// <summary>
    /// Current bale details are fetched by id just before printing; any failure is logged and
    /// shown, and is not passed on.
    /// </summary>
    private async Task PrintLabelsAsync(IReadOnlyList<long> baleIds)
    {
        try
        {
            await BaleLabelPrinter.PrintAsync(await _svc.BalesAsync(_session, baleIds), _session);
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Bale labels");
            Notify.Error(ex.Message, "Labels not printed");
        }
    }

    // ================================================================== stock

    private async void Move_Click(object sender, RoutedEventArgs e)
    {
        // Several bales can be moved at once, all to the one godown chosen in MoveGodown, after a
        // confirmation.
        var sel = StockGrid.SelectedItems.OfType<StockItem>().ToList();
        if (sel.Count == 0) { Notify.Info("Select the bales to move (Ctrl / Shift + click)."); return; }
        if (MoveGodown.SelectedItem is not LookupItem to) { Notify.Info("Select the godown to move them to."); return; }
        if (!await Notify.ConfirmAsync("Move bales", $"Move {sel.Count} bale(s), {sel.Sum(s => s.B.Kg):#,##0.###} kg, to {to.Display}?", "Move")) return;
        try
        {
            // The service returns a document number, which is shown in the success notice; the
            // stock list is reloaded afterwards.
            var no = await _svc.TransferAsync(_session, sel.Select(s => s.B.BaleId).ToList(), to.Id, null);
            Notify.Success($"{no}: {sel.Count} bale(s) moved to {to.Display}.");
            await ReloadStockAsync();
        }
        catch (BusinessRuleException ex) { Notify.Error(ex.Message, "Not moved"); }
    }

    /// <summary>
    /// A bale's weight can change after it was pressed — moisture, torn wrapping, a
    /// re-weigh at the customer's. The bale's own weight changes; the pressed weight stays.
    /// </summary>
    private async void Reweigh_Click(object sender, RoutedEventArgs e)
    {
        var sel = StockGrid.SelectedItems.OfType<StockItem>().ToList();
        // Re-weighing works on exactly one bale; zero or several selected rows only show a hint.
        if (sel.Count != 1)
        {
            Notify.Info("Select one bale to re-weigh.");
            return;
        }
        var row = sel[0].B;
        var prompt = new PromptWindow("Re-weigh bale",
            $"Bale {row.BaleNo} now weighs {row.Kg:#,##0.###} kg (pressed {row.PressedKg:#,##0.###} kg). Enter the new weight and why.",
            "Save weight", true, row.Kg)
        { Owner = Window.GetWindow(this) };
        // The prompt offers the current weight as its starting value; a cancelled prompt or no
        // weight entered changes nothing.
        if (prompt.ShowDialog() != true || prompt.Kg is not decimal kg) return;
        try
        {
            // The new weight and the reason go to the service, and the stock list is reloaded so
            // the new weight shows.
            var no = await _svc.ReweighAsync(_session, row.BaleId, kg, prompt.Reason);
            Notify.Success($"{no}: bale {row.BaleNo} {row.Kg:0.###} → {kg:0.###} kg.");
            await ReloadStockAsync();
        }
        catch (BusinessRuleException ex) { Notify.Error(ex.Message, "Not saved"); }
    }

    // ================================================================== keyboard

    private void Page_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Ctrl+S saves from anywhere on the page. Escape clears the form, except when it closes an
        // open drop-down or cancels a grid cell edit.
        if (e.Key == Key.S && Keyboard.Modifiers == ModifierKeys.Control) { Save_Click(sender, e); e.Handled = true; }
        else if (e.Key == Key.Escape && e.OriginalSource is not (ComboBox { IsDropDownOpen: true } or DataGridCell))
        { Clear_Click(sender, e); e.Handled = true; }
    }

    // ================================================================== rows

    public sealed record InputRow(long BatchId, string? BatchNo, long GodownId, string GodownName, string? VarietyName,
        string ItemName, string OwnerText, decimal Kg)
    {
        /// <summary>
        /// Falls back to the item name when the lot has no variety.
        /// </summary>
        public string VarietyText => VarietyName ?? ItemName;
    }

    /// <summary>
    /// A bale row in the form: number, grade and line number are for display, and Kg can be edited
    /// in the grid, which updates the totals through Changed.
    /// </summary>
    public sealed class BaleEntry : INotifyPropertyChanged
    {
        private int _lineNo;
        private decimal _kg;

        public string? BaleNo { get; init; }
        public long? GradeId { get; init; }
        public string? GradeName { get; init; }
        public string NoText => BaleNo ?? "(auto)";

        public int LineNo
        {
            get => _lineNo;
            set { _lineNo = value; On(); }
        }

        public decimal Kg
        {
            get => _kg;
            // Setting Kg notifies the grid and then runs Changed, which AddEntry points at
            // Recalculate.
            set { _kg = value; On(); Changed?.Invoke(); }
        }

        public Action? Changed { get; set; }

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the name of the property that called, so each setter raises
        /// its own change.
        /// </summary>
        private void On([CallerMemberName] string? p = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(p));
    }

    public sealed record PressItem(BalePressing P)
    {
        /// <summary>
        /// Opening entries are marked in the pressing list; a cancelled one shows "Cancelled" and a
        /// posted one shows no status text.
        /// </summary>
        public string NoText => P.IsOpening ? P.PressNo + " (opening)" : P.PressNo;
        public string DateText => Fmt.Date(P.PressDate);
        public string StatusText => P.Status == "POSTED" ? "" : "Cancelled";
    }

    public sealed record StockItem(BaleInfo B)
    {
        /// <summary>
        /// Wraps a stock bale for the grid; handlers reach the bale itself through B for its id and
        /// weights.
        /// </summary>
        public string BaleNo => B.BaleNo;
        public string DateText => Fmt.Date(B.PressDate);
    }
}
