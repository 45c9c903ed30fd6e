using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using IxraLin.App.Ui;
using IxraLin.Domain;
using IxraLin.Services.Accounts;
using IxraLin.Services.Core;
using IxraLin.Services.Masters;
using IxraLin.Services.Remote;
using IxraLin.Services.Reports;
using Microsoft.Extensions.DependencyInjection;
using Serilog;

namespace IxraLin.App.Views.Pages;

/// <summary>Runs any report of <see cref="ReportService.Catalog"/> with the inputs its Params ask for.</summary>
public partial class ReportsPage : UserControl
{
    /// <summary>en-IN groups digits as lakhs and crores, as the Home page does.</summary>
    private static readonly CultureInfo Indian = CultureInfo.GetCultureInfo("en-IN");

    private readonly ReportService _svc = App.Services.GetRequiredService<ReportService>();
    private readonly SessionInfo _session = App.Services.GetRequiredService<UserSession>().Require();
    /// <summary>The shown totals row, so LoadingRow can set it apart.</summary>
    private string[]? _totals;

    public ReportsPage() : this(null) { }

    /// <summary>Opens with the catalog group named (e.g. "Accounts") chosen; null or an unknown name chooses the first group.</summary>
    public ReportsPage(string? group)
    {
        InitializeComponent();
        var groups = ReportService.Catalog.Select(c => c.Group).Distinct().ToList();
        GroupBox.ItemsSource = groups;
        GroupBox.SelectedIndex = Math.Max(0, groups.IndexOf(group ?? ""));
        FromDate.SelectedDate = DateTime.Today.AddDays(1 - DateTime.Today.Day);   // from the 1st
        ToDate.SelectedDate = AsOnDate.SelectedDate = DateTime.Today;
        // Loaded comes again on each visit, so an account or season added meanwhile is offered.
        Loaded += async (_, _) => await LoadListsAsync();
    }

    private async Task LoadListsAsync()
    {
        try
        {
            var (account, season) = (EAccount.SelectedValue, ESeason.SelectedValue);
            // Without ACCOUNTS.VIEW the list is refused; running the ledger then says why.
            if (_session.Has("ACCOUNTS.VIEW"))
                EAccount.ItemsSource = await App.Services.GetRequiredService<AccountsService>().ListAccountsAsync(_session);
            ESeason.ItemsSource = await App.Services.GetRequiredService<MasterService>().LookupAsync("seasons", _session);
            (EAccount.SelectedValue, ESeason.SelectedValue) = (account, season);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Reports page lists");
            Notify.Error(ex.Message);
        }
    }

    private void Group_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        ReportList.ItemsSource = ReportService.Catalog.Where(c => c.Group == (string)GroupBox.SelectedItem).ToList();
        ReportList.SelectedIndex = 0;
    }

    private void Report_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        var p = (ReportList.SelectedItem as ReportDefinition)?.Params ?? ReportParams.None;
        RangePanel.Visibility = Show(p.HasFlag(ReportParams.DateRange));
        AsOnPanel.Visibility = Show(p.HasFlag(ReportParams.AsOn));
        AccountPanel.Visibility = Show(p.HasFlag(ReportParams.Account));
        SeasonPanel.Visibility = Show(p.HasFlag(ReportParams.Season));
    }

    private static Visibility Show(bool v) => v ? Visibility.Visible : Visibility.Collapsed;

    private static DateOnly Day(DatePicker d) => DateOnly.FromDateTime(d.SelectedDate ?? DateTime.Today);

    private async void Run_Click(object sender, RoutedEventArgs e)
    {
        if (ReportList.SelectedItem is not ReportDefinition def) return;
        try
        {
            // No season chosen lets the service take the season the as-on date falls in.
            ShowResult(await _svc.RunAsync(_session, def.Key, new ReportRequest(Day(FromDate), Day(ToDate), Day(AsOnDate),
                EAccount.SelectedValue as long?, ESeason.SelectedValue as long?)));
        }
        catch (BusinessRuleException ex) { Notify.Error(ex.Message, "Not run"); }
        catch (Exception ex)
        {
            Log.Error(ex, "Report {Key}", def.Key);
            Notify.Error(ex.Message);
        }
    }

    private void ShowResult(ReportResult r)
    {
        ResultTitle.Text = r.Title;
        ResultSubtitle.Text = r.Subtitle;
        ResultGrid.Columns.Clear();
        var right = (Style)FindResource("RightColumn");
        for (var i = 0; i < r.Columns.Count; i++)
            ResultGrid.Columns.Add(new DataGridTextColumn
            {
                Header = r.Columns[i].Header,
                Binding = new Binding($"[{i}]"),
                CellStyle = r.Columns[i].IsNumeric ? right : null,
            });
        var rows = r.Rows.Select(row => Cells(r.Columns, row)).ToList();
        _totals = r.Totals is { } t ? Cells(r.Columns, t) : null;
        if (_totals is not null) rows.Add(_totals);
        ResultGrid.ItemsSource = rows;
        NotesText.Text = string.Join(Environment.NewLine, r.Notes);
    }

    private static string[] Cells(IReadOnlyList<ReportColumn> cols, object?[] row) =>
        cols.Select((c, i) => Cell(c.Kind, row[i])).ToArray();

    /// <summary>
    /// The service gives numbers as decimals already in their unit (rupees, kg, quintals, percent),
    /// dates as yyyy-MM-dd text and the rest as text; a heading row leaves its numbers null.
    /// </summary>
    private static string Cell(ColKind kind, object? v)
    {
        // In Client mode the rows come over /rpc as JSON, so each cell is a JsonElement number or string.
        return RpcJson.Plain(v) switch
        {
            decimal d => d.ToString(kind switch { ColKind.Int => "#,##0", ColKind.Kg => "#,##0.###", _ => "#,##0.00" }, Indian),
            string s when kind == ColKind.Date => Fmt.Date(s),
            var plain => Convert.ToString(plain, CultureInfo.InvariantCulture) ?? "",
        };
    }

    private void ResultGrid_LoadingRow(object sender, DataGridRowEventArgs e) =>
        e.Row.FontWeight = ReferenceEquals(e.Row.Item, _totals) ? FontWeights.SemiBold : FontWeights.Normal;
}
