/*
 * Runs the sysalor jobwork page, which has three entry tabs (receipt, delivery, bill), each paired
 * with a list grid over the same date range. Picking a grid row loads that record into its tab,
 * and Save_Click and Clear_Click act on whichever entry tab is selected. After each save or
 * cancel, the lists are reloaded and the form is reset to a new entry. The page shares some state:
 * _receipt, _delivery and _bill are null while a tab holds a new entry; _filling silences
 * selection and text handlers while code fills controls; and _previewSeq drops stale bill
 * previews. On load, InitAsync reads the ginning defaults and lookups before the New* methods run,
 * because those methods take values from both.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using IxraLin.App.Ui;
using IxraLin.Domain;
using IxraLin.Services.Ginning;
using IxraLin.Services.JobWork;
using IxraLin.Services.Masters;
using Microsoft.Extensions.DependencyInjection;
using Serilog;

namespace IxraLin.App.Views.Pages;

/// <summary>
/// Sysalor jobwork: sysalor received on a party's account, bales sent back
/// against a weighbridge slip, and the ginning+pressing bill per agreed
/// terms (with the party's own cotton seed coming out of the bill).
/// </summary>
public partial class JobWorkPage : UserControl
{
    /// <summary>
    /// Invariant culture keeps parsing and display on '.' decimals whatever the machine's regional
    /// settings are.
    /// </summary>
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    readonly JobWorkService _svc = App.Services.GetRequiredService<JobWorkService>();
    readonly GinningSettingsService _settings = App.Services.GetRequiredService<GinningSettingsService>();
    readonly MasterService _masters = App.Services.GetRequiredService<MasterService>();
    /// <summary>
    /// The session is taken once when the page is built, and every service call and permission
    /// check below uses it.
    /// </summary>
    readonly IxraLin.Services.Core.SessionInfo _session =
        App.Services.GetRequiredService<IxraLin.Services.Core.UserSession>().Require();
    /// <summary>
    /// These are read on each use, so Save and Cancel visibility follow the session's current
    /// permissions.
    /// </summary>
    bool CanCreate => _session.Has("JOBWORK.CREATE");
    bool CanCancel => _session.Has("JOBWORK.CANCEL");

    JobReceipt? _receipt;        // loaded for view/cancel
    /// <summary>
    /// _delivery and _bill follow the same rule as _receipt: null means the tab is in new-entry
    /// mode, and the finally block in Save_Click uses this to decide whether Save is re-enabled.
    /// </summary>
    JobDelivery? _delivery;
    JobBill? _bill;
    /// <summary>
    /// Stays a default instance until InitAsync replaces it, and NewBill fills the rate boxes from
    /// it.
    /// </summary>
    GinningSettings _defaults = new();

    /// <summary>
    /// Bound to DLooseGrid, and every add, remove or clear re-runs DeliverySummary through
    /// CollectionChanged.
    /// </summary>
    readonly ObservableCollection<LooseRow> _loose = [];
    /// <summary>
    /// These pick lists are rebuilt whenever a party is chosen, and only the checked entries go
    /// into the delivery or bill sent to the service.
    /// </summary>
    List<Pick<BaleInfo>> _balePicks = [];
    List<Pick<UnbilledGinning>> _ginPicks = [];
    List<Pick<UnbilledPressing>> _pressPicks = [];
    /// <summary>
    /// Holds the party's cotton seed in stock from the last UnbilledAsync call; it is shown in the
    /// seed panel and used to prefill the seed kg box.
    /// </summary>
    decimal _seedStock;
    /// <summary>
    /// Each preview takes the next number, and a result is applied only if its number is still the
    /// latest one.
    /// </summary>
    int _previewSeq;
    /// <summary>
    /// True while code sets controls, so handlers that would reload or refill data return early.
    /// </summary>
    bool _filling;

    public JobWorkPage()
    {
        InitializeComponent();
        DLooseGrid.ItemsSource = _loose;
        _loose.CollectionChanged += (_, _) => DeliverySummary();
        // Gives the first of the current month: on the 17th, AddDays(-16) lands on the 1st.
        FromDate.SelectedDate = DateTime.Today.AddDays(-(DateTime.Today.Day - 1));
        ToDate.SelectedDate = DateTime.Today;
        // Any edit to a rate, GST, other-charge or seed box re-runs the bill preview.
        foreach (var t in new[] { BGinRate, BPressRate, BGst, BOther, BSeedKg, BSeedRate })
            t.TextChanged += (_, _) => PreviewBill();

        // Quick-added parties come prefilled with the JOBWORK role, and after the save the lookups
        // are reloaded and the new party is selected.
        MasterQuickAdd.Attach(RParty, "parties", async saved =>
        {
            await LoadLookupsAsync();
            RParty.SelectedValue = saved.Id;
        }, () => new MasterRecord { ["roles"] = new[] { "JOBWORK" } });
        MasterQuickAdd.Attach(RGodown, "godowns", async saved =>
        {
            await LoadLookupsAsync();
            RGodown.SelectedValue = saved.Id;
        });

        // The lambda awaits InitAsync, which catches its own errors.
        Loaded += async (_, _) => await InitAsync();
    }

    /// <summary>
    /// Order matters here: _defaults must be set before NewBill copies the rates, and the item
    /// lookup must be loaded before NewReceipt looks for the Sysalor item. If any step throws, the
    /// steps after it are skipped and the message is shown.
    /// </summary>
    async Task InitAsync()
    {
        try
        {
            _defaults = await _settings.GetAsync(_session);
            await LoadLookupsAsync();
            await ReloadAsync();
            NewReceipt();
            NewDelivery();
            NewBill();
        }
        catch (Exception ex) { Log.Error(ex, "Job work page init"); Notify.Error(ex.Message); }
    }

    /// <summary>
    /// Replacing ItemsSource can drop the selection, so each combo's selected value is kept and put
    /// back afterwards.
    /// </summary>
    async Task LoadLookupsAsync()
    {
        var parties = await ActiveLookupsAsync("parties");
        foreach (var cb in new[] { RParty, DParty, BParty })
        {
            var keep = cb.SelectedValue;
            cb.ItemsSource = parties;
            cb.SelectedValue = keep;
        }
        // Stock filter includes "All parties" (Id 0)
        var keepStock = SParty.SelectedValue;
        SParty.ItemsSource = parties.Prepend(new LookupItem(0, "All parties"))
            .ToList();
        // With nothing chosen this falls back to Id 0, which ReloadStockAsync treats as all
        // parties.
        SParty.SelectedValue = keepStock ?? 0L;

        RItem.ItemsSource = await ActiveLookupsAsync("items");
        // The "—" entry (Id 0) means no variety, and SaveReceiptAsync turns 0 into null.
        RVariety.ItemsSource = (await ActiveLookupsAsync("varieties")).Prepend(new LookupItem(0, "—")).ToList();
        var keepG = RGodown.SelectedValue;
        RGodown.ItemsSource = await ActiveLookupsAsync("godowns");
        RGodown.SelectedValue = keepG;
    }

    async Task ReloadAsync()
    {
        // A cleared date picker counts as today.
        var from = DateOnly.FromDateTime(FromDate.SelectedDate ?? DateTime.Today);
        var to = DateOnly.FromDateTime(ToDate.SelectedDate ?? DateTime.Today);
        RGrid.ItemsSource = (await _svc.ListReceiptsAsync(_session, from, to)).Select(r => new ReceiptItem(r)).ToList();
        DGrid.ItemsSource = (await _svc.ListDeliveriesAsync(_session, from, to)).Select(d => new DeliveryItem(d)).ToList();
        BGrid.ItemsSource = (await _svc.ListBillsAsync(_session, from, to)).Select(b => new BillItem(b)).ToList();
        await ReloadStockAsync();
    }

    async Task ReloadStockAsync()
    {
        // No selection or Id 0 sends null, meaning stock for all parties.
        var party = SParty.SelectedValue is long l && l > 0 ? l : (long?)null;
        StockGrid.ItemsSource = await _svc.PartyStockAsync(_session, party);
    }

    async Task<List<WeighmentChoice>> WeighmentsAsync(bool inward)
    {
        var pending = await _svc.PendingWeighmentsAsync(_session, inward);
        // The first choice has a null slip and stands for hand entry; handlers tell it apart with
        // the pattern { W: { } w }.
        return pending.Select(w => new WeighmentChoice(w, w.Display))
            .Prepend(new WeighmentChoice(null!, "— without weighbridge (enter by hand) —"))
            .ToList();
    }

    async void Show_Click(object s, RoutedEventArgs e) => await ReloadAsync();
    async void RefreshStock_Click(object s, RoutedEventArgs e) => await ReloadStockAsync();
    /// <summary>
    /// Skips selection changes raised before the page has loaded.
    /// </summary>
    async void SParty_SelectionChanged(object s, SelectionChangedEventArgs e)
    { if (IsLoaded) await ReloadStockAsync(); }

    void EntryTabs_SelectionChanged(object s, SelectionChangedEventArgs e)
    {
        // SelectionChanged bubbles up from combos and grids inside the tabs, so only the tab
        // control's own change is used. ListTabs can still be null while InitializeComponent runs.
        if (e.OriginalSource != EntryTabs || ListTabs is null) return;
        ListTabs.SelectedIndex = EntryTabs.SelectedIndex;
    }

    #region Sysalor receipt

    /// <summary>
    /// Blank counts as 0, and commas are stripped, so "1,250.5" reads as 1250.5. Other text throws
    /// with the label, and Save_Click shows that message in the tab's error box.
    /// </summary>
    static decimal Dec(TextBox box, string label)
    { var t = box.Text.Trim().Replace(",", ""); if (t.Length == 0) return 0;
      if (!decimal.TryParse(t, NumberStyles.Number, Inv, out var v)) throw new BusinessRuleException(label + ": enter a number."); return v; }
    static decimal DecOr0(TextBox box)
        => decimal.TryParse(box.Text.Trim().Replace(",", ""), NumberStyles.Number, Inv, out var v) ? v : 0m;
    /// <summary>
    /// Same rule as Dec but for whole numbers, with no thousands separators accepted.
    /// </summary>
    static int Int(TextBox box, string label)
    { var t = box.Text.Trim(); if (t.Length == 0) return 0;
      if (!int.TryParse(t, NumberStyles.Integer, Inv, out var v)) throw new BusinessRuleException(label + ": enter a whole number."); return v; }
    /// <summary>
    /// Shows up to three decimals and drops trailing zeros: 12.500 gives "12.5" and 40 gives "40".
    /// </summary>
    static string N(decimal v) => v.ToString("0.###", Inv);

    async void NewReceipt()
    {
        // Guarded so that clearing the combos does not fire the slip handler or refill boxes.
        _filling = true;
        _receipt = null;
        RTitle.Text = "New sysalor receipt";
        RPill.Visibility = RCancel.Visibility = Visibility.Collapsed;
        RForm.IsEnabled = RSave.IsEnabled = CanCreate;
        RError.Text = "";
        RParty.SelectedValue = null;
        RVehicle.Text = RKg.Text = RBags.Text = RMoisture.Text = RRemarks.Text = "";
        // Sysalor is the usual receipt item
        RItem.SelectedValue = (RItem.ItemsSource as IEnumerable<LookupItem>)?
            .FirstOrDefault(i => i.Display.Contains("Sysalor", StringComparison.OrdinalIgnoreCase))?.Id;
        RVariety.SelectedValue = 0L;
        // A godown already chosen is kept for the next receipt; otherwise the first one is chosen.
        if (RGodown.SelectedValue is null && RGodown.ItemsSource is IEnumerable<LookupItem> gs)
            RGodown.SelectedValue = gs.FirstOrDefault()?.Id;
        _filling = false;

        // A failure to load slips is only logged, so the form stays usable for hand entry.
        try
        {
            RWeighment.ItemsSource = await WeighmentsAsync(inward: true);
            // This runs after _filling is cleared, so the handler fires and unlocks RKg.
            RWeighment.SelectedIndex = 0;   // "without weighbridge"
        }
        catch (Exception ex) { Log.Error(ex, "Job work weighments"); }
    }

    void RWeighment_SelectionChanged(object s, SelectionChangedEventArgs e)
    {
        // With no slip, or while filling, the kg box stays editable and nothing is copied.
        if (_filling || RWeighment.SelectedItem is not WeighmentChoice { W: { } w }) { RKg.IsReadOnly = false; return; }
        RParty.SelectedValue = w.PartyId;
        RVehicle.Text = w.VehicleNumber;
        // Copies the slip's party, vehicle, item, variety, bags and net kg onto the form.
        if (w.ItemId is { } item) RItem.SelectedValue = item;   // else the Sysalor default stays
        RVariety.SelectedValue = w.VarietyId ?? 0L;
        RBags.Text = w.Bags?.ToString(Inv) ?? "";
        RKg.Text = N(w.Kg);
        RKg.IsReadOnly = true;   // the slip's net kg is what it is
    }

    async Task SaveReceiptAsync()
    {
        RError.Text = "";
        // These checks throw BusinessRuleException, which Save_Click shows without logging.
        if (RParty.SelectedValue is not long party) throw new BusinessRuleException("Select the party.");
        if (RItem.SelectedValue is not long item) throw new BusinessRuleException("Select the sysalor item.");
        if (RGodown.SelectedValue is not long godown) throw new BusinessRuleException("Select the godown.");
        // A new receipt takes the slip chosen in the combo. An edit keeps its saved slip, because
        // that slip is no longer pending and the combo shows the hand-entry choice.
        long? weighment = _receipt is null
            ? (RWeighment.SelectedItem as WeighmentChoice)?.W?.WeighmentId
            : _receipt.WeighmentId;   // kept on edit

        // A new receipt is sent with Id 0 and RowVersion 0. Variety 0 goes as null, and a blank
        // moisture box goes as null rather than 0.
        var saved = await _svc.SaveReceiptAsync(_session, new JobReceiptInput(
            _receipt?.Id ?? 0, _receipt?.RowVersion ?? 0, party, weighment,
            RVehicle.Text, godown, item,
            RVariety.SelectedValue is long v and > 0 ? v : null,
            Int(RBags, "Bags"), Dec(RKg, "Kg"),
            RMoisture.Text.Trim().Length != 0 ? Dec(RMoisture, "Moisture") : null, RRemarks.Text));
        Notify.Success($"{saved.ReceiptNo}: {saved.Kg:#,##0.###} kg sysalor of {saved.PartyName}.",
            _receipt is null ? "Receipt saved" : "Receipt updated");
        // Deselecting first leaves no list row highlighted once the form is back to a new receipt.
        RGrid.SelectedItem = null;
        await ReloadAsync();
        NewReceipt();
    }

    async void RCancel_Click(object s, RoutedEventArgs e)
    {
        // The reason comes from the prompt, and a closed or declined prompt cancels nothing.
        var r = _receipt; if (r is null) return;
        var win = new PromptWindow("Cancel job work receipt",
            $"Receipt {r.ReceiptNo}: {r.Kg:#,##0.###} kg of {r.PartyName} is removed from stock.",
            "Cancel receipt") { Owner = Window.GetWindow(this) };
        if (win.ShowDialog() != true) return;
        try
        {
            await _svc.CancelReceiptAsync(_session, r.Id, win.Reason);
            Notify.Success($"Receipt {r.ReceiptNo} cancelled.");
            RGrid.SelectedItem = null;
            await ReloadAsync();
            NewReceipt();
        }
        catch (BusinessRuleException ex) { Notify.Error(ex.Message, "Not cancelled"); }
        catch (Exception ex) { Log.Error(ex, "Cancel failed"); Notify.Error(ex.Message, "Please check"); }
    }

    void ShowReceipt(JobReceipt r)
    {
        // Filling the boxes must not run the slip handler, which would refill them from a pending
        // slip.
        _filling = true;
        _receipt = r;
        // A posted receipt opens for editing; any other status is cancelled and stays read-only.
        var posted = r.Status == "POSTED";
        RTitle.Text = $"Receipt {r.ReceiptNo}  ·  {Fmt.Date(r.ReceiptDate)}";
        RPill.Visibility = posted ? Visibility.Collapsed : Visibility.Visible;
        RCancel.Visibility = posted && CanCancel ? Visibility.Visible : Visibility.Collapsed;
        RForm.IsEnabled = RSave.IsEnabled = posted && CanCreate;
        RError.Text = posted ? "" : "Cancelled: " + r.CancelReason;
        // The saved slip is no longer pending and is kept on save, so the combo shows "without
        // weighbridge".
        RWeighment.SelectedIndex = 0;
        RParty.SelectedValue = r.PartyId;
        RVehicle.Text = r.VehicleNumber ?? "";
        RItem.SelectedValue = r.ItemId;
        RVariety.SelectedValue = r.VarietyId ?? 0L;
        RGodown.SelectedValue = r.GodownId;
        // Zero bags shows as blank, matching Int's rule that blank means 0.
        RBags.Text = r.Bags != 0 ? r.Bags.ToString(Inv) : "";
        RKg.Text = N(r.Kg);
        // A slip's net kg stays locked, as when the receipt was made from it.
        RKg.IsReadOnly = r.WeighmentId is not null;
        // Moisture is kept in basis points and shown as a percent.
        RMoisture.Text = r.MoistureBp is { } bp ? N(new BasisPoints(bp).Percent) : "";
        RRemarks.Text = r.Remarks ?? "";
        _filling = false;
    }

    #endregion
    #region Delivery

    /// <summary>
    /// A clicked receipt row switches to the receipt entry tab, and that tab change also moves
    /// ListTabs.
    /// </summary>
    void RGrid_SelectionChanged(object s, SelectionChangedEventArgs e)
    {
        if (RGrid.SelectedItem is not ReceiptItem { R: var r }) return;
        EntryTabs.SelectedIndex = 0;
        ShowReceipt(r);
    }

    /// <summary>
    /// Resets the delivery tab to an empty form and loads outward slips.
    /// </summary>
    async void NewDelivery()
    {
        _delivery = null;
        DView.Visibility = DCancel.Visibility = DPrint.Visibility = Visibility.Collapsed;
        DForm.Visibility = Visibility.Visible;
        DForm.IsEnabled = DSave.IsEnabled = CanCreate;
        DError.Text = "";
        // Only the party reset is guarded, so the party handler does not run; the bale and loose
        // lists are cleared by hand below.
        _filling = true;
        DParty.SelectedValue = null;
        _filling = false;
        DVehicle.Text = DRemarks.Text = DLooseKg.Text = DLooseBags.Text = "";
        // Clearing raises CollectionChanged, which re-runs DeliverySummary.
        _loose.Clear();
        _balePicks = [];
        DBales.ItemsSource = null;
        DLooseStock.ItemsSource = null;
        DeliverySummary();

        try
        {
            DWeighment.ItemsSource = await WeighmentsAsync(inward: false);
            DWeighment.SelectedIndex = 0;
        }
        catch (Exception ex) { Log.Error(ex, "Job work weighments"); }
    }

    /// <summary>
    /// A slip fills the party and vehicle, and the summary is redone so the slip's net kg can be
    /// compared against what is picked.
    /// </summary>
    void DWeighment_SelectionChanged(object s, SelectionChangedEventArgs e)
    {
        if (DWeighment.SelectedItem is WeighmentChoice { W: { } w })
        {
            if (w.PartyId is { } party) DParty.SelectedValue = party;   // fires the load below
            DVehicle.Text = w.VehicleNumber;
        }
        DeliverySummary();
    }

    /// <summary>
    /// Rebuilds what can go back to the chosen party: their bales as unticked picks, and their
    /// non-baled stock lines.
    /// </summary>
    async void DParty_SelectionChanged(object s, SelectionChangedEventArgs e)
    {
        if (_filling) return;
        // Loose rows belong to the previous party's stock, so they are dropped on any party
        // change.
        _loose.Clear();
        if (DParty.SelectedValue is not long party)
        {
            DBales.ItemsSource = null; DLooseStock.ItemsSource = null; _balePicks = [];
            DeliverySummary();
            return;
        }
        try
        {
            var bales = await _svc.PartyBalesAsync(_session, party);
            // Each tick re-runs DeliverySummary through the Pick callback.
            _balePicks = [.. bales.Select(b => new Pick<BaleInfo>(b,
                $"{b.BaleNo}   ·   {b.Kg:0.###} kg   ·   {b.GradeName ?? "—"}   ·   {b.GodownName}", false, DeliverySummary))];
            DBales.ItemsSource = _balePicks;
            var stock = await _svc.PartyStockAsync(_session, party);
            DLooseStock.ItemsSource = stock.Where(r => !r.Baled).ToList();   // bales are ticked, not entered
            DeliverySummary();
        }
        catch (Exception ex) { Notify.Error(ex.Message); }
    }

    void DAll_Click(object s, RoutedEventArgs e) { foreach (var p in _balePicks) p.IsChecked = true; }
    void DNone_Click(object s, RoutedEventArgs e) { foreach (var p in _balePicks) p.IsChecked = false; }

    /// <summary>
    /// Suggests what is still unallocated on the line: 500 kg with 200 already added gives 300.
    /// Since a line can be added only once, "already" is either 0 or the whole kg added.
    /// </summary>
    void DLooseStock_SelectionChanged(object s, SelectionChangedEventArgs e)
    {
        if (DLooseStock.SelectedItem is not PartyStockRow r) return;
        // Suggest what's still unallocated of this line
        var already = _loose.Where(l => l.Stock == r).Sum(l => l.Kg);
        DLooseKg.Text = N(Math.Max(0, r.Kg - already));
        DLooseBags.Text = r.Bags > 0 ? r.Bags.ToString(Inv) : "";
    }

    /// <summary>
    /// Refuses a row with no line chosen, kg of 0 or less, a line already added, or more kg than
    /// the line holds. Messages go to DError rather than a popup.
    /// </summary>
    void DAddLoose_Click(object s, RoutedEventArgs e)
    {
        DError.Text = "";
        try
        {
            if (DLooseStock.SelectedItem is not PartyStockRow r) throw new BusinessRuleException("Select what goes back (lint, seed, waste…).");
            var kg = Dec(DLooseKg, "Kg");
            if (kg <= 0) throw new BusinessRuleException("Enter the kg.");
            if (_loose.Any(l => l.Stock == r)) throw new BusinessRuleException("Already added. Remove it and add again with the total.");
            if (kg > r.Kg) throw new BusinessRuleException($"The party has only {r.Kg:#,##0.###} kg of {r.ItemName} in {r.GodownName}.");
            _loose.Add(new LooseRow(r, kg, Int(DLooseBags, "Bags")));
            DLooseStock.SelectedItem = null;
            DLooseKg.Text = DLooseBags.Text = "";
        }
        catch (BusinessRuleException ex) { DError.Text = ex.Message; }
    }

    void DRemoveLoose_Click(object s, RoutedEventArgs e)
    {
        // The remove button's Tag carries the row it belongs to.
        if (s is FrameworkElement { Tag: LooseRow l }) _loose.Remove(l);
    }

    void DeliverySummary()
    {
        // Null while InitializeComponent is still running, because early handler calls can arrive
        // before this control exists.
        if (DSummary is null) return;
        var bales = _balePicks.Where(p => p.IsChecked).ToList();
        var baleKg = bales.Sum(p => p.Value.Kg);
        var looseKg = _loose.Sum(l => l.Kg);
        var text = $"{bales.Count} bales · {baleKg:#,##0.###} kg   +   loose {looseKg:#,##0.###} kg   =   {baleKg + looseKg:#,##0.###} kg";
        if (DWeighment.SelectedItem is WeighmentChoice { W: { } w })
        {
            // Example: 3 bales of 170 kg plus 40 kg loose make 550 kg; against a 552 kg slip this
            // reads "difference +2 kg". The format always shows the sign.
            var diff = w.Kg - (baleKg + looseKg);
            text += $"\nWeighbridge net {w.Kg:#,##0.###} kg" + (diff == 0 ? " — matches." : $" — difference {diff:+#,##0.###;-#,##0.###} kg.");
        }
        DSummary.Text = text;
    }

    /// <summary>
    /// A saved delivery is view-only: the form is hidden, Save is disabled, and Cancel shows only
    /// for a posted delivery when the user holds the cancel permission.
    /// </summary>
    void ShowDelivery(JobDelivery d)
    {
        _delivery = d;
        var posted = d.Status == "POSTED";
        DForm.Visibility = Visibility.Collapsed;
        DView.Visibility = Visibility.Visible;
        DSave.IsEnabled = false;
        DPill.Visibility = posted ? Visibility.Collapsed : Visibility.Visible;
        DCancel.Visibility = posted && CanCancel ? Visibility.Visible : Visibility.Collapsed;
        DPrint.Visibility = Visibility.Visible;
        DViewTitle.Text = $"Delivery {d.DeliveryNo}  ·  {Fmt.Date(d.DeliveryDate)}";
        // Lines with a bale number are bales; the rest are loose goods.
        var bales = d.Lines.Where(l => l.BaleNo is not null).ToList();
        var loose = d.Lines.Where(l => l.BaleNo is null).Select(l => $"{l.ItemName} {l.Kg:#,##0.###} kg ({l.GodownName})");
        DViewText.Text =
            $"{d.PartyName}" + (d.VehicleNumber is null ? "" : "   ·   " + d.VehicleNumber)
            + (d.SlipNo is null ? "" : "   ·   slip " + d.SlipNo)
            + $"\n{bales.Count} bales" + (bales.Count > 0 ? ": " + string.Join(", ", bales.Select(b => b.BaleNo)) : "")
            + (d.Lines.Any(l => l.BaleNo is null) ? "\nLoose: " + string.Join(";  ", loose) : "")
            + $"\nTotal {d.Kg:#,##0.###} kg"
            + (posted ? "" : "\nCancelled: " + d.CancelReason);
    }

    async Task SaveDeliveryAsync()
    {
        DError.Text = "";
        // Only the party is checked here. The slip is optional, and the checked bale ids and loose
        // rows are sent as they stand.
        if (DParty.SelectedValue is not long party) throw new BusinessRuleException("Select the party.");
        var saved = await _svc.SaveDeliveryAsync(_session, new JobDeliveryInput(
            party,
            (DWeighment.SelectedItem as WeighmentChoice)?.W?.WeighmentId,
            DVehicle.Text, DRemarks.Text,
            [.. _balePicks.Where(p => p.IsChecked).Select(p => p.Value.BaleId)],
            [.. _loose.Select(l => new JobDeliveryLoose(l.Stock.ItemId, l.Stock.VarietyId, l.Stock.GodownId, l.Kg, l.Bags))]));
        Notify.Success($"{saved.DeliveryNo}: {saved.BaleCount} bales, {saved.Kg:#,##0.###} kg to {saved.PartyName}.", "Delivery saved");
        // Printing is offered after the save, and declining it still finishes the reset.
        if (await Notify.ConfirmAsync("Delivery challan", "Print the delivery challan " + saved.DeliveryNo + "?", "Print"))
            await JobDocPrinter.PrintDeliveryAsync(saved, _session);
        DGrid.SelectedItem = null;
        await ReloadAsync();
        NewDelivery();
    }

    async void DCancel_Click(object s, RoutedEventArgs e)
    {
        var d = _delivery; if (d is null) return;
        // The prompt states the effect on stock: the bales and loose goods return to the party.
        var win = new PromptWindow("Cancel delivery",
            $"Delivery {d.DeliveryNo}: its {d.BaleCount} bales and loose goods come back into the party's stock.",
            "Cancel delivery") { Owner = Window.GetWindow(this) };
        if (win.ShowDialog() != true) return;
        try
        {
            await _svc.CancelDeliveryAsync(_session, d.Id, win.Reason);
            Notify.Success($"Delivery {d.DeliveryNo} cancelled.");
            DGrid.SelectedItem = null;
            await ReloadAsync();
            NewDelivery();
        }
        catch (BusinessRuleException ex) { Notify.Error(ex.Message, "Not cancelled"); }
        catch (Exception ex) { Log.Error(ex, "Cancel failed"); Notify.Error(ex.Message, "Please check"); }
    }

    async void DPrint_Click(object s, RoutedEventArgs e)
    {
        // Prints the delivery now being viewed; it does nothing on a new-entry form.
        if (_delivery is { } d) await JobDocPrinter.PrintDeliveryAsync(d, _session);
    }

    void DGrid_SelectionChanged(object s, SelectionChangedEventArgs e)
    {
        if (DGrid.SelectedItem is not DeliveryItem { D: var d }) return;
        // Index 1 is the delivery entry tab.
        EntryTabs.SelectedIndex = 1;
        ShowDelivery(d);
    }

    #endregion
    #region Bill

    /// <summary>
    /// Resets the bill tab from the saved defaults.
    /// </summary>
    void NewBill()
    {
        _bill = null;
        BView.Visibility = BCancel.Visibility = BPrint.Visibility = Visibility.Collapsed;
        BForm.Visibility = Visibility.Visible;
        BForm.IsEnabled = BSave.IsEnabled = CanCreate;
        BError.Text = "";
        // Filling under _filling stops each TextChanged from starting its own preview; one preview
        // runs at the end instead.
        _filling = true;
        BParty.SelectedValue = null;
        BGinRate.Text = N(_defaults.JobGinningRatePerQtl);
        BPressRate.Text = N(_defaults.JobPressingRatePerBale);
        BGst.Text = N(_defaults.JobGstPercent);
        BOther.Text = BOtherNote.Text = BRemarks.Text = "";
        // The seed-buying box starts ticked when the default seed arrangement is "MILL".
        BBuySeed.IsChecked = _defaults.JobSeed == "MILL";
        // A default seed rate of 0 leaves the box blank.
        BSeedRate.Text = _defaults.JobSeedRatePerQtl > 0 ? N(_defaults.JobSeedRatePerQtl) : "";
        BSeedKg.Text = "";
        _ginPicks = [];
        _pressPicks = [];
        BGinning.ItemsSource = null;
        BPressings.ItemsSource = null;
        _seedStock = 0;
        _filling = false;
        SeedPanelState();
        PreviewBill();
    }

    /// <summary>
    /// Loads the party's unbilled ginning batches and pressings, all ticked by default, and each
    /// tick change re-runs the preview.
    /// </summary>
    async void BParty_SelectionChanged(object s, SelectionChangedEventArgs e)
    {
        if (_filling) return;
        if (BParty.SelectedValue is not long party) return;
        try
        {
            var u = await _svc.UnbilledAsync(_session, party);
            _ginPicks = [.. u.Ginning.Select(g => new Pick<UnbilledGinning>(g,
                $"{g.BatchNo}  ·  {Fmt.Date(g.BatchDate)}  ·  {g.SysalorKg / 100m:#,##0.00} qtl", true, PreviewBill))];
            _pressPicks = [.. u.Pressings.Select(p => new Pick<UnbilledPressing>(p,
                $"{p.PressNo}  ·  {Fmt.Date(p.PressDate)}  ·  {p.Bales} bales", true, PreviewBill))];
            BGinning.ItemsSource = _ginPicks;
            BPressings.ItemsSource = _pressPicks;
            _seedStock = u.SeedInStockKg;
            SeedPanelState();
            PreviewBill();
        }
        catch (Exception ex) { Notify.Error(ex.Message); }
    }

    void BBuySeed_Click(object s, RoutedEventArgs e) { SeedPanelState(); PreviewBill(); }

    /// <summary>
    /// The seed panel shows only when the mill buys seed. Kg is prefilled with all of the party's
    /// stock only when the box is empty and stock is above 0, so a typed value is never
    /// overwritten.
    /// </summary>
    void SeedPanelState()
    {
        var buying = BBuySeed.IsChecked == true;
        BSeedPanel.Visibility = buying ? Visibility.Visible : Visibility.Collapsed;
        BSeedStock.Text = $"Party's seed in stock: {_seedStock:#,##0.###} kg";
        if (buying && BSeedKg.Text.Trim().Length == 0 && _seedStock > 0)
            BSeedKg.Text = N(_seedStock);
    }

    /// <summary>
    /// Used by both preview and save. When seed is not bought, its kg and rate go as 0, so values
    /// left in the hidden boxes are ignored.
    /// </summary>
    JobBillInput ReadBill()
    {
        if (BParty.SelectedValue is not long party) throw new BusinessRuleException("Select the party.");
        var buying = BBuySeed.IsChecked == true;
        return new JobBillInput(party,
            [.. _ginPicks.Where(p => p.IsChecked).Select(p => p.Value.Id)],
            [.. _pressPicks.Where(p => p.IsChecked).Select(p => p.Value.Id)],
            Dec(BGinRate, "Ginning rate"), Dec(BPressRate, "Pressing rate"), Dec(BOther, "Other charges"),
            BOtherNote.Text, Dec(BGst, "GST %"),
            buying ? Dec(BSeedKg, "Seed kg") : 0m,
            buying ? Dec(BSeedRate, "Seed rate") : 0m,
            BRemarks.Text);
    }

    /// <summary>
    /// Does nothing while filling, before the summary controls exist, or while a saved bill is
    /// being viewed.
    /// </summary>
    async void PreviewBill()
    {
        if (_filling || SNet is null || _bill is not null) return;
        // If two keystrokes start previews 5 and 6 and preview 5 finishes last, 5 no longer
        // matches _previewSeq (6), so it is dropped.
        var seq = ++_previewSeq;
        try
        {
            if (BParty.SelectedValue is not long) { ShowCalc(null); return; }
            var calc = await _svc.PreviewBillAsync(_session, ReadBill());
            if (seq != _previewSeq) return;
            ShowCalc(calc);
            BError.Text = "";
        }
        catch (BusinessRuleException ex)
        {
            if (seq != _previewSeq) return;
            ShowCalc(null);
            BError.Text = ex.Message;
        }
        catch (Exception ex) { Log.Error(ex, "Job work bill preview"); }
    }

    /// <summary>
    /// With no result, every figure becomes "—". Amounts come in paise (the P suffix) and are
    /// wrapped in Money for display. A negative net is shown as a positive amount with the caption
    /// "Mill pays the party".
    /// </summary>
    void ShowCalc(JobBillCalcResult? c)
    {
        if (c is null)
        {
            SCharges.Text = SGst.Text = SSeed.Text = SNet.Text = "—";
            SDetail.Text = "";
            SNetCaption.Text = "Net";
            return;
        }
        SCharges.Text = new Money(c.TaxableP).ToString();
        // GST shows the sum of all three parts, whichever apply.
        SGst.Text = new Money(c.CgstP + c.SgstP + c.IgstP).ToString();
        SSeed.Text = c.SeedP <= 0 ? "—" : new Money(c.SeedP).ToString();
        SNetCaption.Text = c.NetP < 0 ? "Mill pays the party" : "Party pays";
        SNet.Text = new Money(Math.Abs(c.NetP)).ToString();
        SDetail.Text =
            $"Ginning {new Weight(c.SysalorG).Quintals:#,##0.00} qtl = {new Money(c.GinningP)}"
            + $"   ·   pressing {c.Bales} bales = {new Money(c.PressingP)}"
            + (c.OtherP > 0 ? $"   ·   other {new Money(c.OtherP)}" : "")
            + (c.InterState ? $"   ·   IGST {new Money(c.IgstP)}"
                            : $"   ·   CGST {new Money(c.CgstP)} + SGST {new Money(c.SgstP)}")
            + (c.RoundOffP != 0 ? $"   ·   round off {c.RoundOffP / 100m:+0.00;-0.00}" : "");
    }

    /// <summary>
    /// A saved bill is view-only, with its breakdown built from the stored calculation and the
    /// rates it was billed at.
    /// </summary>
    void ShowBill(JobBill b)
    {
        _bill = b;
        var posted = b.Status == "POSTED";
        BForm.Visibility = Visibility.Collapsed;
        BView.Visibility = Visibility.Visible;
        BSave.IsEnabled = false;
        BPill.Visibility = posted ? Visibility.Collapsed : Visibility.Visible;
        BCancel.Visibility = posted && CanCancel ? Visibility.Visible : Visibility.Collapsed;
        BPrint.Visibility = Visibility.Visible;
        BViewTitle.Text = $"Bill {b.BillNo}  ·  {Fmt.Date(b.BillDate)}  ·  {b.PartyName}";
        var c = b.Calc;
        BViewText.Text =
            $"Ginning {b.SysalorQtl:#,##0.00} qtl × ₹{b.GinningRatePerQtl:0.##} = {new Money(c.GinningP)}"
            + $"\nPressing {c.Bales} bales × ₹{b.PressingRatePerBale:0.##} = {new Money(c.PressingP)}"
            + (c.OtherP > 0 ? $"\n{b.OtherNote ?? "Other"} = {new Money(c.OtherP)}" : "")
            + $"\nTaxable {new Money(c.TaxableP)}   ·   GST {b.GstPercent:0.##} % = {new Money(c.CgstP + c.SgstP + c.IgstP)}"
            + (c.SeedP > 0 ? $"\nLess cotton seed bought {b.SeedKg:#,##0.###} kg × ₹{b.SeedRatePerQtl:0.##}/qtl = {new Money(c.SeedP)}" : "")
            + $"\n{(c.NetP < 0 ? "Mill pays the party" : "Party pays")}: {new Money(Math.Abs(c.NetP))}"
            + (b.Ginning.Count > 0 ? "\nBatches: " + string.Join(", ", b.Ginning.Select(g => g.BatchNo)) : "")
            + (b.Pressings.Count > 0 ? "\nPressings: " + string.Join(", ", b.Pressings.Select(p => p.PressNo)) : "")
            + (posted ? "" : "\nCancelled: " + b.CancelReason);
    }

    async Task SaveBillAsync()
    {
        BError.Text = "";
        // Validation errors from ReadBill or the service reach Save_Click before anything is
        // saved.
        var saved = await _svc.SaveBillAsync(_session, ReadBill());
        Notify.Success($"{saved.BillNo}: {(saved.Calc.NetP < 0 ? "mill pays" : "party pays")} {new Money(Math.Abs(saved.Calc.NetP))}.", "Bill saved");
        if (await Notify.ConfirmAsync("Job work bill", "Print bill " + saved.BillNo + "?", "Print"))
            await JobDocPrinter.PrintBillAsync(saved, _session);
        BGrid.SelectedItem = null;
        await ReloadAsync();
        NewBill();
    }

    async void BCancel_Click(object s, RoutedEventArgs e)
    {
        var b = _bill; if (b is null) return;
        // The seed clause appears only when the bill took seed from the party.
        var win = new PromptWindow("Cancel job work bill",
               "Bill " + b.BillNo + ": its voucher is cancelled, the batches can be billed again"
                   + (b.Calc.SeedP > 0 ? " and the bought seed goes back to the party." : "."),
            "Cancel bill") { Owner = Window.GetWindow(this) };
        if (win.ShowDialog() != true) return;
        try
        {
            await _svc.CancelBillAsync(_session, b.Id, win.Reason);
            Notify.Success($"Bill {b.BillNo} cancelled.");
            BGrid.SelectedItem = null;
            await ReloadAsync();
            NewBill();
        }
        catch (BusinessRuleException ex) { Notify.Error(ex.Message, "Not cancelled"); }
        catch (Exception ex) { Log.Error(ex, "Cancel failed"); Notify.Error(ex.Message, "Please check"); }
    }

    async void BPrint_Click(object s, RoutedEventArgs e)
    {
        // Prints the bill now being viewed; it does nothing on a new-entry form.
        if (_bill is { } b) await JobDocPrinter.PrintBillAsync(b, _session);
    }

    void BGrid_SelectionChanged(object s, SelectionChangedEventArgs e)
    {
        if (BGrid.SelectedItem is not BillItem { B: var b }) return;
        // Index 2 is the bill entry tab.
        EntryTabs.SelectedIndex = 2;
        ShowBill(b);
    }

    #endregion
    #region Commands

    void Clear_Click(object s, RoutedEventArgs e)
    {
        // Any index other than 0 or 1 is treated as the bill tab.
        switch (EntryTabs.SelectedIndex)
        {
            case 0: RGrid.SelectedItem = null; NewReceipt(); break;
            case 1: DGrid.SelectedItem = null; NewDelivery(); break;
            default: BGrid.SelectedItem = null; NewBill(); break;
        }
    }

    async void Save_Click(object s, RoutedEventArgs e)
    {
        // Picks the Save button and error box of the current tab.
        var (btn, error) = EntryTabs.SelectedIndex switch
        {
            0 => (RSave, RError),
            1 => (DSave, DError),
            _ => (BSave, BError)
        };
        // A disabled button ends here, and since the button is disabled during the save, a second
        // Ctrl+S cannot start another one.
        if (!btn.IsEnabled) return;
        try
        {
            btn.IsEnabled = false;
            switch (EntryTabs.SelectedIndex)
            {
                case 0: await SaveReceiptAsync(); break;
                case 1: await SaveDeliveryAsync(); break;
                default: await SaveBillAsync(); break;
            }
        }
        catch (BusinessRuleException ex) { error.Text = ex.Message; Notify.Error(ex.Message, "Not saved"); }
        catch (Exception ex) { Log.Error(ex, "Job work save failed"); error.Text = "Unexpected error: " + ex.Message; }
        finally
        {
            // A receipt stays savable when new or posted. Deliveries and bills are savable only as
            // new entries, since saved ones are view-only.
            RSave.IsEnabled = CanCreate && (_receipt is null || _receipt.Status == "POSTED");
            DSave.IsEnabled = CanCreate && _delivery is null;
            BSave.IsEnabled = CanCreate && _bill is null;
        }
    }

    void Page_PreviewKeyDown(object s, KeyEventArgs e)
    {
        // Ctrl+S saves the current tab.
        if (e.Key == Key.S && Keyboard.Modifiers == ModifierKeys.Control) { Save_Click(s, e); e.Handled = true; return; }
        // Escape clears the tab unless it is closing an open combo drop-down.
        if (e.Key == Key.Escape && (e.OriginalSource is not ComboBox cb || !cb.IsDropDownOpen))
        { Clear_Click(s, e); e.Handled = true; }
    }

    #endregion

        /// <summary>
        /// W is null for the hand-entry choice.
        /// </summary>
        public sealed record WeighmentChoice(PendingJobWeighment W, string Display);
        /// <summary>
        /// One loose line going back: the party's stock line, with the kg and bags taken from it.
        /// </summary>
        public sealed record LooseRow(PartyStockRow Stock, decimal Kg, int Bags);

        /// <summary>List row: sysalor on a party's account.</summary>
        public sealed record ReceiptItem(JobReceipt R)
        {
            public string DateText => Fmt.Date(R.ReceiptDate);
            public string StatusText => R.Status == "POSTED" ? "" : "Cancelled";
        }

        /// <summary>List row: bales/loose sent back.</summary>
        public sealed record DeliveryItem(JobDelivery D)
        {
            public string DateText => Fmt.Date(D.DeliveryDate);
            // Loose lines are the ones with no bale number, as ShowDelivery splits them.
            public decimal LooseKg => D.Lines.Where(l => l.BaleNo is null).Sum(l => l.Kg);
            public string StatusText => D.Status == "POSTED" ? "" : "Cancelled";
        }

        /// <summary>List row: ginning + pressing bill.</summary>
        public sealed record BillItem(JobBill B)
        {
            public string DateText => Fmt.Date(B.BillDate);
            /// <summary>
            /// A negative net (the mill pays) is shown as its positive amount followed by "Cr".
            /// </summary>
            public string NetText => B.Calc.NetP >= 0 ? new Money(B.Calc.NetP).ToString() : $"{new Money(-B.Calc.NetP)} Cr";
            public string StatusText => B.Status == "POSTED" ? "" : "Cancelled";
            // The bill keeps paise; the grid's columns are in rupees.
            public string GinningText => new Money(B.Calc.GinningP).ToString();
            public string PressingText => new Money(B.Calc.PressingP).ToString();
            public string SeedText => new Money(B.Calc.SeedP).ToString();
        }

        /// <summary>A checkbox row over an entity we need back on save.</summary>
        public sealed class Pick<T>(T value, string text, bool isChecked, Action changed)
            : System.ComponentModel.INotifyPropertyChanged
        {
            public T Value { get; } = value;
            public string Text { get; } = text;
            bool _isChecked = isChecked;
            public bool IsChecked
            {
                get => _isChecked;
                set { _isChecked = value; PropertyChanged?.Invoke(this, new(nameof(IsChecked))); changed(); }
            }
            public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
        }
    #region Lookups

    /// <summary>
    /// Keeps only active master records, so inactive ones never appear in any combo on this page.
    /// </summary>
    async Task<List<LookupItem>> ActiveLookupsAsync(string key)
        => [.. (await _masters.LookupAsync(key, _session)).Where(i => i.IsActive)];

    #endregion
}
