/*
 * Loads the stored ginning settings when the page appears, copies each value into the page's text
 * boxes, radio buttons and check boxes, and builds a new settings record from them with Read when
 * saving or previewing. Refresh runs on every edit and click: it shows or hides the moisture and
 * bale-number panels and previews a sample bale number. The _loading flag is shared by the Loaded
 * handler and Refresh, so Refresh does nothing until every control has been filled. Input errors
 * come back as BusinessRuleException and are shown on the page instead of being thrown further.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using IxraLin.App.Ui;
using IxraLin.Domain;
using IxraLin.Services.Core;
using IxraLin.Services.Ginning;
using Microsoft.Extensions.DependencyInjection;
using Wpf.Ui.Controls;

namespace IxraLin.App.Views.Pages;

public partial class GinningSettingsPage : System.Windows.Controls.UserControl
{
    /// <summary>
    /// Invariant culture is used both to format and to parse numbers, so a value written into a box
    /// reads back the same whatever the machine's regional settings.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    private readonly GinningSettingsService _svc =
        App.Services.GetRequiredService<GinningSettingsService>();
    /// <summary>
    /// Require is called once, when the page is built, and the resulting session is passed to both
    /// the load call and the save call.
    /// </summary>
    private readonly SessionInfo _session =
        App.Services.GetRequiredService<UserSession>().Require();
    /// <summary>
    /// Stays true while the Loaded handler sets each Text, because every assignment raises
    /// TextChanged; without it Refresh would call Read on half-filled controls.
    /// </summary>
    private bool _loading = true;

    public GinningSettingsPage()
    {
        InitializeComponent();
        Loaded += async (_, _) =>
        {
            GinningSettings c = await _svc.GetAsync(_session);
            (c.MoistureMode == "RATE" ? MRate : MWeight).IsChecked = true;
            ELimit.Text = c.MoistureLimitPercent.ToString("0.##", Inv);
            EKg.Text = c.MoistureKgPerQtl.ToString("0.###", Inv);
            ERate.Text = c.MoistureRatePercent.ToString("0.##", Inv);
            (c.BaleNumbering == "MANUAL" ? BManual : BAuto).IsChecked = true;
            EPrefix.Text = c.BalePrefix;
            EDigits.Text = c.BaleDigits.ToString(Inv);
            CSeason.IsChecked = c.BaleSeasonInNumber;
            CReset.IsChecked = c.BaleResetEachSeason;
            CQuality.IsChecked = c.LintQuality;
            EJobGin.Text = c.JobGinningRatePerQtl.ToString("0.##", Inv);
            EJobPress.Text = c.JobPressingRatePerBale.ToString("0.##", Inv);
            EJobGst.Text = c.JobGstPercent.ToString("0.##", Inv);
            (c.JobSeed == "MILL" ? SeedMill : SeedParty).IsChecked = true;
            EJobSeedRate.Text = c.JobSeedRatePerQtl.ToString("0.##", Inv);
            (c.LintRateUnit == "QTL" ? UQtl : UCandy).IsChecked = true;
            ECandy.Text = c.CandyKg.ToString("0.###", Inv);
            EAgGin.Text = c.AgencyGinningRatePerQtl.ToString("0.##", Inv);
            EAgPress.Text = c.AgencyPressingRatePerBale.ToString("0.##", Inv);
            EAgGst.Text = c.AgencyGstPercent.ToString("0.##", Inv);
            EAgOutturn.Text = c.AgencyOutturnPercent.ToString("0.##", Inv);
            EAgShort.Text = c.AgencyShortfallRatePerQtl.ToString("0.##", Inv);
            EAgSysalor.Text = c.AgencySysalorRatePerQtl.ToString("0.##", Inv);
            (c.AgencySeed == "MILL" ? AgSeedMill : AgSeedAgency).IsChecked = true;
            EAgSeedRate.Text = c.AgencySeedRatePerQtl.ToString("0.##", Inv);
            // Only after every control holds a stored value is Refresh allowed to run; this call
            // sets the panel visibility and the preview for the first time.
            _loading = false;
            Refresh();
        };
    }

    /// <summary>
    /// Blank input counts as zero; for example " 1,250.5 " becomes "1250.5" and returns 1250.5,
    /// while "abc" throws with the label prefixed to the message.
    /// </summary>
    private static decimal Dec(System.Windows.Controls.TextBox box, string label)
    {
        string t = box.Text.Trim().Replace(",", "");
        if (t.Length == 0) return 0m;
        if (!decimal.TryParse(t, NumberStyles.Number, Inv, out decimal v))
            throw new BusinessRuleException(label + ": enter a number.");
        return v;
    }

    /// <summary>
    /// The checked radio button picks each mode string, and the digit count falls back to 0 when it
    /// is not a whole number. Any Dec failure stops the whole record from being built.
    /// </summary>
    private GinningSettings Read() => new(
        MRate.IsChecked == true ? "RATE" : "WEIGHT",
        Dec(ELimit, "Moisture limit"),
        Dec(EKg, "Kg per quintal"),
        Dec(ERate, "Rate %"),
        BManual.IsChecked == true ? "MANUAL" : "AUTO",
        EPrefix.Text,
        CSeason.IsChecked == true,
        CReset.IsChecked == true,
        int.TryParse(EDigits.Text.Trim(), out int d) ? d : 0,
        CQuality.IsChecked == true,
        Dec(EJobGin, "Ginning rate"),
        Dec(EJobPress, "Pressing rate"),
        Dec(EJobGst, "Job work GST"),
        SeedMill.IsChecked == true ? "MILL" : "PARTY",
        Dec(EJobSeedRate, "Seed rate"),
        UQtl.IsChecked == true ? "QTL" : "CANDY",
        Dec(ECandy, "Candy kg"),
        Dec(EAgSysalor, "Agency sysalor rate"),
        Dec(EAgGin, "G&P ginning rate"),
        Dec(EAgPress, "G&P pressing rate"),
        Dec(EAgGst, "Agency GST"),
        Dec(EAgOutturn, "Guaranteed outturn"),
        Dec(EAgShort, "Shortfall rate"),
        AgSeedMill.IsChecked == true ? "MILL" : "PARTY",
        Dec(EAgSeedRate, "Agency seed rate"));

    private void Refresh()
    {
        if (_loading) return;
        KgPanel.Visibility = MRate.IsChecked == true ? Visibility.Collapsed : Visibility.Visible;
        RatePanel.Visibility = MRate.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        AutoPanel.Visibility = BManual.IsChecked == true ? Visibility.Collapsed : Visibility.Visible;
        try
        {
            GinningSettings c = Read();
            // A digit count outside 3 to 8, including the 0 fallback, leaves the preview empty;
            // otherwise bale number 1 of a fixed sample season is formatted with the current
            // settings.
            Preview.Text = c.BaleNumbering == "MANUAL"
                ? "Bale numbers are typed on the bale entry screen."
                : c.BaleDigits is >= 3 and <= 8 ? "First bale of season 2026-27: " + c.FormatBaleNo("2026-27", 1) : "";
        }
        catch (BusinessRuleException) { Preview.Text = ""; }
    }

    private void Mode_Changed(object sender, RoutedEventArgs e) => Refresh();
    private void Any_Changed(object sender, TextChangedEventArgs e) => Refresh();
    private void Any_Clicked(object sender, RoutedEventArgs e) => Refresh();

    /// <summary>
    /// Read is evaluated before SaveAsync is called, so a bad number never reaches the service;
    /// errors from either step are shown in ErrorText.
    /// </summary>
    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        // Cleared first so a message from an earlier failed save does not stay on screen after
        // this one succeeds.
        ErrorText.Text = "";
        try
        {
            await _svc.SaveAsync(_session, Read());
            Notify.Success("Ginning settings saved.", "Saved");
        }
        catch (BusinessRuleException ex) { ErrorText.Text = ex.Message; }
    }
}
