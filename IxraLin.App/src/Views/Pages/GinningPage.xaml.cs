/*
 * Runs a WPF page where a ginning batch is entered or edited and a date range of batches is
 * listed. Lookups and the batch list load once the page is shown, and then the form is reset to a
 * new batch. Added input lots and the five output boxes feed a live summary through Recalculate,
 * which the _filling flag holds off while the form is being filled in code. On save, ReadForm
 * turns the controls into a GinningInput for GinningService, after which the list reloads and the
 * form resets. Opening a row in the grid loads it through ShowBatch, and _editing then decides the
 * id, the lot picker contents and the save and cancel buttons.
 */
using IxraLin.App.Ui;
using IxraLin.Domain;
using IxraLin.Services.Core;
using IxraLin.Services.Ginning;
using IxraLin.Services.Masters;
using Microsoft.Extensions.DependencyInjection;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace IxraLin.App.Views.Pages;

/// <summary>
/// Daily ginning entry. One form: the sysalor put in and the lint, seed, waste,
/// short-fibre and droppings that came out, with the live yield shown beside
/// them. The grid below lists the batches of a period; opening a posted one
/// lets it be edited or cancelled.
/// </summary>
public partial class GinningPage : UserControl
{
    /// <summary>
    /// Parsing and formatting use the invariant culture, so '.' is always the decimal point
    /// whatever the machine's regional settings.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>The five by-product boxes, in screen order.</summary>
    private static readonly string[] Categories =
        ["LINT", "COTTON_SEED", "WASTE", "SHORT_FIBRE", "DROPPINGS"];
    /// <summary>
    /// Display names that match Categories by index, used in error messages.
    /// </summary>
    private static readonly string[] Names =
        ["Lint", "Cotton seed", "Waste", "Short fibre", "Droppings"];

    /// <summary>
    /// These four arrays line up with Categories by index: slot 0 is lint, slot 1 cotton seed, and
    /// so on. Each access builds a new array over the same controls.
    /// </summary>
    private ComboBox[] Godowns => [G0, G1, G2, G3, G4];
    private TextBox[] Kgs => [K0, K1, K2, K3, K4];
    private TextBox[] Bags => [B0, B1, B2, B3, B4];
    private TextBlock[] Pcts => [P0, P1, P2, P3, P4];

    /// <summary>
    /// Services come from the application container when the page is constructed.
    /// </summary>
    private readonly GinningService _svc = App.Services.GetRequiredService<GinningService>();
    private readonly MasterService _masters = App.Services.GetRequiredService<MasterService>();
    private readonly SessionInfo _session = App.Services.GetRequiredService<UserSession>().Require();

    /// <summary>
    /// Bound to the inputs grid. Every add, remove or clear raises CollectionChanged and so runs
    /// Recalculate.
    /// </summary>
    private readonly ObservableCollection<InputRow> _inputs = [];

    /// <summary>The sysalor items ginning lands as — one per category, from Masters → Items.</summary>
    private IReadOnlyList<GinningOutputItem> _outputItems = [];

    /// <summary>
    /// Null while a new batch is being entered. Otherwise it holds the opened batch, which supplies
    /// the id and RowVersion sent on save and the id used to keep its own lots pickable.
    /// </summary>
    private GinningBatch? _editing;
    /// <summary>
    /// True while NewBatch or ShowBatch sets many boxes at once, so the change handlers don't
    /// recalculate on each half-filled state.
    /// </summary>
    private bool _filling;

    public GinningPage()
    {
        InitializeComponent();
        InputsGrid.ItemsSource = _inputs;
        _inputs.CollectionChanged += (_, _) => Recalculate();
        foreach (var box in Kgs) box.TextChanged += (_, _) => Recalculate();

        // Goes back to the first of the month. On the 17th, 16 days are subtracted.
        FromDate.SelectedDate = DateTime.Today.AddDays(-(DateTime.Today.Day - 1));
        ToDate.SelectedDate = DateTime.Today;
        // After a quick-add, each callback reloads every lookup and then selects the new record in
        // the box that asked for it.
        foreach (var box in Godowns)
            MasterQuickAdd.Attach(box, "godowns",
                async saved => { await LoadLookupsAsync(); box.SelectedValue = saved.Id; });
        MasterQuickAdd.Attach(EMachine, "machines",
            async saved => { await LoadLookupsAsync(); EMachine.SelectedValue = saved.Id; },
            seed: () => new MasterRecord { ["machine_type"] = "GIN" });
        MasterQuickAdd.Attach(EShift, "shifts",
            async saved => { await LoadLookupsAsync(); EShift.SelectedValue = saved.Id; });

        // Loading waits for Loaded, so it runs once the control is live. InitAsync catches its own
        // errors, because nothing awaits this handler.
        Loaded += async (_, _) => await InitAsync();
    }

