/*
 * Runs the agency ginning-and-pressing screen: three entry forms (sysalor arrival, G&P dispatch,
 * G&P bill) sit on EntryTabs, with matching list grids plus stock and outturn grids, all filled
 * through AgencyService for the chosen date range by ReloadAsync. Picking a row in a list grid
 * switches EntryTabs to that form and fills it, while Clear, Save, Escape and Ctrl+S act on
 * whichever entry tab is selected. The fields _arrival, _dispatch and _bill hold the record on
 * show; null means a new entry, and this decides whether an arrival save updates, whether dispatch
 * and bill saves are allowed, and whether the bill preview runs. While code fills boxes, _filling
 * is raised so that selection and text handlers skip their side effects. After a successful save
 * or cancel the page reloads every list and resets that form to a blank entry.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using IxraLin.App.Controls;
using IxraLin.App.Ui;
using IxraLin.Domain;
using IxraLin.Services;
using IxraLin.Services.Agency;
using IxraLin.Services.Core;
using IxraLin.Services.Ginning;
using IxraLin.Services.JobWork;
using IxraLin.Services.Masters;
using Microsoft.Extensions.DependencyInjection;
using Serilog;

namespace IxraLin.App.Views.Pages;

/// <summary>
/// Agency (Govt G&amp;P): sysalor comes in from a CCI procurement centre and is ginned &amp; pressed
/// by the mill on the agency's behalf.
///   - Entries tab: sysalor arrivals, the G&amp;P dispatch (bales and loose goods from the agency's own stock moved out),
///     the G&amp;P bill for the batches run.
///   - Stock view: what the agency has left, for one agency or for all.
///   - Outturn tab: lint per 100 kg of sysalor per batch, with shortfall against the guaranteed %.
/// </summary>
public partial class AgencyPage : UserControl
{
    /// <summary>
    /// Services are resolved from the app container once, when the page is built, and the same
    /// session is passed to every service call and used for the permission checks below.
    /// </summary>
    private readonly AgencyService _svc = App.Services.GetRequiredService<AgencyService>();
    private readonly GinningSettingsService _settings = App.Services.GetRequiredService<GinningSettingsService>();
    private readonly MasterService _masters = App.Services.GetRequiredService<MasterService>();
    private readonly SessionInfo _session =
        App.Services.GetRequiredService<UserSession>().Require();
    /// <summary>
    /// Loose (non-bale) lines of the dispatch being entered; bound to DLooseGrid in the
    /// constructor, and any add, remove or clear reruns the dispatch summary.
    /// </summary>
    private readonly ObservableCollection<LooseRow> _loose = new();

    private AgencyArrival? _arrival;
    private AgencyDispatch? _dispatch;
    private AgencyBill? _bill;
    /// <summary>
    /// Starts as a default settings object and is replaced by the saved ginning settings in
    /// InitAsync; new forms take their rates from it, and the outturn texts use its guaranteed
    /// percent.
    /// </summary>
    private GinningSettings _defaults = new();
    /// <summary>
    /// Tickable rows: bales for the dispatch, and ginning and pressing batches for the bill. They
    /// are rebuilt whenever the agency or the form changes, and only the ticked ones are sent by
    /// SaveDispatchAsync and ReadBill.
    /// </summary>
    private List<JobWorkPage.Pick<BaleInfo>> _balePicks = new();
    private List<JobWorkPage.Pick<UnbilledAgencyGinning>> _ginPicks = new();
    private List<JobWorkPage.Pick<UnbilledPressing>> _pressPicks = new();
    /// <summary>
    /// The agency's seed in stock, as returned by the unbilled load; SeedPanelState shows it and
    /// uses it to prefill the seed kg.
    /// </summary>
    private decimal _seedStock;
    /// <summary>
    /// Counter for bill preview calls; PreviewBill compares it after each await to drop stale
    /// replies.
    /// </summary>
    private int _previewSeq;
    /// <summary>
    /// Raised while code writes into the form boxes so that RWeighment, DAgency, BAgency and
    /// PreviewBill handlers return early instead of reacting to programmatic changes.
    /// </summary>
    private bool _filling;

    /// <summary>
    /// Permission codes checked against the session; they gate the save buttons and the cancel
    /// buttons on every form.
    /// </summary>
    private bool CanCreate => _session.Has("AGENCY.CREATE");
    private bool CanCancel => _session.Has("AGENCY.CANCEL");

    public AgencyPage()
    {
        // Must run first: every named control used below exists only after the XAML is loaded.
        InitializeComponent();
        DLooseGrid.ItemsSource = _loose;
        // CollectionChanged fires for Add, Remove and Clear alike, so the summary stays in step
        // with any change to the loose lines.
        _loose.CollectionChanged += (_, _) => DispatchSummary();

        // First day of the current month: on the 17th, Day - 1 is 16, and going back 16 days gives
        // the 1st.
        FromDate.SelectedDate = DateTime.Today.AddDays(-(DateTime.Today.Day - 1));
        ToDate.SelectedDate = DateTime.Today;

        // Every amount box recalculates the bill preview live (the authority is the server).
        foreach (var box in new[] { BGinRate, BPressRate, BGst, BOther, BDeduction, BSeedKg, BSeedRate })
            box.TextChanged += (_, _) => PreviewBill();

        // After a quick-added agency is saved, the lookups are reloaded and the new one is
        // selected; LoadLookupsAsync alone would keep the old selection.
        MasterQuickAdd.Attach(RAgency, "agencies", async saved =>
        {
            await LoadLookupsAsync();
            RAgency.SelectedValue = saved.Id;
        });
        MasterQuickAdd.Attach(RGodown, "godowns", async saved =>
        {
            await LoadLookupsAsync();
            RGodown.SelectedValue = saved.Id;
        });
        // Loaded can fire again each time the page is put back into a window, and each time the
        // full init runs again.
        Loaded += async (_, _) => await InitAsync();
    }

    /// <summary>
    /// The order matters: settings load first because the new forms take their rates from
    /// _defaults, and lookups load before NewArrival, which picks the sysalor item from RItem's
    /// list.
    /// </summary>
    private async Task InitAsync()
    {
        try
        {
            _defaults = await _settings.GetAsync(_session);
            await LoadLookupsAsync();
            await ReloadAsync();
            NewArrival();
            NewDispatch();
            NewBill();
        }
        catch (Exception ex)
        {
            // Any failure during init is logged and shown; the steps after the failing one are
            // skipped.
            Log.Error(ex, "Agency page init");
            Notify.Error(ex.Message, "Please check");
        }
    }

    private async Task LoadLookupsAsync()
    {
        // Only active lookup items come back from Load.
        var agencies = await Load("agencies");
        foreach (var box in new[] { RAgency, DAgency, BAgency })
        {
            var keep = box.SelectedValue;
            box.ItemsSource = agencies;
            // A box's current choice is kept across reloads; with nothing chosen and exactly one
            // active agency, that agency is preselected.
            box.SelectedValue = keep ?? (agencies.Count == 1 ? agencies[0].Id : null);
        }
        var keepFilter = SAgency.SelectedValue;
        // The stock filter gets an extra "All agencies" entry with id 0 placed first;
        // ReloadStockAsync treats 0 as no agency filter. The 0L default is a long so that it
        // matches the long ids.
        SAgency.ItemsSource = agencies.Prepend(new LookupItem(0, "All agencies", true)).ToList();
        SAgency.SelectedValue = keepFilter ?? 0L;

        RItem.ItemsSource = await Load("items");
        // Variety id 0 ("—") means no variety; SaveArrivalAsync sends null for it.
        RVariety.ItemsSource = (await Load("varieties")).Prepend(new LookupItem(0, "—", true)).ToList();
        // Godowns can be added elsewhere too, so the dropdown is refreshed in place.
        var keepG = RGodown.SelectedValue;
        RGodown.ItemsSource = await Load("godowns");
        RGodown.SelectedValue = keepG;
    }

    private async Task ReloadAsync()
    {
        // An empty date picker counts as today, for both ends of the range.
        var from = DateOnly.FromDateTime(FromDate.SelectedDate ?? DateTime.Today);
        var to = DateOnly.FromDateTime(ToDate.SelectedDate ?? DateTime.Today);
        RGrid.ItemsSource = (await _svc.ListArrivalsAsync(_session, from, to))
            .Select(r => new ArrivalItem(r)).ToList();
        DGrid.ItemsSource = (await _svc.ListDispatchesAsync(_session, from, to))
            .Select(d => new DispatchItem(d)).ToList();
        BGrid.ItemsSource = (await _svc.ListBillsAsync(_session, from, to))
            .Select(b => new BillItem(b)).ToList();

        // Outturn rows per batch for the period; the summary text below totals their sysalor, lint
        // and short kg.
        var outturn = await _svc.OutturnAsync(_session, from, to);
        OutturnGrid.ItemsSource = outturn;
        var sysalor = outturn.Sum(o => o.SysalorKg);
        var lint = outturn.Sum(o => o.LintKg);
        // The period outturn is total lint × 100 / total sysalor, weighted by batch size rather than
        // an average of batch percentages. Example: 4,020 kg lint from 12,000 kg sysalor = 33.50 %.
        // It is 0 when no sysalor was ginned.
        OutturnText.Text = outturn.Count == 0
            ? "No agency sysalor ginned in this period."
            : $"{outturn.Count} batches · sysalor {sysalor:#,##0} kg · lint {lint:#,##0} kg · outturn {(sysalor == 0 ? 0 : lint * 100 / sysalor):0.00} %  " +
              $"(guaranteed {_defaults.AgencyOutturnPercent:0.##} %)  ·  short {outturn.Sum(o => o.ShortKg):#,##0.#} kg";

        // Stock is reloaded last, using the current SAgency filter rather than the date range.
        await ReloadStockAsync();
    }

    private async Task ReloadStockAsync()
    {
        // A positive agency id limits the stock to that agency; 0 ("All agencies") or no selection
        // passes null.
        var scope = SAgency.SelectedValue is long agencyId && agencyId > 0 ? agencyId : (long?)null;
        StockGrid.ItemsSource = await _svc.StockAsync(_session, scope);
    }

    /// <summary>
    /// Builds the slip choices for the arrival (inward) or dispatch (outward) combo; the
    /// manual-entry choice with a null slip is always at index 0, so selecting index 0 means no
    /// weighbridge.
    /// </summary>
    private async Task<List<WeighmentChoice>> WeighmentsAsync(bool inward)
    {
        var pending = await _svc.PendingWeighmentsAsync(_session, inward);
        return pending.Select(w => new WeighmentChoice(w, w.Display))
                      .Prepend(new WeighmentChoice(null, "— without weighbridge (enter by hand) —"))
                      .ToList();
    }

    private async void Show_Click(object sender, RoutedEventArgs e) => await ReloadAsync();
    private async void RefreshStock_Click(object sender, RoutedEventArgs e) => await ReloadStockAsync();
    /// <summary>
    /// Skips selection changes raised before the page has loaded.
    /// </summary>
    private async void SAgency_SelectionChanged(object sender, SelectionChangedEventArgs e)
    { if (IsLoaded) await ReloadStockAsync(); }

    private void EntryTabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Switching screens shows that screen's own list — without a blank form or any action.
        if (e.OriginalSource != EntryTabs || ListTabs == null) return;
        // Relies on ListTabs being in the same order as EntryTabs: arrivals, dispatches, bills.
        ListTabs.SelectedIndex = EntryTabs.SelectedIndex;
    }

    // ── parsing ───────────────────────────────────────────────
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// Reads a decimal from a box: blank counts as 0, commas are removed so "1,250.5" reads as
    /// 1250.5, and the invariant culture is used. Bad text throws a BusinessRuleException naming
    /// the field, which Save_Click shows on the form.
    /// </summary>
    private static decimal Dec(TextBox box, string label)
    {
        var t = box.Text.Trim().Replace(",", "");
        if (t.Length == 0) return 0;
        if (!decimal.TryParse(t, NumberStyles.Number, Inv, out var v))
            throw new BusinessRuleException($"{label}: enter a number.");
        return v;
    }

    /// <summary>
    /// Lenient version for live displays: it never throws, and text that does not parse counts as
    /// 0.
    /// </summary>
    private static decimal DecOr0(TextBox box)
        => decimal.TryParse(box.Text.Trim().Replace(",", ""), NumberStyles.Number, Inv, out var v) ? v : 0;

    /// <summary>
    /// Blank counts as 0. Commas are not removed here, so "1,200" is rejected as not a whole
    /// number.
    /// </summary>
    private static int Int(TextBox box, string label)
    {
        var t = box.Text.Trim();
        if (t.Length == 0) return 0;
        if (!int.TryParse(t, NumberStyles.Integer, Inv, out var v))
            throw new BusinessRuleException($"{label}: enter a whole number.");
        return v;
    }

    /// <summary>
    /// Formats with up to three decimals and drops trailing zeros: 12.500 becomes "12.5" and 40
    /// becomes "40".
    /// </summary>
    private static string N(decimal v) => v.ToString("0.###", Inv);

    // ── arrivals ──────────────────────────────────────────────
    private async void NewArrival()
    {
        _filling = true;
        _arrival = null;
        RTitle.Text = "New sysalor arrival";
        RPill.Visibility = RCancel.Visibility = Visibility.Collapsed;
        RForm.IsEnabled = RSave.IsEnabled = CanCreate;
        RError.Text = "";
        RVehicle.Text = RFarmer.Text = RVillage.Text = RRef.Text =
            RKg.Text = RBags.Text = RMoisture.Text = RRemarks.Text = "";
        // A zero default rate leaves the box blank rather than showing "0".
        RRate.Text = _defaults.AgencySysalorRatePerQtl > 0 ? N(_defaults.AgencySysalorRatePerQtl) : "";
        // Defaults to the first active item whose name contains "Sysalor", ignoring case, or to
        // nothing if none matches.
        RItem.SelectedValue = ((IEnumerable<LookupItem>?)RItem.ItemsSource)?
            .FirstOrDefault(i => i.Display.Contains("Sysalor", StringComparison.OrdinalIgnoreCase))?.Id;
        RVariety.SelectedValue = 0L;
        // A godown already chosen is kept; otherwise the first active godown is used.
        if (RGodown.SelectedValue == null
            && RGodown.ItemsSource is IEnumerable<LookupItem> godowns)
            RGodown.SelectedValue = godowns.FirstOrDefault()?.Id;
        _filling = false;
        // Redrawn once at the end so the amount line reflects the cleared kg and the default rate.
        ArrivalAmount();
        try
        {
            RWeighment.ItemsSource = await WeighmentsAsync(inward: true);
            RWeighment.SelectedIndex = 0;
        }
        catch (Exception ex) { Log.Error(ex, "Agency weighments"); }
    }

    private void RWeighment_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The manual-entry choice, or any change made while filling, unlocks kg and copies
        // nothing.
        if (_filling || RWeighment.SelectedItem is not WeighmentChoice { W: { } w })
        {
            RKg.IsReadOnly = false;
            return;
        }
        // Agency and item are only overwritten when the slip carries them; otherwise the user's
        // choice stays.
        if (w.AgencyId is { } agency) RAgency.SelectedValue = agency;
        RVehicle.Text = w.VehicleNumber;
        if (w.ItemId is { } item) RItem.SelectedValue = item;
        RVariety.SelectedValue = w.VarietyId ?? 0;
        RBags.Text = w.Bags?.ToString(Inv) ?? "";
        // The slip's reference fills the agency ref only when that box is still empty, so a typed
        // ref is never replaced.
        if (!string.IsNullOrEmpty(w.ReferenceNo) && RRef.Text.Trim().Length == 0)
            RRef.Text = w.ReferenceNo;
        // The net kg comes from the slip and is locked so it cannot drift from the weighbridge
        // figure.
        RKg.Text = N(w.Kg);
        RKg.IsReadOnly = true;
        RFarmer.Focus();
    }

    private void RAmount_Changed(object sender, TextChangedEventArgs e) => ArrivalAmount();

    private void ArrivalAmount()
    {
        // RAmount is null while the XAML is still loading, when TextChanged can already fire.
        if (RAmount == null) return;
        var kg = DecOr0(RKg);
        var rate = DecOr0(RRate);
        // Live quintals and amount at the entered rate: 2,450 kg is 24.50 qtl, and at ₹7,000/qtl
        // that is 24.5 × 7,000 = ₹171,500.00. With no rate only the quintals are shown.
        RAmount.Text = kg <= 0 ? "Enter the net kg."
            : $"{kg / 100:#,##0.00} qtl" + (rate > 0
                ? $"  ×  ₹{rate:#,##0.##}  =  {Money.FromRupees(Math.Round(kg / 100 * rate, 2))}  (paid by the agency)"
                : "");
    }

    private async Task SaveArrivalAsync()
    {
        RError.Text = "";
        // Agency, item and godown must be chosen; a missing one throws and Save_Click shows the
        // message.
        if (RAgency.SelectedValue is not long agencyId) throw new BusinessRuleException("Select the agency (CCI).");
        if (RItem.SelectedValue is not long itemId) throw new BusinessRuleException("Select the sysalor item.");
        if (RGodown.SelectedValue is not long godownId) throw new BusinessRuleException("Select the godown.");
        // A new arrival takes the slip chosen in the combo. An edited arrival keeps its saved slip
        // id, because ShowArrival sets the combo to manual entry.
        var weighmentId = _arrival == null
            ? (RWeighment.SelectedItem as WeighmentChoice)?.W?.WeighmentId : _arrival.WeighmentId;

        // Id 0 and row version 0 mark a new arrival. The boxes are parsed in argument order, so
        // the first invalid one is the one reported, and nothing is sent until all of them parse.
        var saved = await _svc.SaveArrivalAsync(_session, new AgencyArrivalInput(
            _arrival?.Id ?? 0, _arrival?.RowVersion ?? 0, agencyId, weighmentId,
            RVehicle.Text, RFarmer.Text, RVillage.Text, RRef.Text, godownId, itemId,
            RVariety.SelectedValue is long varietyId && varietyId > 0 ? varietyId : null,
            Int(RBags, "Bags"), Dec(RKg, "Kg"),
            RMoisture.Text.Trim().Length == 0 ? null : Dec(RMoisture, "Moisture"),
            Dec(RRate, "Rate"), RRemarks.Text));

        // The title checks _arrival before NewArrival clears it, so it still tells a new save from
        // an edit.
        Notify.Success($"{saved.ArrivalNo}: {saved.Kg:#,##0.###} kg sysalor of {saved.FarmerName} for {saved.AgencyName}.",
            _arrival == null ? "Arrival saved" : "Arrival updated");
        // Clearing the selection first makes the grid handler return at once, since it sees no
        // ArrivalItem.
        RGrid.SelectedItem = null;
        await ReloadAsync();
        NewArrival();
    }

    private async void RCancel_Click(object sender, RoutedEventArgs e)
    {
        // Only acts when an arrival is on show.
        if (_arrival is not { } a) return;
        var prompt = new PromptWindow("Cancel agency arrival",
            $"Arrival {a.ArrivalNo}: {a.Kg:#,##0.###} kg of {a.FarmerName} is removed from the agency's stock.",
            "Cancel arrival") { Owner = Window.GetWindow(this) };
        // Nothing happens unless the prompt is confirmed; its reason is sent with the cancel.
        if (prompt.ShowDialog() != true) return;
        try
        {
            await _svc.CancelArrivalAsync(_session, a.Id, prompt.Reason);
            Notify.Success($"Arrival {a.ArrivalNo} cancelled.", "Saved");
            RGrid.SelectedItem = null;
            await ReloadAsync();
            NewArrival();
        }
        catch (BusinessRuleException ex) { Notify.Error(ex.Message, "Not cancelled"); }
        catch (Exception ex) { Log.Error(ex, "Cancel failed"); Notify.Error(ex.Message, "Please check"); }
    }

    private void RGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (RGrid.SelectedItem is not ArrivalItem { R: var a }) return;
        // Switching to the arrivals tab also moves the list tabs, through
        // EntryTabs_SelectionChanged.
        EntryTabs.SelectedIndex = 0;
        ShowArrival(a);
    }

    private void ShowArrival(AgencyArrival a)
    {
        // Filling the boxes must not run the slip handler, which would refill them from a pending
        // slip.
        _filling = true;
        _arrival = a;
        // A posted arrival opens for editing; any other status is cancelled and stays read-only.
        var posted = a.Status == "POSTED";
        RTitle.Text = $"Arrival {a.ArrivalNo}  ·  {Fmt.Date(a.ArrivalDate)}";
        RPill.Visibility = posted ? Visibility.Collapsed : Visibility.Visible;
        RCancel.Visibility = posted && CanCancel ? Visibility.Visible : Visibility.Collapsed;
        RForm.IsEnabled = RSave.IsEnabled = posted && CanCreate;
        RError.Text = posted ? "" : "Cancelled: " + a.CancelReason;
        // The saved slip is no longer pending and is kept on save, so the combo shows "without
        // weighbridge".
        RWeighment.SelectedIndex = 0;
        RAgency.SelectedValue = a.AgencyId;
        RVehicle.Text = a.VehicleNumber ?? "";
        RFarmer.Text = a.FarmerName ?? "";
        RVillage.Text = a.Village ?? "";
        RRef.Text = a.AgencyRef ?? "";
        RItem.SelectedValue = a.ItemId;
        RVariety.SelectedValue = a.VarietyId ?? 0L;
        RGodown.SelectedValue = a.GodownId;
        RBags.Text = a.Bags != 0 ? a.Bags.ToString(Inv) : "";
        RKg.Text = N(a.Kg);
        // A slip's net kg stays locked, as when the arrival was made from it.
        RKg.IsReadOnly = a.WeighmentId is not null;
        // Moisture is stored as basis points and shown as a percent through BasisPoints; no value
        // leaves the box blank.
        RMoisture.Text = a.MoistureBp is { } bp ? N(new BasisPoints(bp).Percent) : "";
        RRate.Text = N(a.RatePerQtl);
        RRemarks.Text = a.Remarks ?? "";
        _filling = false;
        // Redrawn after _filling is cleared so that the amount line matches the filled kg and
        // rate.
        ArrivalAmount();
    }

    // ── G&P dispatch ──────────────────────────────────────────
    private async void NewDispatch()
    {
        _dispatch = null;
        DView.Visibility = DCancel.Visibility = DPrint.Visibility = Visibility.Collapsed;
        DForm.Visibility = Visibility.Visible;
        DForm.IsEnabled = DSave.IsEnabled = CanCreate;
        DError.Text = "";
        DVehicle.Text = DDoNo.Text = DBuyer.Text = DLooseKg.Text = DLooseBags.Text = DRemarks.Text = "";
        _loose.Clear();
        await LoadAgencyStockAsync();
        try
        {
            DWeighment.ItemsSource = await WeighmentsAsync(inward: false);
            DWeighment.SelectedIndex = 0;
        }
        catch (Exception ex) { Log.Error(ex, "Agency weighments"); }
    }

    /// <summary>
    /// Unlike the arrival form, nothing here is locked. A slip's agency is copied, which raises
    /// DAgency_SelectionChanged and reloads that agency's stock, and its DO number is copied only
    /// into an empty box.
    /// </summary>
    private void DWeighment_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (DWeighment.SelectedItem is WeighmentChoice { W: { } w })
        {
            if (w.AgencyId is { } agency) DAgency.SelectedValue = agency;
            DVehicle.Text = w.VehicleNumber;
            if (!string.IsNullOrEmpty(w.ReferenceNo) && DDoNo.Text.Trim().Length == 0)
                DDoNo.Text = w.ReferenceNo;
        }
        // Always rerun so that the weighbridge comparison appears or disappears with the slip.
        DispatchSummary();
    }

    private async void DAgency_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_filling) return;
        // Loose lines point at the previous agency's stock rows, so they are dropped before the
        // new stock loads.
        _loose.Clear();
        await LoadAgencyStockAsync();
    }

    private async Task LoadAgencyStockAsync()
    {
        // With no agency chosen both stock lists are emptied and the summary drops to zero bales.
        if (DAgency.SelectedValue is not long agency)
        {
            DBales.ItemsSource = null;
            DLooseStock.ItemsSource = null;
            _balePicks = new();
            DispatchSummary();
            return;
        }
        try
        {
            // Bales in stock for this agency.
            var bales = await _svc.BalesAsync(_session, agency);
            // Bales start unticked; each pick gets DispatchSummary as its callback.
            _balePicks = bales.Select(b => new JobWorkPage.Pick<BaleInfo>(b,
                $"{b.BaleNo}   ·   {b.Kg:0.###} kg   ·   {b.GradeName ?? "—"}   ·   {b.GodownName}",
                false, DispatchSummary)).ToList();
            DBales.ItemsSource = _balePicks;

            var stock = await _svc.StockAsync(_session, agency);
            // Only stock rows not marked Baled are offered as loose goods; bales are picked from
            // the list above.
            DLooseStock.ItemsSource = stock.Where(r => !r.Baled).ToList();
            DispatchSummary();
        }
        catch (Exception ex) { Notify.Error(ex.Message, "Please check"); }
    }

    private void DAll_Click(object sender, RoutedEventArgs e)
    { foreach (var b in _balePicks) b.IsChecked = true; }
    private void DNone_Click(object sender, RoutedEventArgs e)
    { foreach (var b in _balePicks) b.IsChecked = false; }

    private void DLooseStock_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Fills the kg and bags boxes from the stock row picked, to be adjusted before adding.
        if (DLooseStock.SelectedItem is not AgencyStockRow { } row) return;
        // Default to what is left of that stock row, so a part can be dispatched.
        var already = _loose.Where(l => l.Stock == row).Sum(l => l.Kg);
        DLooseKg.Text = N(Math.Max(0, row.Kg - already));
        DLooseBags.Text = row.Bags > 0 ? row.Bags.ToString(Inv) : "";
    }

    private void DAddLoose_Click(object sender, RoutedEventArgs e)
    {
        DError.Text = "";
        try
        {
            // Rules checked in order: a stock row must be picked, kg must be above 0, the row must
            // not already be listed, and kg may not exceed what the row holds.
            if (DLooseStock.SelectedItem is not AgencyStockRow row)
                throw new BusinessRuleException("Select what is dispatched (seed, lint, waste…).");
            var kg = Dec(DLooseKg, "Kg");
            if (kg <= 0) throw new BusinessRuleException("Enter the kg.");
            if (_loose.Any(l => l.Stock == row))
                throw new BusinessRuleException("Already added. Remove it and add again with the total.");
            if (kg > row.Kg)
                throw new BusinessRuleException($"The agency has only {row.Kg:#,##0.###} kg of {row.ItemName} in {row.GodownName}.");
            // Blank bags count as 0. The boxes are then cleared for the next line.
            _loose.Add(new LooseRow(row, kg, Int(DLooseBags, "Bags")));
            DLooseStock.SelectedItem = null;
            DLooseKg.Text = DLooseBags.Text = "";
        }
        catch (BusinessRuleException ex) { DError.Text = ex.Message; }
    }

    private void DRemoveLoose_Click(object sender, RoutedEventArgs e)
    {
        // The remove button's Tag holds its LooseRow; other senders are ignored.
        if (sender is FrameworkElement { Tag: LooseRow row }) _loose.Remove(row);
    }

    private void DispatchSummary()
    {
        // DSummary is null while the XAML is still loading.
        if (DSummary == null) return;
        var bales = _balePicks.Where(p => p.IsChecked).ToList();
        var kg = bales.Sum(p => p.Value.Kg);
        var loose = _loose.Sum(l => l.Kg);
        // Ticked bale kg plus loose kg, compared with the slip net when a slip is chosen. Example:
        // bales of 170, 168 and 172 kg plus 250 kg loose make 760 kg; a 770 kg slip shows
        // "difference +10 kg".
        var text = $"{bales.Count} bales · {kg:#,##0.###} kg" + $"   +   loose {loose:#,##0.###} kg" +
                   $"   =   {kg + loose:#,##0.###} kg";
        if (DWeighment.SelectedItem is WeighmentChoice { W: { } w })
            text += $"\nWeighbridge net {w.Kg:#,##0.###} kg" +
                    (w.Kg - (kg + loose) == 0 ? " — matches." : $" — difference {w.Kg - (kg + loose):+#,##0.###;-#,##0.###} kg.");
        DSummary.Text = text;
    }

    /// <summary>
    /// Saved dispatches are only viewed, never edited: the form is hidden, save is disabled, and
    /// print is always offered, while cancel appears only for a posted dispatch when the user may
    /// cancel.
    /// </summary>
    private void ShowDispatch(AgencyDispatch d)
    {
        _dispatch = d;
        var posted = d.Status == "POSTED";
        DForm.Visibility = Visibility.Collapsed;
        DView.Visibility = Visibility.Visible;
        DSave.IsEnabled = false;
        DPill.Visibility = posted ? Visibility.Collapsed : Visibility.Visible;
        DCancel.Visibility = posted && CanCancel ? Visibility.Visible : Visibility.Collapsed;
        DPrint.Visibility = Visibility.Visible;
        DViewTitle.Text = $"Dispatch {d.DispatchNo}  ·  {Fmt.Date(d.DispatchDate)}";
        // Lines with a bale number are bales; the rest are loose goods, listed with item, kg and
        // godown.
        var baleNos = d.Lines.Where(l => l.BaleNo != null).ToList();
        var looseLines = d.Lines.Where(l => l.BaleNo == null).Select(l => $"{l.ItemName} {l.Kg:#,##0.###} kg ({l.GodownName})");
        // Optional parts (DO, buyer, vehicle, slip) are added only when present, and the reason
        // follows only for a dispatch that is not posted.
        DViewText.Text = d.AgencyName + (d.DoNo == null ? "" : $"   ·   DO {d.DoNo}") +
                         (d.BuyerName == null ? "" : $"   ·   {d.BuyerName}") +
                         (d.VehicleNumber == null ? "" : $"\n{d.VehicleNumber}") +
                         (d.SlipNo == null ? "" : $"   ·   slip {d.SlipNo}") +
                         $"\n{baleNos.Count} bales" +
                         (baleNos.Count > 0 ? ": " + string.Join(", ", baleNos.Select(b => b.BaleNo)) : "") +
                         (d.Lines.Any(l => l.BaleNo == null) ? "\nLoose: " + string.Join(";  ", looseLines) : "") +
                         $"\nTotal {d.Kg:#,##0.###} kg" +
                         (posted ? "" : "\nCancelled: " + d.CancelReason);
    }

    private async Task SaveDispatchAsync()
    {
        DError.Text = "";
        if (DAgency.SelectedValue is not long agency) throw new BusinessRuleException("Select the agency.");
        // Sends the chosen slip (or null for manual entry), the ids of the ticked bales and one
        // loose line per added stock row, carrying its item, variety, godown, kg and bags.
        var saved = await _svc.SaveDispatchAsync(_session, new AgencyDispatchInput(
            agency, (DWeighment.SelectedItem as WeighmentChoice)?.W?.WeighmentId,
            DVehicle.Text, DDoNo.Text, DBuyer.Text, DRemarks.Text,
            _balePicks.Where(p => p.IsChecked).Select(p => p.Value.BaleId).ToList(),
            _loose.Select(l => new JobDeliveryLoose(l.Stock.ItemId, l.Stock.VarietyId, l.Stock.GodownId, l.Kg, l.Bags)).ToList()));
        Notify.Success($"{saved.DispatchNo}: {saved.BaleCount} bales, {saved.Kg:#,##0.###} kg for {saved.AgencyName}.",
            "Dispatch saved");
        // Printing is offered after the save; declining still reloads the lists and resets the
        // form.
        if (await Notify.ConfirmAsync("Dispatch challan", $"Print the challan {saved.DispatchNo}?", "Print"))
            await JobDocPrinter.PrintAgencyDispatchAsync(saved, _session);
        DGrid.SelectedItem = null;
        await ReloadAsync();
        NewDispatch();
    }

    private async void DCancel_Click(object sender, RoutedEventArgs e)
    {
        // Cancelling returns the dispatch's bales and loose goods to the agency's stock, as the
        // prompt tells the user.
        if (_dispatch is not { } d) return;
        var prompt = new PromptWindow("Cancel dispatch",
            $"Dispatch {d.DispatchNo}: its {d.BaleCount} bales and loose goods come back into the agency's stock.",
            "Cancel dispatch") { Owner = Window.GetWindow(this) };
        if (prompt.ShowDialog() != true) return;
        try
        {
            await _svc.CancelDispatchAsync(_session, d.Id, prompt.Reason);
            Notify.Success($"Dispatch {d.DispatchNo} cancelled.", "Saved");
            DGrid.SelectedItem = null;
            await ReloadAsync();
            NewDispatch();
        }
        catch (BusinessRuleException ex) { Notify.Error(ex.Message, "Not cancelled"); }
        catch (Exception ex) { Log.Error(ex, "Cancel failed"); Notify.Error(ex.Message, "Please check"); }
    }

    private async void DPrint_Click(object sender, RoutedEventArgs e)
    {
        // Reprints the dispatch on show; does nothing for a new entry.
        if (_dispatch is { } d) await JobDocPrinter.PrintAgencyDispatchAsync(d, _session);
    }

    private void DGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (DGrid.SelectedItem is not DispatchItem { D: var d }) return;
        // Index 1 is the dispatch tab.
        EntryTabs.SelectedIndex = 1;
        ShowDispatch(d);
    }

    // ── G&P bill ──────────────────────────────────────────────
    private void NewBill()
    {
        _bill = null;
        BView.Visibility = BCancel.Visibility = BPrint.Visibility = Visibility.Collapsed;
        BForm.Visibility = Visibility.Visible;
        BForm.IsEnabled = BSave.IsEnabled = CanCreate;
        BError.Text = "";
        _filling = true;
        BGinRate.Text = N(_defaults.AgencyGinningRatePerQtl);
        BPressRate.Text = N(_defaults.AgencyPressingRatePerBale);
        BGst.Text = N(_defaults.AgencyGstPercent);
        BOther.Text = BOtherNote.Text = BDeduction.Text = BDeductionNote.Text = BRemarks.Text = "";
        BBuySeed.IsChecked = _defaults.AgencySeed == "MILL";
        BSeedRate.Text = _defaults.AgencySeedRatePerQtl > 0 ? N(_defaults.AgencySeedRatePerQtl) : "";
        BSeedKg.Text = "";
        _ginPicks = new();
        _pressPicks = new();
        BGinning.ItemsSource = null;
        BPressings.ItemsSource = null;
        BParty.Text = BOutturn.Text = "";
        _seedStock = 0;
        _filling = false;
        SeedPanelState();
        _ = LoadUnbilledAsync();
    }

    private async void BAgency_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Skipped while NewBill is writing its defaults.
        if (_filling) return;
        await LoadUnbilledAsync();
    }

    private async Task LoadUnbilledAsync()
    {
        // With no agency, or with a saved bill on show, only the preview is rerun, which blanks
        // the figures or does nothing.
        if (BAgency.SelectedValue is not long agency || _bill != null)
        {
            PreviewBill();
            return;
        }
        try
        {
            var u = await _svc.UnbilledAsync(_session, agency);
            // Ginning batches start ticked, and each tick re-runs the preview. The batch % is 0
            // for a batch with no sysalor.
            _ginPicks = u.Ginning.Select(g => new JobWorkPage.Pick<UnbilledAgencyGinning>(g,
                $"{g.BatchNo}  ·  {Fmt.Date(g.BatchDate)}  ·  {g.SysalorKg / 100:#,##0.00} qtl  ·  {(g.SysalorKg == 0 ? 0 : g.LintKg * 100 / g.SysalorKg):0.00} %",
                true, PreviewBill)).ToList();
            // Pressings also start ticked and rerun the preview on each tick.
            _pressPicks = u.Pressings.Select(p => new JobWorkPage.Pick<UnbilledPressing>(p,
                $"{p.PressNo}  ·  {Fmt.Date(p.PressDate)}  ·  {p.Bales} bales", true, PreviewBill)).ToList();
            BGinning.ItemsSource = _ginPicks;
            BPressings.ItemsSource = _pressPicks;
            _seedStock = u.SeedInStockKg;
            // Tells the user which party the bill goes to, or that none is set for the agency.
            BParty.Text = u.BillingParty != null ? "Billed to: " + u.BillingParty
                                                 : "No billing party yet — set it in Masters → Agencies.";
            SeedPanelState();
            PreviewBill();
        }
        catch (Exception ex) { Notify.Error(ex.Message, "Please check"); }
    }

    private void BBuySeed_Click(object sender, RoutedEventArgs e)
    {
        // The seed panel follows the tick, and the preview counts the seed only when ticked.
        SeedPanelState();
        PreviewBill();
    }

    private void SeedPanelState()
    {
        // Prefills seed kg with the agency's whole seed stock only when buying is on, the box is
        // blank and stock is above 0, so a typed amount is kept.
        var on = BBuySeed.IsChecked == true;
        BSeedPanel.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
        BSeedStock.Text = $"Agency's seed in stock: {_seedStock:#,##0.###} kg";
        if (on && BSeedKg.Text.Trim().Length == 0 && _seedStock > 0)
            BSeedKg.Text = N(_seedStock);
    }

    /// <summary>Fills the recovery for lint below the guaranteed outturn % of the selected batches.</summary>
    private void BShortfall_Click(object sender, RoutedEventArgs e)
    {
        var selected = _ginPicks.Where(p => p.IsChecked).Select(p => p.Value).ToList();
        // Needs at least one ticked ginning batch.
        if (selected.Count == 0)
        {
            BError.Text = "Select the ginning batches first.";
            return;
        }
        var guaranteedPercent = _defaults.AgencyOutturnPercent;
        // The shortfall is worked out per batch and floored at zero, so a batch above the
        // guarantee never offsets one below it. Example at 33 %: 10,000 kg sysalor should give 3,300
        // kg lint. With 3,150 kg lint it is 150 kg short, and at ₹16,000/qtl the recovery is 1.5 ×
        // 16,000 = ₹24,000.00.
        var shortKg = selected.Sum(b => Math.Max(0, b.SysalorKg * guaranteedPercent / 100 - b.LintKg));
        var rate = _defaults.AgencyShortfallRatePerQtl;
        // With no shortfall any earlier recovery amount and note are cleared.
        if (shortKg <= 0)
        {
            BDeduction.Text = BDeductionNote.Text = "";
            BError.Text = $"No shortfall: lint is at or above the guaranteed {guaranteedPercent:0.##} %.";
            return;
        }
        // Without a shortfall rate the kg is reported and the recovery is left for the user to
        // type; the existing amount is not touched.
        if (rate <= 0)
        {
            BError.Text = $"Short {shortKg:#,##0.#} kg. Enter the lint rate for shortfall in Settings → Ginning, or type the recovery amount.";
            return;
        }
        BError.Text = "";
        // Rounded to 2 decimals with the invariant culture; this text change reruns the preview.
        BDeduction.Text = Math.Round(shortKg / 100 * rate, 2).ToString("0.00", Inv);
        BDeductionNote.Text = $"Outturn shortfall {shortKg:#,##0.#} kg lint @ ₹{rate:#,##0.##}/qtl (guaranteed {guaranteedPercent:0.##} %)";
    }

    private AgencyBillInput ReadBill()
    {
        if (BAgency.SelectedValue is not long agency) throw new BusinessRuleException("Select the agency.");
        // Seed kg and rate are sent as 0 whenever seed buying is unticked, whatever the boxes
        // hold.
        var buySeed = BBuySeed.IsChecked == true;
        // Shared by the preview and the save: only ticked batch and pressing ids are sent, and an
        // unparseable box throws a BusinessRuleException naming the field.
        return new AgencyBillInput(agency,
            _ginPicks.Where(p => p.IsChecked).Select(p => p.Value.Id).ToList(),
            _pressPicks.Where(p => p.IsChecked).Select(p => p.Value.Id).ToList(),
            Dec(BGinRate, "Ginning rate"), Dec(BPressRate, "Pressing rate"),
            Dec(BOther, "Other charges"), BOtherNote.Text, Dec(BGst, "GST %"),
            Dec(BDeduction, "Recovery"), BDeductionNote.Text,
            buySeed ? Dec(BSeedKg, "Seed kg") : 0, buySeed ? Dec(BSeedRate, "Seed rate") : 0,
            BRemarks.Text);
    }

    /// <summary>Stage calc on the server for the live figures (the single source of billing math).</summary>
    private async void PreviewBill()
    {
        // No preview while filling, before the summary controls exist, or while a saved bill is on
        // show.
        if (_filling || SNet == null || _bill != null) return;
        // Each preview call takes a fresh sequence number. A reply is shown only if no later
        // preview has started since, so a slow earlier call cannot overwrite the figures of a
        // newer one. The same check guards the error path below.
        var seq = ++_previewSeq;
        try
        {
            // With no agency the figures show dashes.
            if (BAgency.SelectedValue is not long) { ShowCalc(null); return; }
            // The preview swaps the deduction note for "-", and the other note for "-" when blank;
            // SaveBillAsync sends the typed notes through ReadBill unchanged.
            var input = ReadBill() with { DeductionNote = "-",
                OtherNote = BOtherNote.Text.Trim().Length > 0 ? BOtherNote.Text : "-" };
            var calc = await _svc.PreviewBillAsync(_session, input);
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
        catch (Exception ex) { Log.Error(ex, "Agency bill preview"); }
    }

    private void ShowCalc(AgencyBillCalcResult? c)
    {
        if (c == null)
        {
            // Dashes stand for no figures: no agency, or a rule error from the server.
            SCharges.Text = SGst.Text = SLess.Text = SNet.Text = "—";
            SDetail.Text = BOutturn.Text = "";
            SNetCaption.Text = "Net";
            return;
        }
        SCharges.Text = new Money(c.TaxableP).ToString();
        SGst.Text = new Money(c.CgstP + c.SgstP + c.IgstP).ToString();
        // "Less" is recovery plus seed, shown as a dash when both are zero.
        SLess.Text = c.DeductionP + c.SeedP > 0 ? new Money(c.DeductionP + c.SeedP).ToString() : "—";
        // A negative net means the mill owes the agency; the amount is shown without its sign and
        // the caption says who pays.
        SNetCaption.Text = c.NetP < 0 ? "Mill pays the agency" : "Agency pays";
        SNet.Text = new Money(Math.Abs(c.NetP)).ToString();
        SDetail.Text = $"Ginning {new Weight(c.SysalorG).Quintals:#,##0.00} qtl = {new Money(c.GinningP)}   ·   pressing {c.Bales} bales = {new Money(c.PressingP)}"
                       + (c.OtherP > 0 ? $"   ·   other {new Money(c.OtherP)}" : "")
                       + (c.InterState ? $"   ·   IGST {new Money(c.IgstP)}" : $"   ·   CGST {new Money(c.CgstP)} + SGST {new Money(c.SgstP)}")
                       + (c.DeductionP > 0 ? $"   ·   recovery {new Money(c.DeductionP)}" : "")
                       + (c.SeedP > 0 ? $"   ·   seed {new Money(c.SeedP)}" : "")
                       + (c.RoundOffP != 0 ? $"   ·   round off {(c.RoundOffP / 100m):+0.00;-0.00}" : "");
        // The outturn of the selected batches is shown only when they hold sysalor.
        BOutturn.Text = c.SysalorG <= 0 ? ""
            : $"Outturn of the selected batches: lint {new Weight(c.LintG).Kg:#,##0} kg of {new Weight(c.SysalorG).Kg:#,##0} kg sysalor = {c.OutturnPercent:0.00} %  (guaranteed {_defaults.AgencyOutturnPercent:0.##} %)";
    }

    /// <summary>
    /// Saved bills are only viewed: form hidden, save disabled, print offered, and cancel shown
    /// only for a posted bill when the user may cancel. Setting _bill also stops PreviewBill.
    /// </summary>
    private void ShowBill(AgencyBill b)
    {
        _bill = b;
        var posted = b.Status == "POSTED";
        BForm.Visibility = Visibility.Collapsed;
        BView.Visibility = Visibility.Visible;
        BSave.IsEnabled = false;
        BPill.Visibility = posted ? Visibility.Collapsed : Visibility.Visible;
        BCancel.Visibility = posted && CanCancel ? Visibility.Visible : Visibility.Collapsed;
        BPrint.Visibility = Visibility.Visible;
        BViewTitle.Text = $"Bill {b.BillNo}  ·  {Fmt.Date(b.BillDate)}  ·  {b.AgencyName}";
        var c = b.Calc;
        // Optional lines (other charges, recovery, seed, outturn, batches, pressings) appear only
        // when they have a value; the net line uses the same sign rule as ShowCalc.
        BViewText.Text = $"Billed to {b.PartyName}{(b.PartyGstin == null ? "" : " (" + b.PartyGstin + ")")}" +
            $"\nGinning {b.SysalorQtl:#,##0.00} qtl × ₹{b.GinningRatePerQtl:0.##} = {new Money(c.GinningP)}" +
            $"\nPressing {c.Bales} bales × ₹{b.PressingRatePerBale:0.##} = {new Money(c.PressingP)}" +
            (c.OtherP <= 0 ? "" : $"\n{b.OtherNote ?? "Other"} = {new Money(c.OtherP)}") +
            $"\nTaxable {new Money(c.TaxableP)}   ·   GST {b.GstPercent:0.##} % = {new Money(c.CgstP + c.SgstP + c.IgstP)}" +
            (c.DeductionP <= 0 ? "" : $"\nLess {b.DeductionNote ?? "recovery"} = {new Money(c.DeductionP)}") +
            (c.SeedP > 0 ? $"\nLess cotton seed bought {b.SeedKg:#,##0.###} kg × ₹{b.SeedRatePerQtl:0.##}/qtl = {new Money(c.SeedP)}" : "") +
            $"\n{(c.NetP < 0 ? "Mill pays the agency" : "Agency pays")}: {new Money(Math.Abs(c.NetP))}" +
            (c.SysalorG > 0 ? $"\nOutturn {c.OutturnPercent:0.00} %" : "") +
            (b.Ginning.Count > 0 ? "\nBatches: " + string.Join(", ", b.Ginning.Select(g => g.BatchNo)) : "") +
            (b.Pressings.Count > 0 ? "\nPressings: " + string.Join(", ", b.Pressings.Select(p => p.PressNo)) : "") +
            (posted ? "" : "\nCancelled: " + b.CancelReason);
    }

    private async Task SaveBillAsync()
    {
        BError.Text = "";
        // The saved figures come from the server's reply; ReadBill's parse errors stop the save
        // before any call.
        var saved = await _svc.SaveBillAsync(_session, ReadBill());
        Notify.Success($"{saved.BillNo}: {(saved.Calc.NetP < 0 ? "mill pays" : "agency pays")} {new Money(Math.Abs(saved.Calc.NetP))}.",
            "Bill saved");
        if (await Notify.ConfirmAsync("G&P bill", $"Print bill {saved.BillNo}?", "Print"))
            await JobDocPrinter.PrintAgencyBillAsync(saved, _session);
        BGrid.SelectedItem = null;
        await ReloadAsync();
        NewBill();
    }

    private async void BCancel_Click(object sender, RoutedEventArgs e)
    {
        if (_bill is not { } b) return;
        // The prompt mentions the seed returning to the agency only when the bill bought seed.
        var prompt = new PromptWindow("Cancel G&P bill",
            $"Bill {b.BillNo}: its voucher is cancelled, the batches can be billed again" +
            (b.Calc.SeedP > 0 ? " and the bought seed goes back to the agency." : "."),
            "Cancel bill") { Owner = Window.GetWindow(this) };
        if (prompt.ShowDialog() != true) return;
        try
        {
            await _svc.CancelBillAsync(_session, b.Id, prompt.Reason);
            Notify.Success($"Bill {b.BillNo} cancelled.", "Saved");
            BGrid.SelectedItem = null;
            await ReloadAsync();
            NewBill();
        }
        catch (BusinessRuleException ex) { Notify.Error(ex.Message, "Not cancelled"); }
        catch (Exception ex) { Log.Error(ex, "Cancel failed"); Notify.Error(ex.Message, "Please check"); }
    }

    private async void BPrint_Click(object sender, RoutedEventArgs e)
    {
        if (_bill is { } b) await JobDocPrinter.PrintAgencyBillAsync(b, _session);
    }

    private void BGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (BGrid.SelectedItem is not BillItem { B: var b }) return;
        // Index 2 is the bill tab.
        EntryTabs.SelectedIndex = 2;
        ShowBill(b);
    }

    // ── panel actions ─────────────────────────────────────────
    private void Clear_Click(object sender, RoutedEventArgs e)
    {
        // Index 0 is arrivals and 1 dispatch; any other index is treated as the bill tab, here and
        // in Save_Click.
        switch (EntryTabs.SelectedIndex)
        {
            case 0: RGrid.SelectedItem = null; NewArrival(); break;
            case 1: DGrid.SelectedItem = null; NewDispatch(); break;
            default: BGrid.SelectedItem = null; NewBill(); break;
        }
    }

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        var (saveButton, error) = EntryTabs.SelectedIndex switch
        {
            0 => (RSave, RError),
            1 => (DSave, DError),
            _ => (BSave, BError),
        };
        // A disabled button means the form cannot be saved (no permission, a saved record on show,
        // or a save still running), so Ctrl+S does nothing either.
        if (!saveButton.IsEnabled) return;
        try
        {
            // Disabled for the whole save so a repeated click or Ctrl+S cannot send it twice.
            saveButton.IsEnabled = false;
            switch (EntryTabs.SelectedIndex)
            {
                case 0: await SaveArrivalAsync(); break;
                case 1: await SaveDispatchAsync(); break;
                default: await SaveBillAsync(); break;
            }
        }
        catch (BusinessRuleException ex)
        {
            // Rule errors show on the form and as a notice; other errors are logged and shown on
            // the form only.
            error.Text = ex.Message;
            Notify.Error(ex.Message, "Not saved");
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Agency save failed");
            error.Text = "Unexpected error: " + ex.Message;
        }
        finally
        {
            // Re-enabled from state rather than restored: arrivals may be saved when new or
            // posted, and dispatches and bills only when no saved one is on show.
            RSave.IsEnabled = CanCreate && (_arrival == null || _arrival.Status == "POSTED");
            DSave.IsEnabled = CanCreate && _dispatch == null;
            BSave.IsEnabled = CanCreate && _bill == null;
        }
    }

    private void Page_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Exactly Ctrl; Ctrl+Shift+S is not caught.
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

    /// <summary>
    /// Fetches a master list by key and keeps only active entries.
    /// </summary>
    private async Task<List<LookupItem>> Load(string key) =>
        (await _masters.LookupAsync(key, _session)).Where(i => i.IsActive).ToList();

    /// <summary>
    /// Slip choice for the weighment combos; a null slip means entry by hand.
    /// </summary>
    public sealed record WeighmentChoice(PendingAgencyWeighment? W, string Display);
    /// <summary>
    /// One loose dispatch line: the stock row it comes from, with the kg and bags taken from it.
    /// </summary>
    public sealed record LooseRow(AgencyStockRow Stock, decimal Kg, int Bags);
    /// <summary>
    /// Grid row wrappers add display texts; status is blank for posted records and "Cancelled"
    /// otherwise.
    /// </summary>
    public sealed record ArrivalItem(AgencyArrival R)
    { public string DateText => Fmt.Date(R.ArrivalDate); public string StatusText => R.Status == "POSTED" ? "" : "Cancelled"; }
    public sealed record DispatchItem(AgencyDispatch D)
    { public string DateText => Fmt.Date(D.DispatchDate); public string StatusText => D.Status == "POSTED" ? "" : "Cancelled"; }
    public sealed record BillItem(AgencyBill B)
    {
        public string DateText => Fmt.Date(B.BillDate);
        /// <summary>
        /// A negative net is shown as a positive amount followed by "Cr".
        /// </summary>
        public string NetText => B.Calc.NetP >= 0 ? new Money(B.Calc.NetP).ToString() : $"{new Money(-B.Calc.NetP)} Cr";
        public string StatusText => B.Status == "POSTED" ? "" : "Cancelled";
    }
}
