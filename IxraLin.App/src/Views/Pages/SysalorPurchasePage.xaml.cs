using System.Globalization;
using System.Windows.Input;
using IxraLin.App.Ui;
using IxraLin.App.Views.Dialogs;
using IxraLin.Domain;
using IxraLin.Services.Accounts;
using IxraLin.Services.Core;
using IxraLin.Services.Ginning;
using IxraLin.Services.Masters;
using IxraLin.Services.Purchase;
using Microsoft.Extensions.DependencyInjection;
using Serilog;

namespace IxraLin.App.Views.Pages;

/// <summary>
/// Sysalor purchase — the bill for a farmer's sysalor, raised off the vehicle's weighment.
/// ==========================================================================
///   left panel  — the bill form: the selected weighment, supplier, weight, bags,
///                 moisture and the rule that applies, rate and charges,
///                 with totals that update as the operator types;
///   right panel — the pending weighments waiting for a bill,
///                 and a bills list to find / reprint / cancel bills.
///
/// One bill per weighment. Cancelling a bill takes its sysalor out of stock and frees
/// the weighment to be billed again.
/// </summary>
public partial class SysalorPurchasePage
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    private readonly SysalorPurchaseService _svc = App.Services.GetRequiredService<SysalorPurchaseService>();
    private readonly MasterService _masters = App.Services.GetRequiredService<MasterService>();
    private readonly SessionInfo _session = App.Services.GetRequiredService<UserSession>().Require();

    private SysalorPurchase? _editing;
    private PendingSysalorWeighment? _weighment;
    private bool _filling;                                     // suppress recalculation / editor resets while loading a row
    /// <summary>
    /// Used until InitAsync replaces it with the current settings, and kept if loading them fails.
    /// </summary>
    private Rule _newRule = new("WEIGHT", 800, 1000, 100);     // the rule for a NEW bill

    public SysalorPurchasePage()
    {
        InitializeComponent();
        // Steps back to the 1st of this month, e.g. on the 17th it subtracts 16 days.
        FromDate.SelectedDate = DateTime.Today.AddDays(-(DateTime.Today.Day - 1));    // month to date
        ToDate.SelectedDate = DateTime.Today;

        // Recalculate as the operator types — loading a row sets text too, so Recalculate skips that
        foreach (var box in new[] { EGross, EBags, ERate, EMoisture, EBagTare,
            EQuality, EHamali, ETransport, EOtherCharges, ECommission, EAdvance })
            box.TextChanged += (_, _) => Recalculate();

        // In-place add: F2 on any of these adds a new master entry, preset with what was typed.
        // A brand-new Farmer comes back as FARMER; a Broker as BROKER.
        AttachQuickAdd(ESupplier, "parties", () => Preset(("name", TypedText(ESupplier)), ("roles", new[] { "FARMER" })));
        AttachQuickAdd(EBroker, "parties", () => Preset(("name", TypedText(EBroker)), ("roles", new[] { "BROKER" })));
        AttachQuickAdd(EItem, "items", () => Preset(("category", "SYSALOR")));
        AttachQuickAdd(EVariety, "varieties", () => Preset(("kind", "COTTON")));
        AttachQuickAdd(EGrade, "grades", () => Preset(("applies_to", "SYSALOR")));
        AttachQuickAdd(EGodown, "godowns", null);

        SaveButton.IsEnabled = _session.Has("PURCHASE.CREATE");
        Loaded += async (_, _) => await InitAsync();
    }

    #region Lookups & lists

    /// <summary>A fresh master record carrying the typed text plus any preset fields (kind, roles…).</summary>
    private static MasterRecord Preset(params (string Key, object Value)[] values)
    {
        var record = new MasterRecord();
        foreach (var (key, value) in values)
            if (value is not null and not string { Length: 0 }) record[key] = value;
        return record;
    }

    /// <summary>What the operator typed into a combo that matched no entry — null once an entry is chosen.</summary>
    private static string? TypedText(System.Windows.Controls.ComboBox c)
    {
        // A positive id means an entry was chosen. 0 is the "—" none entry.
        if (c.SelectedValue is long id && id > 0) return null;
        var t = c.Text?.Trim();
        // "—" is the none entry's display text, not a name to add.
        return t is { Length: > 0 } and not "—" ? t : null;
    }

    /// <summary>The F2 quick-add hook applied to the combos that add an entry on the fly.</summary>
    private void AttachQuickAdd(System.Windows.Controls.ComboBox combo, string masterKey, Func<MasterRecord>? preset)
        => MasterQuickAdd.Attach(combo, masterKey, async saved =>
        {
            // The list is refreshed first so the new id is in ItemsSource before it is selected.
            await RefreshLookupAsync(combo, masterKey);
            combo.SelectedValue = saved.Id;                 // land on the new entry
        }, preset);

    private async Task RefreshLookupAsync(System.Windows.Controls.ComboBox combo, string masterKey)
    {
        var items = (await _masters.LookupAsync(masterKey, _session)).Where(i => i.IsActive).ToList();
        // Only the optional combos get a 0 "none" entry. Supplier, item and godown must be chosen,
        // and Save_Click checks them.
        if (combo == EBroker || combo == EVariety || combo == EGrade)
            items.Insert(0, new LookupItem(0, "—", true));  // none chosen
        combo.ItemsSource = items;
    }

    private async Task InitAsync()
    {
        try
        {
            var rules = await _svc.CurrentRulesAsync(_session);
            // Settings come in percent and kg. Here they are converted to basis points and grams,
            // the same units a saved bill's rule is stored in.
            _newRule = new Rule(rules.MoistureMode, BasisPoints.FromPercent(rules.MoistureLimitPercent).Value,
                Weight.FromKg(rules.MoistureKgPerQtl).Grams, BasisPoints.FromPercent(rules.MoistureRatePercent).Value);

            // The lookups and cash accounts must be loaded before NewBill, which picks defaults
            // from them: the sysalor item, a sole godown and the CASH account.
            await RefreshLookupAsync(ESupplier, "parties");
            await RefreshLookupAsync(EBroker, "parties");
            await RefreshLookupAsync(EItem, "items");
            await RefreshLookupAsync(EVariety, "varieties");
            await RefreshLookupAsync(EGrade, "grades");
            await RefreshLookupAsync(EGodown, "godowns");
            await LoadCashAccountsAsync();
            await ReloadListsAsync();
            NewBill(null);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Sysalor purchase page init");
            Notify.Error(ex.Message, "Please check");
        }
    }

    /// <summary>Cash / bank ledgers a cash advance can be paid from.</summary>
    private async Task LoadCashAccountsAsync()
    {
        // Without ACCOUNTS.VIEW the list is empty, so no advance can be entered.
        var accounts = _session.Has("ACCOUNTS.VIEW")
            ? (await App.Services.GetRequiredService<Services.Accounts.AccountsService>()
                .ListAccountsAsync(_session)).Where(a => a.IsActive && a.Kind is "CASH" or "BANK").ToList()
            : [];
        EAdvanceAccount.ItemsSource = accounts;
        EAdvance.IsEnabled = EAdvanceAccount.IsEnabled = accounts.Count > 0;
    }

    public sealed record PendingItem(PendingSysalorWeighment W)
    {
        public string SlipNo => W.SlipNo;
        public string DateText => Fmt.Date(W.BusinessDate);
        public string VehicleNumber => W.VehicleNumber;
        public string PartyName => W.PartyName;
        public int? Bags => W.Bags;
        public string NetText => W.NetKg.ToString("#,##0", Inv);
    }

    private async Task ReloadListsAsync()
    {
        var pending = (await _svc.ListPendingWeighmentsAsync(_session)).Select(w => new PendingItem(w)).ToList();
        PendingGrid.ItemsSource = pending;
        PendingTab.Header = $"Pending weighments ({pending.Count})";
        await ReloadBillsAsync();
    }

    private async Task ReloadBillsAsync()
    {
        // A blank date picker reads as today.
        var from = DateOnly.FromDateTime(FromDate.SelectedDate ?? DateTime.Today);
        var to = DateOnly.FromDateTime(ToDate.SelectedDate ?? DateTime.Today);
        var bills = (await _svc.ListAsync(_session, from, to)).Select(b => new BillItem(b)).ToList();
        BillsGrid.ItemsSource = bills;

        // Only posted bills count towards the totals. Cancelled ones are still listed.
        var live = bills.Where(b => b.Bill.Status == "POSTED").ToList();
        BillsTotal.Text = $"{live.Count} bill(s)   ·   {new Weight(live.Sum(b => b.Bill.NetG)).Quintals:#,##0.00} qtl   ·   payable ₹ {new Money(live.Sum(b => b.Bill.PayableP))}   ·   balance ₹ {new Money(live.Sum(b => b.Bill.BalanceP))}";
    }

    public sealed record BillItem(SysalorPurchase Bill)
    {
        public string DateText => Fmt.Date(Bill.BillDate);
        /// <summary>
        /// No moisture reading shows blank, while a reading of 0 shows "0".
        /// </summary>
        public string MoistureText => Bill.MoistureBp is { } b ? new BasisPoints(b).Percent.ToString("0.#", Inv) : "";
        public string NetText => new Weight(Bill.NetG).Quintals.ToString("#,##0.00", Inv);
        public string RateText => new Money(Bill.EffectiveRateP).ToString();
        public string PayableText => new Money(Bill.PayableP).ToString();
        public string BalanceText => new Money(Bill.BalanceP).ToString();
        /// <summary>
        /// Posted bills show nothing here, so only cancelled ones stand out.
        /// </summary>
        public string StatusText => Bill.Status == "POSTED" ? "" : "Cancelled";
    }

    private async void ShowBills_Click(object sender, System.Windows.RoutedEventArgs e) => await ReloadBillsAsync();

    #endregion

    #region Load & clear

    // A number as the operator would type it — no trailing zeros.
    private static string Num(decimal v) => v.ToString("0.###", Inv);

    /// <summary>The rule that applies to the bill on screen — the saved bill's own slice, or what a new one would use.</summary>
    private Rule CurrentRule => _editing is { } b
        ? new Rule(b.MoistureMode, b.MoistureLimitBp, b.MoistureKgPerQtlG, b.MoistureRateBp)
        : _newRule;

    private void ShowRule()
    {
        // An edited bill keeps the rule it was saved with, even if the settings have changed
        // since.
        var r = CurrentRule;
        // Any mode other than "RATE" is described as a weight cut.
        RuleText.Text = (r.Mode != "RATE"
            ? $"Rule: no cut up to {Num(new BasisPoints(r.LimitBp).Percent)} %; above it {Num(new Weight(r.KgPerQtlG).Kg)} kg per quintal comes off for every 1 %."
            : $"Rule: no cut up to {Num(new BasisPoints(r.LimitBp).Percent)} %; above it the rate comes down {Num(new BasisPoints(r.RateBp).Percent)} % for every 1 %.")
              + (_editing is null ? "  (Settings → Ginning settings)" : "  (as on this bill)");
    }

    /// <summary>A NEW bill — filled from the selected weighment, the rest blank.</summary>
    private void NewBill(PendingSysalorWeighment? w)
    {
        // While this is set, every text change below skips Recalculate, and unticking NoWeighment
        // skips NoWeighment_Changed, so its handler can't clear the weighment text. It must be
        // cleared before the single Recalculate at the end.
        _filling = true;
        _editing = null;
        _weighment = w;

        FormTitle.Text = "New sysalor bill";
        StatusPill.Visibility = System.Windows.Visibility.Collapsed;
        CancelBillButton.Visibility = PrintButton.Visibility = System.Windows.Visibility.Collapsed;
        // Without PURCHASE.CREATE the form is shown but can't be edited or saved.
        Form.IsEnabled = SaveButton.IsEnabled = _session.Has("PURCHASE.CREATE");
        SaveButton.Content = "Save bill (Ctrl+S)";
        CalcError.Text = "";
        NoWeighment.IsChecked = false;
        NoWeighment.IsEnabled = true;
        WeighmentText.Text = w is null ? "Select a vehicle from Pending weighments (right side)."
            : $"Slip {w.SlipNo}  ·  {w.VehicleNumber}  ·  {Fmt.Date(w.BusinessDate)}  ·  {w.NetKg:#,##0} kg";

        // The slip carries the supplier / sysalor / bags — already named, nothing to type
        ESupplier.SelectedValue = w?.PartyId;        // null clears the field
        // Also clears any text typed into the editable box.
        if (w?.PartyId is null) ESupplier.Text = "";
        // 0 selects the "—" entry, meaning no broker.
        EBroker.SelectedValue = 0L;
        // The slip's item is used if it has one. Otherwise the first item whose name contains
        // "Sysalor" is picked, or nothing if none does.
        EItem.SelectedValue = w?.ItemId ?? (EItem.ItemsSource as IEnumerable<LookupItem>)
            ?.FirstOrDefault(i => i.Display.Contains("Sysalor", StringComparison.OrdinalIgnoreCase))?.Id;
        EVariety.SelectedValue = w?.VarietyId ?? 0L;
        EGrade.SelectedValue = 0L;
        // The godown carries over from the last bill. It is picked automatically only when exactly
        // one exists.
        if (EGodown.SelectedValue is null && EGodown.ItemsSource is IEnumerable<LookupItem> gs
            && gs.Count() == 1) EGodown.SelectedValue = gs.First().Id;
        EBags.Text = w?.Bags?.ToString(Inv) ?? "";
        // The slip's net kg becomes this bill's gross weight, before bags and moisture come off.
        EGross.Text = w is null ? "" : Num(w.NetKg);

        // Everything else starts blank (blank means "none"; zero is a typed value)
        ERate.Text = EMoisture.Text = "";
        EBagTare.Text = EQuality.Text = EHamali.Text = ETransport.Text =
            EOtherCharges.Text = ECommission.Text = EAdvance.Text = "";
        EOtherChargesNote.Text = ERemarks.Text = "";
        EAdvanceAccount.SelectedValue = (EAdvanceAccount.ItemsSource as IEnumerable<AccountInfo>)
            ?.FirstOrDefault(a => a.SystemKey == "CASH")?.Id;
        ShowRule();
        UpdateWeightLock();

        _filling = false;
        Recalculate();
        FormScroll.ScrollToTop();
        // Queued at Input priority so focus lands after the current selection handling. With a
        // slip, supplier and weight are already filled, so moisture is next.
        Dispatcher.BeginInvoke(() => (w is not null ? EMoisture : (System.Windows.UIElement)ESupplier).Focus(),
            System.Windows.Threading.DispatcherPriority.Input);
    }

    /// <summary>An amount in rupees — blank when there is nothing, so an edited bill doesn't light up with ₹ 0.00s.</summary>
    private static string Rs(long p) => p == 0 ? "" : Num(new Money(p).Rupees);

    private void ShowBill(SysalorPurchase b)
    {
        // Loading raises TextChanged on every box, so Recalculate is held off until all fields are
        // filled.
        _filling = true;
        _editing = b;
        _weighment = null;
        // A cancelled bill stays readable and printable, but can't be edited or cancelled again.
        var posted = b.Status == "POSTED";          // a cancelled bill is shown read-only

        FormTitle.Text = $"Bill {b.BillNo}  ·  {Fmt.Date(b.BillDate)}";
        StatusPill.Visibility = posted ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
        Form.IsEnabled = SaveButton.IsEnabled = posted && _session.Has("PURCHASE.CREATE");
        SaveButton.Content = "Save changes (Ctrl+S)";
        CancelBillButton.Visibility = posted && _session.Has("PURCHASE.CANCEL") ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        PrintButton.Visibility = System.Windows.Visibility.Visible;
        CalcError.Text = posted ? "" : $"Cancelled: {b.CancelReason}";

        NoWeighment.IsChecked = b.WeighmentId is null;
        // A saved bill can't be switched between slip and hand-entered weight.
        NoWeighment.IsEnabled = false;
        WeighmentText.Text = b.WeighmentId is null ? "Weight entered by hand (no weighbridge)" : $"Slip {b.SlipNo}  ·  {b.VehicleNumber}";
        ESupplier.SelectedValue = b.SupplierId;
        EBroker.SelectedValue = b.BrokerId ?? 0L;
        EItem.SelectedValue = b.ItemId;
        EVariety.SelectedValue = b.VarietyId ?? 0L;
        EGrade.SelectedValue = b.GradeId ?? 0L;
        EGodown.SelectedValue = b.GodownId;
        // Zero bags shows blank, and ReadForm reads blank back as 0.
        EBags.Text = b.Bags != 0 ? b.Bags.ToString(Inv) : "";
        EGross.Text = Num(new Weight(b.GrossG).Kg);
        ERate.Text = Num(new Money(b.RateP).Rupees);
        EMoisture.Text = b.MoistureBp is { } mb ? Num(new BasisPoints(mb).Percent) : "";
        EBagTare.Text = b.BagTareG != 0 ? Num(new Weight(b.BagTareG).Kg) : "";
        EQuality.Text = Rs(b.QualityDeductionP);
        EHamali.Text = Rs(b.HamaliP);
        ETransport.Text = Rs(b.TransportP);
        EOtherCharges.Text = Rs(b.OtherChargesP);
        EOtherChargesNote.Text = b.OtherChargesNote ?? "";
        ECommission.Text = b.BrokerCommissionBp == 0 ? "" : Num(new BasisPoints(b.BrokerCommissionBp).Percent);
        EAdvance.Text = Rs(b.AdvanceP);
        EAdvanceAccount.SelectedValue = b.AdvanceAccountId;   // null → nothing selected
        ERemarks.Text = b.Remarks ?? "";
        ShowRule();
        UpdateWeightLock();

        _filling = false;
        Recalculate();
        FormScroll.ScrollToTop();
    }

    /// <summary>Tick "Without weighbridge" to key in the weight yourself.</summary>
    private void NoWeighment_Changed(object sender, System.Windows.RoutedEventArgs e)
    {
        if (_filling) return;
        if (NoWeighment.IsChecked == true)
        {
            // Clearing the selection raises PendingGrid_SelectionChanged with no row, which it
            // ignores.
            PendingGrid.SelectedItem = null;
            _weighment = null;
            WeighmentText.Text = "Weight entered by hand (no weighbridge)";
            // The slip's weight no longer applies, so the operator keys it in.
            EGross.Text = "";
            EGross.Focus();
        }
        else
            WeighmentText.Text = "Select a vehicle from Pending weighments (right side).";
        UpdateWeightLock();
        Recalculate();
    }

    // The weight box is only a read-out while it is the vehicle's weight.
    private void UpdateWeightLock() => EGross.IsReadOnly = NoWeighment.IsChecked != true;

    #endregion

    #region Calculation

    /// <summary>A number typed in a box — blank reads as zero, anything else that isn't a number is refused.</summary>
    private static decimal Dec(System.Windows.Controls.TextBox box, string label)
    {
        // Thousands separators are dropped, so "1,250.5" reads as 1250.5.
        var t = box.Text.Trim().Replace(",", "");
        if (t.Length == 0) return 0;
        if (!decimal.TryParse(t, NumberStyles.Number, Inv, out var v))
            throw new BusinessRuleException($"{label}: enter a number.");
        return v;
    }

    /// <summary>The form's raw inputs, where a blank amount or rate is then read as zero.</summary>
    private SysalorPurchaseInput ReadForm()
    {
        var t = EBags.Text.Trim();
        // Blank bags count as 0, and a decimal such as "12.5" is refused.
        var bags = t.Length == 0 ? 0 : int.TryParse(t, NumberStyles.Integer, Inv, out var v) ? v
            : throw new BusinessRuleException("Bags: enter a whole number.");

        // A saved bill keeps its own weighment id, and a new bill takes the selected slip. Id and
        // RowVersion are 0 for a new bill. Blank moisture becomes null, which is not the same as a
        // typed 0. Missing required ids come through as 0, and Save_Click refuses them.
        return new SysalorPurchaseInput(
            _editing?.Id ?? 0, _editing?.RowVersion ?? 0, _editing?.WeighmentId ?? _weighment?.WeighmentId,
            SelectedId(ESupplier) ?? 0, SelectedId(EBroker), SelectedId(EGodown) ?? 0, SelectedId(EItem) ?? 0, SelectedId(EVariety), SelectedId(EGrade),
            bags, Dec(EGross, "Weight"), Dec(EBagTare, "Empty bag weight"),
            EMoisture.Text.Trim().Length == 0 ? null : Dec(EMoisture, "Moisture"),
            Dec(ERate, "Rate"), Dec(EQuality, "Quality deduction"), Dec(EHamali, "Hamali"),
            Dec(ETransport, "Transport"), Dec(EOtherCharges, "Other charges"), EOtherChargesNote.Text,
            Dec(ECommission, "Broker commission"), Dec(EAdvance, "Advance"), SelectedId(EAdvanceAccount), ERemarks.Text);
    }

    private void Recalculate()
    {
        if (_filling) return;
        try
        {
            var input = ReadForm();
            // The weight is handled in grams from here on.
            var grams = Weight.FromKg(input.GrossKg).Grams;
            var r = CurrentRule;
            var res = SysalorCalc.Compute(SysalorPurchaseService.ToCalcInput(input, grams, r.Mode, r.LimitBp, r.KgPerQtlG, r.RateBp));

            var excessPercent = new BasisPoints(res.ExcessMoistureBp).Percent;
            SGross.Text = Kg(grams);
            SBagLabel.Text = $"− Empty bags ({input.Bags} × {Num(input.BagTareKg)} kg)";
            SBag.Text = Kg(res.BagDeductionG);
            SMoistureLabel.Text = res.ExcessMoistureBp == 0 ? "− Moisture (within the limit)"
                : r.Mode == "WEIGHT" ? $"− Moisture ({Num(excessPercent)} % above × {Num(new Weight(r.KgPerQtlG).Kg)} kg/qtl)"
                : $"− Moisture: rate cut {Num(excessPercent * new BasisPoints(r.RateBp).Percent)} % ({Num(excessPercent)} % above)";
            SMoisture.Text = Kg(res.MoistureDeductionG);
            SNet.Text = $"{Kg(res.NetG)}   ({new Weight(res.NetG).Quintals:#,##0.00} qtl)";
            // The effective rate is shown only when the moisture cut has lowered the typed rate.
            SAmountLabel.Text = res.EffectiveRateP == Money.FromRupees(input.RatePerQtl).Paise
                ? $"Amount @ ₹ {Num(input.RatePerQtl)} per qtl"
                : $"Amount @ ₹ {new Money(res.EffectiveRateP)} per qtl (₹ {Num(input.RatePerQtl)} less moisture cut)";
            SAmount.Text = new Money(res.AmountP).ToString();
            SQuality.Text = new Money(res.QualityDeductionP).ToString();
            SHamali.Text = new Money(res.HamaliP).ToString();
            SCharges.Text = new Money(res.TransportP + res.OtherChargesP).ToString();
            SRound.Text = new Money(res.RoundOffP).ToString();
            SPayable.Text = $"₹ {new Money(res.PayableP)}";
            // The advance is not part of the calculated payable. The balance is the payable less
            // the advance, e.g. ₹ 50,000 − ₹ 10,000 = ₹ 40,000.
            var advanceP = Money.FromRupees(input.Advance).Paise;
            SAdvance.Text = new Money(advanceP).ToString();
            SBalance.Text = $"₹ {new Money(res.PayableP - advanceP)}";
            SCommission.Text = res.BrokerCommissionP > 0
                ? $"Broker commission ₹ {new Money(res.BrokerCommissionP)} — paid by the mill to the broker, not taken from the farmer."
                : "";
            // A cancelled bill's "Cancelled: reason" line stays. Only a new or posted bill has its
            // error line cleared.
            if (_editing is null || _editing.Status == "POSTED") CalcError.Text = "";
        }
        catch (BusinessRuleException ex)
        {
            // Not everything is typed yet — blank the totals and show the one thing holding them back
            foreach (var tb in new[] { SGross, SBag, SMoisture, SNet, SAmount, SQuality, SHamali, SCharges, SRound, SAdvance, SBalance })
                tb.Text = "—";
            SPayable.Text = "—";
            SCommission.Text = "";
            var blank = string.IsNullOrWhiteSpace(EGross.Text) || string.IsNullOrWhiteSpace(ERate.Text);
            // While weight or rate is still blank, the error line stays empty, so a fresh form
            // shows dashes rather than a complaint.
            if (_editing is null || _editing.Status == "POSTED") CalcError.Text = blank ? "" : ex.Message;
        }
    }

    private static string Kg(long grams) => new Weight(grams).Kg.ToString("#,##0.###", Inv) + " kg";

    #endregion

    #region Actions

    private void PendingGrid_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // This also fires when the selection is cleared. Only an actual row loads a bill.
        if (PendingGrid.SelectedItem is PendingItem p)
        {
            // Clearing the other grid raises its handler with no row, which it ignores.
            BillsGrid.SelectedItem = null;
            NewBill(p.W);
        }
    }

    private void BillsGrid_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (BillsGrid.SelectedItem is BillItem b)
        {
            PendingGrid.SelectedItem = null;
            ShowBill(b.Bill);
        }
    }

    private void Clear_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        BillsGrid.SelectedItem = PendingGrid.SelectedItem = null;
        NewBill(null);
    }

    private async void Save_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // Ctrl+S calls this directly, so the disabled state is checked again here. That covers no
        // permission, a cancelled bill and a save already in progress (see below).
        if (!SaveButton.IsEnabled) return;
        CalcError.Text = "";
        try
        {
            var input = ReadForm();
            // A bill needs a weighment behind it, or "Without weighbridge" ticked.
            if (input.WeighmentId is null && NoWeighment.IsChecked != true)
                throw new BusinessRuleException("Select a vehicle from Pending weighments, or tick 'Without weighbridge' and enter the weight.");
            if (input.SupplierId == 0) throw new BusinessRuleException("Select the farmer / trader (F2 to add a new one).");
            if (input.ItemId == 0) throw new BusinessRuleException("Select the sysalor item.");
            if (input.GodownId == 0) throw new BusinessRuleException("Select the godown (F2 to add a new one).");

            SaveButton.IsEnabled = false;
            var saved = await _svc.SaveAsync(_session, input);
            Notify.Success($"{saved.BillNo}: {saved.SupplierName} — payable ₹ {new Money(saved.PayableP)}"
                + (saved.AdvanceP > 0 ? $", balance ₹ {new Money(saved.BalanceP)}." : "."),
                _editing is null ? "Bill saved" : "Bill updated");

            var wasNew = _editing is null;
            await ReloadListsAsync();
            // Offer to print right away while it is a new bill (not when correcting an old one)
            if (wasNew && await Notify.ConfirmAsync("Print bill", "Print bill " + saved.BillNo + " now?", "Print"))
                await PrintAsync(saved);
            // Both selections are cleared so no old row stays highlighted over the blank form.
            PendingGrid.SelectedItem = BillsGrid.SelectedItem = null;
            NewBill(null);
        }
        catch (BusinessRuleException ex)
        {
            CalcError.Text = ex.Message;
            Notify.Error(ex.Message, "Not saved");
            CalcError.BringIntoView();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Sysalor bill save failed");
            CalcError.Text = "Unexpected error: " + ex.Message;
        }
        finally
        {
            // Runs on success and failure alike. After a successful save NewBill has already set
            // _editing to null, so only the permission decides.
            SaveButton.IsEnabled = _session.Has("PURCHASE.CREATE") && (_editing is null || _editing.Status == "POSTED");
        }
    }

    private async void CancelBill_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (_editing is not { } b) return;
        var dialog = new PromptWindow("Cancel bill", $"Bill {b.BillNo} of {b.SupplierName} will be cancelled and its sysalor removed from stock. The weighment can then be billed again.",
            "Cancel bill") { Owner = System.Windows.Window.GetWindow(this) };
        // A dismissed dialog cancels nothing.
        if (dialog.ShowDialog() != true) return;
        try
        {
            await _svc.CancelAsync(_session, b.Id, dialog.Reason);
            Notify.Success($"Bill {b.BillNo} cancelled.", "Saved");
            await ReloadListsAsync();
            NewBill(null);
        }
        catch (BusinessRuleException ex) { Notify.Error(ex.Message, "Not cancelled"); }
        catch (Exception ex) { Log.Error(ex, "Cancel failed"); Notify.Error(ex.Message, "Please check"); }
    }

    private async void Print_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (_editing is { } b) await PrintAsync(b);
    }

    private async Task PrintAsync(SysalorPurchase b)
    {
        try { await SysalorBillPrinter.PrintAsync(b, _session); }
        catch (Exception ex) { Log.Error(ex, "Sysalor bill print failed"); Notify.Error("Printing failed: " + ex.Message, "Please check"); }
    }

    private void Page_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Exactly Ctrl is required, so Ctrl+Shift+S does nothing. Escape inside an open dropdown
        // closes the dropdown instead of clearing the form.
        if (e.Key == Key.S && Keyboard.Modifiers == ModifierKeys.Control) { Save_Click(sender, e); e.Handled = true; }
        else if (e.Key == Key.Escape && (e.OriginalSource as System.Windows.Controls.ComboBox) is not { IsDropDownOpen: true })
        { Clear_Click(sender, e); e.Handled = true; }
    }

    #endregion

    /// <summary>
    /// 0 (the "—" entry) and non-positive values read as nothing chosen.
    /// </summary>
    internal static long? SelectedId(System.Windows.Controls.ComboBox c) => c.SelectedValue is long l && l > 0 ? l : null;
    /// <summary>Which rule a bill's moisture cut is figured by, and everything needed to show it back in the operator's own words — a new bill's is just the setting as it stands.</summary>
    private sealed record Rule(string Mode, int LimitBp, long KgPerQtlG, int RateBp);
}