    private async Task InitAsync()
    {
        try
        {
            // Lookups must load first, because NewBatch reads G0's list to pick the default
            // godown.
            await LoadLookupsAsync();
            await ReloadAsync();
            NewBatch();
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Ginning page init");
            Ui.Notify.Error(ex.Message, "Please check");
        }
    }

    private async Task LoadLookupsAsync()
    {
        var godowns = await Active("godowns");
        // The current choice is read before the list is swapped and put back afterwards, so a
        // refresh from a quick-add doesn't clear the other godown boxes.
        foreach (var box in Godowns) { var keep = box.SelectedValue; box.ItemsSource = godowns; box.SelectedValue = keep; }

        var keepMachine = EMachine.SelectedValue;
        var machines = await Active("machines");
        // The added entry with id 0 stands for "none". ReadForm turns 0 into null, and falling
        // back to 0L shows the blank choice when nothing was selected.
        EMachine.ItemsSource = machines.Prepend(new LookupItem(0, "—", true)).ToList();
        EMachine.SelectedValue = keepMachine ?? 0L;

        var keepShift = EShift.SelectedValue;
        var shifts = await Active("shifts");
        EShift.ItemsSource = shifts.Prepend(new LookupItem(0, "—", true)).ToList();
        EShift.SelectedValue = keepShift ?? 0L;

        // Categories are matched against this list when ReadForm builds the output lines.
        _outputItems = await _svc.OutputItemsAsync(_session);
    }

    /// <summary>A master's lookup list, active rows only.</summary>
    private async Task<List<LookupItem>> Active(string key) =>
        (await _masters.LookupAsync(key, _session)).Where(i => i.IsActive).ToList();

    private async Task ReloadAsync()
    {
        var from = DateOnly.FromDateTime(FromDate.SelectedDate ?? DateTime.Today);
        var to = DateOnly.FromDateTime(ToDate.SelectedDate ?? DateTime.Today);
        // A missing date falls back to today on either end.
        var batches = (await _svc.ListAsync(_session, from, to)).Select(b => new BatchItem(b)).ToList();
        BatchGrid.ItemsSource = batches;

        // The period's yield, weighted by sysalor — a batch of a hundred quintals
        // moves the average more than one of ten.
        var live = batches.Where(b => b.B.Status == "POSTED").ToList();
        // Cancelled batches are left out of every total.
        var inputKg = live.Sum(b => b.B.InputKg);
        var lint = live.Sum(b => b.LintKg);
        var seed = live.Sum(b => b.B.OutputOf("COTTON_SEED"));
        // Kg ÷ 100 gives quintals. The percents appear only when there is sysalor, so nothing is
        // divided by zero. Weighting example: 10,000 kg at 35 % lint and 1,000 kg at 30 % give
        // 3,800 ÷ 11,000 = 34.55 %, not the plain mean of 32.5 %.
        BatchTotal.Text = $"{live.Count} batch(es)   ·   sysalor {inputKg / 100m:#,##0.00} qtl"
                          + $"   ·   lint {lint / 100m:#,##0.00} qtl"
                          + (inputKg > 0
                              ? $"   ·   lint {lint / inputKg * 100:0.00} %   ·   seed {seed / inputKg * 100:0.00} %"
                              : "");

        // The lot lists are refreshed too, since the stock changes along with the batches.
        await ReloadLotsAsync();
    }

    /// <summary>
    /// The sysalor still to gin. An opened batch's own lots stay pickable so it
    /// can be re-worked.
    /// </summary>
    private async Task ReloadLotsAsync()
    {
        // The picker passes the opened batch's id, or 0 for a new batch, while the stock table
        // below uses the call without one.
        ELot.ItemsSource = await _svc.AvailableLotsAsync(_session, _editing?.Id ?? 0);
        LotsGrid.ItemsSource = await _svc.AvailableLotsAsync(_session);
    }

    //  ------------------------------------------------------------- display

