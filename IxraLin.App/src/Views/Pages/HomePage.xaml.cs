/*
 * Fills the home dashboard. On load it sets the licence, system and backup cards, then fetches one
 * dashboard snapshot and turns it into today tiles, pending-work buttons, money, stock, agency and
 * month cards, and a bar chart drawn by hand on a canvas. Each section is shown or collapsed
 * either by the session's permission codes or by whether the snapshot carries that part. The day
 * list is kept in a field so the chart can be redrawn on resize without fetching again. Tile and
 * pending-row clicks pass their Tag to the main window for navigation.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using IxraLin.App.Ui;
using IxraLin.Domain;
using IxraLin.Services.Core;
using IxraLin.Services.Infrastructure;
using IxraLin.Services.Licensing;
using IxraLin.Services.Reports;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using Wpf.Ui.Controls;
using TextBlock = System.Windows.Controls.TextBlock;

namespace IxraLin.App.Views.Pages;

public partial class HomePage : UserControl
{
    /// <summary>
    /// Frozen brushes can be shared by the static fields and every redraw; the legend and the bars
    /// use the same three, so their colours always match.
    /// </summary>
    private static readonly Brush BoughtBrush = Frozen(Color.FromRgb(42, 120, 214));
    private static readonly Brush SoldBrush = Frozen(Color.FromRgb(235, 104, 52));
    private static readonly Brush GinnedBrush = Frozen(Color.FromRgb(27, 175, 122));
    /// <summary>
    /// Indian digit grouping, so 1234567 formats as "12,34,567".
    /// </summary>
    private static readonly CultureInfo Indian = CultureInfo.GetCultureInfo("en-IN");

    private readonly UserSession _session = App.Services.GetRequiredService<UserSession>();
    /// <summary>
    /// Empty until the first load, so a SizeChanged that fires earlier draws nothing.
    /// </summary>
    private IReadOnlyList<DashDay> _days = Array.Empty<DashDay>();

    public HomePage()
    {
        InitializeComponent();
        // Loaded can fire again when the page re-enters the visual tree, and each time it runs a
        // fresh load.
        Loaded += async (_, _) => await LoadAsync();
    }

    private static Brush Frozen(Color c)
    {
        var brush = new SolidColorBrush(c);
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// For example, Q(1234.5) gives "1,234.50 qtl".
    /// </summary>
    private static string Q(decimal qtl) => qtl.ToString("#,##0.00", Indian) + " qtl";

    /// <summary>
    /// Rounds to whole rupees with no decimals, so Rs(150000.4) gives "₹ 1,50,000".
    /// </summary>
    private static string Rs(decimal rupees) => "₹ " + rupees.ToString("#,##0", Indian);

    private async void Refresh_Click(object sender, RoutedEventArgs e) => await LoadAsync();

    /// <summary>
    /// Shared by the tiles and the pending-row buttons; the string Tag is the navigation key. Any
    /// other Tag, or a host window that is not MainWindow, is ignored.
    /// </summary>
    private void Tile_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement fe
            && fe.Tag is string key
            && Window.GetWindow(this) is MainWindow main)
        {
            main.Navigate(key);
        }
    }

    private async Task LoadAsync()
    {
        var s = _session.Require();

        WelcomeText.Text = "Welcome, " + s.FullName;
        DateText.Text = DateTime.Now.ToString("dddd, dd MMMM yyyy");

        // LoadSystemCards is async void, so it runs only up to its first await here, and its
        // system lines may fill in after the dashboard figures.
        LoadSystemCards(s);

        try
        {
            // On any failure the earlier figures stay on screen and only a notification is shown;
            // the welcome text and date are already set.
            var d = await App.Services.GetRequiredService<DashboardService>().GetAsync(s);
            ShowDashboard(s, d);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Dashboard");
            Notify.Error("Dashboard figures could not be loaded: " + ex.Message, "Please check");
        }
    }

    private void ShowDashboard(SessionInfo s, Dashboard d)
    {
        // Collapsed rather than Hidden, so a hidden card takes no space; the column counts further
        // down depend on this.
        static Visibility Show(bool v) => v ? Visibility.Visible : Visibility.Collapsed;

        var t = d.Today;

        TileInside.Visibility = Show(s.Has("GATE.ENTRY") || s.Has("WEIGHMENT.CAPTURE"));
        VInside.Text = t.VehiclesInside.ToString(Indian);
        VInsideSub.Text = $"{t.Weighments} weighed today · {Q(t.WeighedQtl)}";

        TilePurchase.Visibility = Show(s.Has("PURCHASE.VIEW"));
        VPurchase.Text = Q(t.PurchaseQtl);
        VPurchaseSub.Text = $"{t.PurchaseBills} bill(s) · {Rs(t.PurchaseAmount)}";

        TileMilling.Visibility = Show(s.Has("GINNING.VIEW"));
        VMilling.Text = Q(t.MilledQtl);
        // The guard avoids dividing by zero. With 100 qtl milled, 34 lint and 64 seed, the line
        // reads "Lint 34.00 qtl (34.00 %) · seed 64.00 %".
        VMillingSub.Text = t.MilledQtl > 0
            ? $"Lint {Q(t.LintQtl)} ({t.LintQtl / t.MilledQtl * 100:0.00} %) · seed {t.SeedQtl / t.MilledQtl * 100:0.00} %"
            : "No ginning yet today";

        // The bales tile depends on the snapshot carrying bale data, not on a permission code.
        TileBales.Visibility = Show(d.Bales is not null);
        if (d.Bales is { } b)
        {
            VBales.Text = b.PressedToday.ToString(Indian);
            VBalesSub.Text = Q(b.PressedTodayQtl) + " · own bales in stock " + b.OwnInStock;
        }

        TileSales.Visibility = Show(s.Has("SALES.VIEW"));
        VSales.Text = Rs(t.SalesAmount);
        VSalesSub.Text = $"{t.SalesInvoices} invoice(s) · {Q(t.SalesQtl)}";

        // ---- pending work ------------------------------------------------
        PendingList.Children.Clear();
        // Each call adds a button only for a non-zero count, so the order of these calls is the
        // order on screen. Two rows can share a tag and open the same page.
        Row(d.Pending.PurchaseWeighments, "sysalor vehicle(s) to bill", "purchase");
        Row(d.Pending.Dispatches, "dispatch(es) to invoice", "sales");
        Row(d.Pending.AgencyWeighments, "CCI / agency truck(s) to enter", "agency");
        Row(d.Pending.JobWorkWeighments, "job work truck(s) to receive", "jobwork");
        Row(d.Pending.UnbilledJobWork, "job work batch(es) not billed", "jobwork");
        Row(d.Pending.UnbilledAgency, "CCI / agency batch(es) not billed", "agency");
        // Only shown when every count above was zero.
        if (PendingList.Children.Count == 0)
            PendingList.Children.Add(new TextBlock
            {
                Text = "Nothing pending. All weighed vehicles are billed.",
                Style = (Style)FindResource("Sub"),
            });

        // ---- money -------------------------------------------------------
        MoneyCard.Visibility = Show(d.Money is not null);
        if (d.Money is { } m)
        {
            VCash.Text = Rs(m.Cash);
            VBank.Text = Rs(m.Bank);
            VReceive.Text = Rs(m.ToReceive);
            VPay.Text = Rs(m.ToPay);
        }

        // ---- stock -------------------------------------------------------
        StockCard.Visibility = Show(s.Has("STOCK.VIEW"));
        StockList.ItemsSource = d.Stock;
        // ItemsSource is set even when the card is collapsed, so the empty hint stays consistent
        // with the list.
        StockEmpty.Visibility = Show(d.Stock.Count == 0);

        // A null Bales or zero own bales gives empty text, which collapses the line just below.
        OwnBales.Text = d.Bales is { OwnInStock: > 0 } ownBales
            ? $"of which {ownBales.OwnInStock} bales · {Q(ownBales.OwnQtl)}"
            : "";
        OwnBales.Visibility = Show(OwnBales.Text.Length > 0);

        HeldList.ItemsSource = d.Held;
        // The property pattern also hides the panel when Held is null.
        HeldPanel.Visibility = Show(d.Held is { Count: > 0 });

        // ---- agency ------------------------------------------------------
        AgencyCard.Visibility = Show(s.Has("AGENCY.VIEW"));
        AgencyList.ItemsSource = d.Agencies;
        AgencyEmpty.Visibility = Show(d.Agencies.Count == 0);

        // ---- month -------------------------------------------------------
        MonthCard.Visibility = Show(d.Month is not null);
        if (d.Month is { } mo)
        {
            // The month name comes from today's date in the current culture, not from the
            // snapshot.
            MonthTitle.Text = $"THIS MONTH — {DateTime.Today:MMMM}".ToUpperInvariant();
            MPurchase.Text = Q(mo.PurchaseQtl) + " · " + Rs(mo.PurchaseAmount);
            MSales.Text = Q(mo.SalesQtl) + " · " + Rs(mo.SalesAmount);
            MMilled.Text = Q(mo.MilledQtl);
            MOutturn.Text = mo.OutturnPercent.HasValue ? $"{mo.OutturnPercent.Value:0.00} %" : "—";
            MSeed.Text = mo.SeedPercent.HasValue ? $"{mo.SeedPercent.Value:0.00} %" : "—";
            MBales.Text = mo.BalesPressed.ToString(Indian);
        }

        // Columns equal the number of visible cards, so the visible tiles share the full width.
        // Math.Max keeps at least one column when every card is collapsed.
        TodayRow.Columns = Math.Max(1, TodayRow.Children.OfType<UIElement>().Count(c => c.Visibility == Visibility.Visible));
        BottomRow.Columns = Math.Max(1, BottomRow.Children.OfType<UIElement>().Count(c => c.Visibility == Visibility.Visible));

        // ---- chart -------------------------------------------------------
        _days = d.Days;
        // An empty day list hides the card, and DrawChart then returns at once.
        ChartCard.Visibility = Show(_days.Count > 0);
        // The legend is rebuilt before drawing so its series match the bars, since both read the
        // same permission codes.
        BuildLegend(s);
        DrawChart();
    }

    /// <summary>
    /// Zero counts add nothing. The button reuses Tile_Click, so its tag acts as a navigation key.
    /// </summary>
    private void Row(int count, string text, string tag)
    {
        if (count == 0) return;

        var button = new Wpf.Ui.Controls.Button
        {
            Content = $"{count}  {text}",
            Tag = tag,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 4, 0, 0),
            Icon = new SymbolIcon((SymbolRegular)57579, 14, false),
        };
        button.Click += Tile_Click;
        PendingList.Children.Add(button);
    }

    private void BuildLegend(SessionInfo s)
    {
        Legend.Children.Clear();
        // Totals are summed across every day in the chart, not just today.
        if (s.Has("PURCHASE.VIEW")) AddLegend(BoughtBrush, "Sysalor bought", _days.Sum(x => x.PurchaseQtl));
        if (s.Has("SALES.VIEW")) AddLegend(SoldBrush, "Sold", _days.Sum(x => x.SalesQtl));
        if (s.Has("GINNING.VIEW")) AddLegend(GinnedBrush, "Ginned", _days.Sum(x => x.GinnedQtl));
    }

    private void AddLegend(Brush brush, string label, decimal total)
    {
        var item = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(16, 0, 0, 0),
        };
        item.Children.Add(new Border
        {
            Width = 10,
            Height = 10,
            CornerRadius = new CornerRadius(2),
            Background = brush,
            VerticalAlignment = VerticalAlignment.Center,
        });
        item.Children.Add(new TextBlock
        {
            Text = label + "  " + Q(total),
            Margin = new Thickness(6, 0, 0, 0),
            FontSize = 12,
            Foreground = (Brush)FindResource("TextFillColorSecondaryBrush"),
        });
        Legend.Children.Add(item);
    }

    /// <summary>
    /// Every resize clears and rebuilds the whole chart from _days.
    /// </summary>
    private void Chart_SizeChanged(object sender, SizeChangedEventArgs e) => DrawChart();

    // Up to three bars per day (bought / sold / ginned), one group per day.
    private void DrawChart()
    {
        Chart.Children.Clear();
        // Before layout ActualWidth is 0. Up to 52 the 52 px label column leaves no room, and
        // SizeChanged redraws once there is space.
        if (_days.Count == 0 || Chart.ActualWidth <= 52) return;

        // Permissions are read again on each draw, so bars, legend and scale all cover the same
        // series.
        var s = _session.Require();
        bool showBought = s.Has("PURCHASE.VIEW");
        bool showSold = s.Has("SALES.VIEW");
        bool showGinned = s.Has("GINNING.VIEW");

        Brush ink = (Brush)FindResource("TextFillColorSecondaryBrush");
        // Black at alpha 34 of 255 gives faint grid lines on light backgrounds.
        Brush grid = Frozen(Color.FromArgb(34, 0, 0, 0));

        const double left = 52;
        double width = Chart.ActualWidth - left;
        // 20 px at the bottom holds the day labels, and 4 px at the top is padding. Every y below
        // is offset by that 4.
        double height = Chart.ActualHeight - 20 - 4;

        // Only visible series count toward the maximum, so a hidden series cannot stretch the
        // scale.
        decimal max = _days.Max(x => Math.Max(showBought ? x.PurchaseQtl : 0,
            Math.Max(showSold ? x.SalesQtl : 0,
            showGinned ? x.GinnedQtl : 0)));
        // An all-zero range falls back to 10, which avoids Log10(0) in NiceCeiling.
        double top = NiceCeiling(max == 0 ? 10 : (double)max);

        // Axis and grid
        foreach (double fraction in new[] { 0.0, 0.5, 1.0 })
        {
            // Fraction 0 is the baseline at the bottom and 1 is the top gridline.
            double y = 4 + height - fraction * height;

            Chart.Children.Add(new Line
            {
                X1 = left, X2 = left + width, Y1 = y, Y2 = y,
                Stroke = fraction == 0 ? ink : grid,
                StrokeThickness = fraction == 0 ? 1 : 0.8,
            });

            // The axis label shows the quantity at that gridline, e.g. 25 and 50 when the scale
            // top is 50.
            var label = new TextBlock
            {
                Text = (top * fraction).ToString("#,##0", Indian),
                FontSize = 11,
                Foreground = ink,
                Width = left - 8,
                TextAlignment = TextAlignment.Right,
            };
            Canvas.SetLeft(label, 0);
            // Moving the label up 8 px roughly centres the 11 px text on its line.
            Canvas.SetTop(label, y - 8);
            Chart.Children.Add(label);
        }

        var series = new List<(Brush Fill, string Name, Func<DashDay, decimal> Pick)>();
        if (showBought) series.Add((BoughtBrush, "Sysalor bought", x => x.PurchaseQtl));
        if (showSold) series.Add((SoldBrush, "Sold", x => x.SalesQtl));
        if (showGinned) series.Add((GinnedBrush, "Ginned", x => x.GinnedQtl));

        // Each day gets an equal horizontal slot. Its day label uses the full slot width, and its
        // bars are centred inside it.
        double slot = width / _days.Count;
        // Bars share 60 % of the slot after 2 px gaps, capped at 22 px and never below 0 (a narrow
        // slot leaves no room for the gaps). With width 600, 7 days and 3 series, slot ≈ 85.7 and
        // bar ≈ (51.4 − 4) / 3 ≈ 15.8.
        double barWidth = Math.Max(0, Math.Min(22, (slot * 0.6 - 2 * (series.Count - 1)) / series.Count));

        for (int i = 0; i < _days.Count; i++)
        {
            var day = _days[i];
            double groupWidth = series.Count * barWidth + (series.Count - 1) * 2;
            // Centres the group in the slot. With slot 85.7 and three 15.8 px bars plus two 2 px
            // gaps, the group is 51.4 wide, so it starts about 17.1 px into the slot.
            double x0 = left + i * slot + (slot - groupWidth) / 2;

            for (int j = 0; j < series.Count; j++)
            {
                decimal value = series[j].Pick(day);
                // Non-zero values get at least 2 px so tiny amounts stay visible. With value 37,
                // top 50 and height 200, the bar is 148 px tall.
                double barHeight = value == 0 ? 0 : Math.Max(2, (double)value / top * height);
                double x = x0 + j * (barWidth + 2);

                if (barHeight > 0)
                {
                    var bar = new Border
                    {
                        Width = barWidth,
                        Height = barHeight,
                        Background = series[j].Fill,
                        CornerRadius = new CornerRadius(Math.Min(4, barWidth / 2), Math.Min(4, barWidth / 2), 0, 0),
                    };
                    Canvas.SetLeft(bar, x);
                    // Canvas y grows downward, so a bar's top is the baseline minus its height.
                    Canvas.SetTop(bar, 4 + height - barHeight);
                    Chart.Children.Add(bar);
                }

                // One invisible strip spanning the full height catches the
                // pointer for the tool-tip, so small bars are still easy to hit.
                var hit = new Border
                {
                    Width = barWidth + 2,
                    Height = height,
                    Background = System.Windows.Media.Brushes.Transparent,
                    ToolTip = $"{series[j].Name} · {day.Date:ddd dd MMM}: {Q(value)}",
                };
                // The strip is 1 px wider on each side and covers the gap between bars. It is
                // added even for zero values, so their tool-tip still shows 0.
                Canvas.SetLeft(hit, x - 1);
                Canvas.SetTop(hit, 4);
                Chart.Children.Add(hit);
            }

            // Uses the invariant culture, so day names stay in English whatever the system
            // language is.
            var tick = new TextBlock
            {
                Text = day.Date == DateOnly.FromDateTime(DateTime.Today)
                    ? "Today"
                    : day.Date.ToString("ddd dd", System.Globalization.CultureInfo.InvariantCulture),
                FontSize = 11,
                Foreground = ink,
                Width = slot,
                TextAlignment = TextAlignment.Center,
            };
            Canvas.SetLeft(tick, left + i * slot);
            Canvas.SetTop(tick, 4 + height + 3);
            Chart.Children.Add(tick);
        }
    }

    /// <summary>
    /// Rounds up to 1, 2, 2.5, 5 or 10 times a power of ten. For 37, the magnitude is 10 and the
    /// first step reaching it is 5, giving 50; 10 stays 10.
    /// </summary>
    private static double NiceCeiling(double v)
    {
        double magnitude = Math.Pow(10, Math.Floor(Math.Log10(v)));
        foreach (double step in new[] { 1, 2, 2.5, 5, 10 })
            if (step * magnitude >= v) return step * magnitude;
        // Returns the same value as the last step, ten times the magnitude.
        return 10 * magnitude;
    }

    private void Activate_Click(object sender, RoutedEventArgs e)
    {
        // The dialog receives the licence check made at the moment of the click.
        var window = new ActivationWindow(App.Services.GetRequiredService<LicenseService>().Check())
        {
            Owner = Window.GetWindow(this),
        };
        if (window.ShowDialog() == true) LoadSystemCards(_session.Require());   // the licence bar changes on activation
    }

    private async void LoadSystemCards(SessionInfo s)
    {
        var license = App.Services.GetRequiredService<LicenseService>().Check();
        // With no licence, the customer shows a dash and the expiry and module lines stay empty.
        LicCustomer.Text = license.License?.CustomerName ?? "—";
        LicExpiry.Text = license.License is { } li ? (li.IsDemo ? "Demo until " : "Valid until ") + li.ExpiresOn.ToString("dd-MM-yyyy") : "";
        LicModules.Text = license.License?.Modules is { Count: > 0 } mods
            ? "Modules: " + string.Join(", ", mods)
            : "";

        // A missing licence counts as not a demo, so its bar follows AllowsTransactions alone.
        bool isDemo = license.License?.IsDemo ?? false;

        // A genuine licence hides the bar; a trial or an expired one keeps it up.
        if (license.AllowsTransactions && !isDemo)
        {
            LicenseBar.IsOpen = false;
            LicenseBar.Visibility = Visibility.Collapsed;
        }
        else
        {
            // Demo licences that still allow transactions get an informational bar with a hint to
            // activate. Otherwise a warning says the mode is read-only.
            LicenseBar.Title = license.AllowsTransactions ? "Demo version" : "Read-only mode";
            LicenseBar.Message = license.AllowsTransactions
                ? license.Message + " Use “Activate full version” below to keep working after the demo."
                : license.Message;
            LicenseBar.Severity = license.AllowsTransactions ? InfoBarSeverity.Informational : InfoBarSeverity.Warning;
            LicenseBar.Visibility = Visibility.Visible;
            LicenseBar.IsOpen = true;
        }

        var config = App.Services.GetRequiredService<AppConfig>();
        // Client installs never show the activate button, even in demo or read-only mode.
        ActivateButton.Visibility = (isDemo || !license.AllowsTransactions)
            && config.DeploymentMode != DeploymentMode.Client
            ? Visibility.Visible : Visibility.Collapsed;

        bool client = config.DeploymentMode == DeploymentMode.Client;
        // An unreachable server or database leaves the system lines as they are; the backup card
        // below is still set.
        try
        {
            // This await is the point where control returns to LoadAsync, which then fetches the
            // dashboard in parallel.
            var systemInfo = await App.Services.GetRequiredService<SystemInfoService>().GetAsync();

            SysMode.Text = client
                ? "Client of " + systemInfo.MachineName
                : $"{config.DeploymentMode} mode";
            // Shows major.minor.build of the running assembly next to the database schema version.
            SysDb.Text = $"Database v{systemInfo.SchemaVersion}  ·  app v{typeof(App).Assembly.GetName().Version!.ToString(3)}";
            // Clients show the server address and the data root the server reports; other modes
            // show their local configured data root.
            SysFolder.Text = client ? $"Server {config.ServerAddress} · data {systemInfo.DataRoot}" : config.DataRoot;
        }
        catch (Exception ex) { Log.Error(ex, "System info"); }

        // A client only gets the explanatory text. Standalone setups keep whatever text BackupText
        // already has, and Lan adds a note about the daily server backup.
        BackupButton.Visibility = client ? Visibility.Collapsed : Visibility.Visible;
        if (client) BackupText.Text = "Backups are made on the server PC automatically every day.";
        else if (config.DeploymentMode == DeploymentMode.Lan)
            BackupText.Text = "The IxraLin Server service also makes a backup every day.";
        // Visible but disabled when the user lacks the backup permission.
        BackupButton.IsEnabled = s.Has("BACKUP.RUN");
    }

    private async void Backup_Click(object sender, RoutedEventArgs e)
    {
        // Disabled for the whole run, so a second click cannot start an overlapping backup.
        BackupButton.IsEnabled = false;
        try
        {
            var config = App.Services.GetRequiredService<AppConfig>();
            // Writes into the backups folder under the configured data root, with the label
            // "manual" and the value 30.
            var result = await App.Services.GetRequiredService<BackupService>().BackupAsync(
                AppPaths.BackupsFolder(config.DataRoot), "manual", 30);

            // Failed backups are reported too: the result's message replaces the card text, goes
            // to a notification, and is logged.
            BackupText.Text = result.Message;
            if (result.Success) Notify.Success(result.Message, "Backup complete");
            else Notify.Error(result.Message, "Backup failed");
            Log.Information("Manual backup: {Success} {Message}", result.Success, result.Message);

            // The activity log records success and failure under different action codes, tied to
            // the current user.
            await App.Services.GetRequiredService<ActivityLogService>().WriteAsync(
                _session.Require().UserId, result.Success ? "BACKUP" : "BACKUP_FAILED", result.Message);
        }
        finally
        {
            // Re-read the permission rather than blindly re-enabling.
            BackupButton.IsEnabled = _session.Require().Has("BACKUP.RUN");
        }
    }
}