    private async void Show_Click(object sender, RoutedEventArgs e) => await ReloadAsync();

    private void NewBatch()
    {
        // From here until _filling is cleared, Recalculate returns at once. It then runs a single
        // time at the end.
        _filling = true;
        _editing = null;
        FormTitle.Text = "New ginning batch";
        StatusPill.Visibility = CancelButton.Visibility = Visibility.Collapsed;
        // The form opens only for sessions holding GINNING.CREATE. Without it, the page is
        // read-only.
        Form.IsEnabled = SaveButton.IsEnabled = _session.Has("GINNING.CREATE");
        SaveButton.Content = "Save batch (Ctrl+S)";
        ErrorText.Text = "";

        EMachine.SelectedValue = 0L;
        EShift.SelectedValue = 0L;
        EOperator.Text = EMoisture.Text = "";
        _inputs.Clear();
        ELot.SelectedItem = null;
        ELotKg.Text = ELotBags.Text = "";

        // Lint and seed land where the cotton is.
        var godowns = G0.ItemsSource as IEnumerable<LookupItem>;
        // If no godown exists this is null, and every output godown box is left blank.
        var godown = godowns?.FirstOrDefault()?.Id;
        for (var i = 0; i < Categories.Length; i++)
        {
            Godowns[i].SelectedValue = godown;
            Kgs[i].Text = Bags[i].Text = "";
        }
        ERemarks.Text = "";
        _filling = false;
        Recalculate();
        FormScroll.ScrollToTop();
        // Not awaited, because this method is synchronous. It rebuilds the picker now that
        // _editing is null.
        _ = ReloadLotsAsync();
    }

    private void ShowBatch(GinningBatch b)
    {
        _filling = true;
        _editing = b;
        // A cancelled batch can be viewed but not edited. Its form stays disabled, the status pill
        // shows and the cancel reason appears in the error line.
        var posted = b.Status == "POSTED";
        FormTitle.Text = "Batch " + b.BatchNo + "  ·  " + Ui.Fmt.Date(b.BatchDate);
        StatusPill.Visibility = posted ? Visibility.Collapsed : Visibility.Visible;
        Form.IsEnabled = SaveButton.IsEnabled = posted && _session.Has("GINNING.CREATE");
        SaveButton.Content = "Save changes (Ctrl+S)";
        CancelButton.Visibility = posted && _session.Has("GINNING.CANCEL") ? Visibility.Visible : Visibility.Collapsed;
        ErrorText.Text = posted ? "" : "Cancelled: " + b.CancelReason;

        EMachine.SelectedValue = b.MachineId ?? 0L;
        EShift.SelectedValue = b.ShiftId ?? 0L;
        EOperator.Text = b.OperatorName ?? "";
        EMoisture.Text = b.MoistureBp is { } bp ? new BasisPoints(bp).Percent.ToString("0.##", Inv) : "";

        _inputs.Clear();
        // Each stored input line is rebuilt as a lot so it fits the InputRow shape used by the
        // grid and by the duplicate and owner checks. Fields the line doesn't hold are passed as 0
        // or null, the owner comes from the batch, and the line's own kg serves as the lot's kg.
        foreach (var i in b.Inputs)
            _inputs.Add(new InputRow(new AvailableSysalorLot(
                i.BatchId, i.BatchNo, i.GodownId, i.GodownName, 0, i.ItemName,
                null, i.VarietyName, b.OwnerKind, null, null, b.OwnerName, null, 0, i.Kg), i.Kg, i.Bags));

        // All boxes are blanked first, so a category the batch didn't produce shows empty. Godown
        // choices keep what was there before.
        for (var i = 0; i < Categories.Length; i++) { Kgs[i].Text = Bags[i].Text = ""; }
        foreach (var o in b.Outputs)
        {
            var at = Array.IndexOf(Categories, o.Category);
            // An output whose category isn't one of the five boxes is skipped and never shown.
            if (at < 0) continue;
            Godowns[at].SelectedValue = o.GodownId;
            Kgs[at].Text = o.Kg.ToString("0.###", Inv);
            // Zero bags shows as blank, which Int reads back as 0.
            Bags[at].Text = o.Bags == 0 ? "" : o.Bags.ToString(Inv);
        }
        ERemarks.Text = b.Remarks ?? "";
        _filling = false;
        Recalculate();
        FormScroll.ScrollToTop();
        _ = ReloadLotsAsync();
    }

    //  --------------------------------------------------- lots going in

    private void ELot_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Clearing the picker after an add also lands here, with no item, and returns.
        if (ELot.SelectedItem is not AvailableSysalorLot lot) return;

        // What this batch already shows for the same bin — suggest the lot's
        // balance less that.
        var already = _inputs.Where(i => i.Lot.BatchId == lot.BatchId && i.Lot.GodownId == lot.GodownId)
            .Sum(i => i.Kg);
        // Never suggests below zero. A 1,200 kg balance with 1,500 kg already listed for that lot
        // suggests 0.
        ELotKg.Text = Math.Max(0, lot.Kg - already).ToString("0.###", Inv);
        ELotBags.Text = lot.Bags > 0 ? lot.Bags.ToString(Inv) : "";

        // A lot of dry sysalor pre-fills the moisture a reading was taken at.
        if (EMoisture.Text.Trim().Length == 0 && lot.MoistureBp is { } bp)
            EMoisture.Text = new BasisPoints(bp).Percent.ToString("0.##", Inv);
    }

    private void AddLot_Click(object sender, RoutedEventArgs e)
    {
        ErrorText.Text = "";
        try
        {
            if (ELot.SelectedItem is not AvailableSysalorLot lot)
                throw new BusinessRuleException("Select a sysalor lot.");
            // Dec throws on text that isn't a number. A blank box reads as 0 and is then rejected
            // by the check below.
            var kg = Dec(ELotKg, "Kg");
            if (kg <= 0) throw new BusinessRuleException("Enter the kg ginned from this lot.");
            // A lot is identified by batch and godown together. The same sysalor batch held in two
            // godowns gives two separate lots.
            if (_inputs.Any(i => i.Lot.BatchId == lot.BatchId && i.Lot.GodownId == lot.GodownId))
                throw new BusinessRuleException("This lot is already added. Remove it and add again with the total.");

            // One batch yields one owner's outputs, so its lots share an owner.
            var other = _inputs.FirstOrDefault();
            if (other is not null && other.Lot.OwnerText != lot.OwnerText)
                throw new BusinessRuleException($"This batch is for {other.Lot.OwnerText} sysalor. Gin {lot.OwnerText} sysalor in a separate batch.");

            // A bad bag count throws here, before anything is added.
            _inputs.Add(new InputRow(lot, kg, Int(ELotBags, "Bags")));
            ELot.SelectedItem = null;
            ELotKg.Text = ELotBags.Text = "";
        }
        catch (BusinessRuleException ex) { ErrorText.Text = ex.Message; }
    }

    private void RemoveLot_Click(object sender, RoutedEventArgs e)
    {
        // Each row's remove button carries its row in Tag. Removing it triggers Recalculate
        // through CollectionChanged.
        if (sender is FrameworkElement { Tag: InputRow row }) _inputs.Remove(row);
    }

    /// <summary>Double-click a lot in the table to drop it into the picker with its kg and add it.</summary>
    private async void LotsGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Ignored while the form is disabled, that is, without create permission or when a
        // cancelled batch is open.
        if (LotsGrid.SelectedItem is not AvailableSysalorLot lot || !Form.IsEnabled) return;
        // The picker's list is reloaded and then searched by batch and godown, because the table
        // and the picker hold separate lot objects.
        await ReloadLotsAsync();
        ELot.SelectedItem = (ELot.ItemsSource as IEnumerable<AvailableSysalorLot>)?.FirstOrDefault(
            l => l.BatchId == lot.BatchId && l.GodownId == lot.GodownId);
        // Setting the selection ran ELot_SelectionChanged, which filled in the suggested kg. If no
        // match was found, the add reports "Select a sysalor lot."
        AddLot_Click(sender, e);
    }

    //  ----------------------------------------------------------- helpers

    /// <summary>A quantity box: blank is zero, anything else must be a number.</summary>
    private static decimal Dec(TextBox box, string label)
    {
        // Commas are stripped as thousands separators, so "1,250.5" reads as 1250.5.
        var t = box.Text.Trim().Replace(",", "");
        if (t.Length == 0) return 0;
        if (!decimal.TryParse(t, NumberStyles.Number, Inv, out var value))
            throw new BusinessRuleException(label + ": enter a number.");
        return value;
    }

    /// <summary>
    /// Unlike Dec, commas are not stripped here, so "1,200" is rejected as not a whole number.
    /// </summary>
    private static int Int(TextBox box, string label)
    {
        var t = box.Text.Trim();
        if (t.Length == 0) return 0;
        if (!int.TryParse(t, NumberStyles.Integer, Inv, out var value))
            throw new BusinessRuleException(label + ": enter a whole number.");
        return value;
    }

    /// <summary>Lenient box reader for the summary — partial entry is normal.</summary>
    private static decimal KgOf(TextBox box) =>
        decimal.TryParse(box.Text.Trim().Replace(",", ""), NumberStyles.Number, Inv, out var d) ? d : 0;

    /// <summary>
    /// Recompute the live summary — what goes in, what comes out, the loss and
    /// the yield per cent.
    /// </summary>
    private void Recalculate()
    {
        if (_filling) return;

        // The summary takes its input kg from the added rows only. The lot picker's kg box doesn't
        // count until the lot is added.
        var inputKg = _inputs.Sum(i => i.Kg);
        OwnerText.Text = _inputs.FirstOrDefault() is { } first
            ? "Owner: " + first.Lot.OwnerText + " — outputs go to the same owner."
            : "";

        var outputKg = 0m;
        for (var i = 0; i < Categories.Length; i++)
        {
            var kg = KgOf(Kgs[i]);
            outputKg += kg;
            // Each row's percent is of sysalor in. 340 kg of lint from 1,000 kg of sysalor shows 34.00
            // %.
            Pcts[i].Text = inputKg > 0 && kg > 0 ? $"{kg / inputKg * 100:0.00} %" : "";
        }
        // Slots 0 and 1 are lint and cotton seed, following the order of Categories.
        var lint = KgOf(K0);
        var seed = KgOf(K1);

        SIn.Text = $"{inputKg:#,##0.###} kg";
        SOut.Text = $"{outputKg:#,##0.###} kg";
        var loss = inputKg - outputKg;
        // The loss is whatever output doesn't cover. With 1,000 kg in and 340 + 600 + 30 = 970 kg
        // out, it shows 30 kg (3.00 %).
        SLoss.Text = inputKg > 0 ? $"{loss:#,##0.###} kg ({loss / inputKg * 100:0.00} %)" : "—";
        // Turns red when output exceeds input, which makes the loss negative.
        SLoss.Foreground = inputKg > 0 && outputKg > inputKg ? Brushes.Firebrick : SOut.Foreground;
        SLint.Text = inputKg > 0 && lint > 0 ? $"{lint / inputKg * 100:0.00} %" : "—";
        SSeed.Text = inputKg > 0 && seed > 0 ? $"{seed / inputKg * 100:0.00} %" : "—";
    }

    /// <summary>The form as a service request — outputs matched to the sysalor items by category.</summary>
    private GinningInput ReadForm()
    {
        var outputs = new List<GinningOutputLine>();
        for (var i = 0; i < Categories.Length; i++)
        {
            // The boxes are read in category order, and the first bad one throws, so only one
            // error is reported at a time.
            var kg = Dec(Kgs[i], Names[i]);
            // An output box left at zero or blank is skipped entirely. That is why neither an item
            // nor a godown is required for it.
            if (kg == 0) continue;       // a by-product that didn't result this batch
            var item = _outputItems.FirstOrDefault(x => x.Category == Categories[i])
                ?? throw new BusinessRuleException("No active item for " + Names[i] + " in Masters → Items. Add one or re-activate it.");
            // Only a long value counts as a chosen godown. No selection gives null and the error
            // below.
            if (Godowns[i].SelectedValue is not long g)
                throw new BusinessRuleException(Names[i] + ": select the godown.");
            outputs.Add(new GinningOutputLine(item.Id, g, kg, Int(Bags[i], Names[i] + " bags")));
        }

        // A new batch is sent with id 0 and RowVersion 0. An opened one is sent with its stored
        // values.
        return new GinningInput(
            _editing?.Id ?? 0, _editing?.RowVersion ?? 0,
            EShift.SelectedValue is long sh && sh > 0 ? sh : null,
            EMachine.SelectedValue is long m && m > 0 ? m : null,
            EOperator.Text,
            EMoisture.Text.Trim().Length == 0 ? null : Dec(EMoisture, "Moisture"),
            ERemarks.Text,
            _inputs.Select(i => new GinningInputLine(
                    i.Lot.BatchId, i.Lot.GodownId, i.Kg, i.Bags))
                .ToList(),
            outputs);
    }

    /// <summary>A sysalor lot put into the batch, with the kg and bags taken from it.</summary>
    public sealed record InputRow(AvailableSysalorLot Lot, decimal Kg, int Bags)
    {
        /// <summary>
        /// Shows the variety when there is one, and the item name otherwise.
        /// </summary>
        public string VarietyText => Lot.VarietyName ?? Lot.ItemName;
    }

    /// <summary>A batch in the register, with its yields as display text.</summary>
    public sealed record BatchItem(GinningBatch B)
    {
        public string DateText => Ui.Fmt.Date(B.BatchDate);
        /// <summary>
        /// Totals in ReloadAsync sum this value for lint.
        /// </summary>
        public decimal LintKg => B.OutputOf("LINT");
        public string LintText => B.LintPercent is { } v ? $"{v:0.00} %" : "";
        public string SeedText => B.SeedPercent is { } v ? $"{v:0.00} %" : "";
        public string LossText => B.LossPercent is { } v ? $"{v:0.00} %" : "";
        /// <summary>
        /// Any status other than POSTED is shown as cancelled.
        /// </summary>
        public string StatusText => B.Status != "POSTED" ? "Cancelled" : "";
    }

    private void BatchGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Clearing the selection passes null, which is ignored here. Clear_Click and the save path
        // reset the form themselves.
        if (BatchGrid.SelectedItem is BatchItem item) ShowBatch(item.B);
    }

    private void Clear_Click(object sender, RoutedEventArgs e)
    {
        BatchGrid.SelectedItem = null;
        NewBatch();
    }

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        // Ctrl+S calls this directly, so the disabled button is checked here too.
        if (!SaveButton.IsEnabled) return;
        ErrorText.Text = "";
        try
        {
            // Disabling the button during the await also blocks a second Ctrl+S through the check
            // above.
            SaveButton.IsEnabled = false;
            var b = await _svc.SaveAsync(_session, ReadForm());
            var view = new BatchItem(b);
            Ui.Notify.Success(
                $"{b.BatchNo}: {b.InputKg:#,##0} kg sysalor ginned — lint {view.LintText}, seed {view.SeedText}.",
                _editing is null ? "Batch saved" : "Batch updated");
            BatchGrid.SelectedItem = null;
            await ReloadAsync();
            NewBatch();
        }
        catch (BusinessRuleException ex)
        {
            ErrorText.Text = ex.Message;
            Ui.Notify.Error(ex.Message, "Not saved");
            ErrorText.BringIntoView();
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Ginning save failed");
            ErrorText.Text = "Unexpected error: " + ex.Message;
        }
        finally
        {
            // Runs after NewBatch on success, so the button is back on for a new batch. After a
            // failure it follows the batch still open.
            SaveButton.IsEnabled = _session.Has("GINNING.CREATE") && (_editing is null || _editing.Status == "POSTED");
        }
    }

    private async void CancelBatch_Click(object sender, RoutedEventArgs e)
    {
        var b = _editing;
        if (b is null) return;
        var prompt = new PromptWindow("Cancel ginning batch",
            $"Batch {b.BatchNo}: the sysalor goes back into stock and its lint, seed and waste are removed.",
            "Cancel batch") { Owner = Window.GetWindow(this) };
        // Nothing happens unless the dialog returns true. Its reason text is then sent with the
        // cancellation.
        if (prompt.ShowDialog() != true) return;
        try
        {
            await _svc.CancelAsync(_session, b.Id, prompt.Reason);
            Ui.Notify.Success("Batch " + b.BatchNo + " cancelled.", "Saved");
            BatchGrid.SelectedItem = null;
            // After a cancel the list reloads and a fresh form opens, as after a save.
            await ReloadAsync();
            NewBatch();
        }
        catch (BusinessRuleException ex) { Ui.Notify.Error(ex.Message, "Not cancelled"); }
        catch (Exception ex) { Serilog.Log.Error(ex, "Cancel failed"); Ui.Notify.Error(ex.Message, "Please check"); }
    }

    private void Page_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.S && Keyboard.Modifiers == ModifierKeys.Control)
        {
            Save_Click(sender, e);
            e.Handled = true;
        }
        else if (e.Key == Key.Escape && e.OriginalSource is not ComboBox { IsDropDownOpen: true })
        {
            Clear_Click(sender, e);
            e.Handled = true;
        }
    }
}
