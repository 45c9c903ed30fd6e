using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using IxraLin.App.Controls;
using IxraLin.App.Ui;
using IxraLin.Domain;
using IxraLin.Services.Core;
using IxraLin.Services.Masters;
using Microsoft.Extensions.DependencyInjection;

namespace IxraLin.App.Views.Pages;

/// <summary>
/// Masters — the masters of MasterCatalog by group; for the chosen one a grid of its entries (list columns and
/// Active) and a form of all its fields to add an entry, correct one, or deactivate and re-activate it.
/// </summary>
public partial class MastersPage : UserControl
{
    private readonly MasterService _svc = App.Services.GetRequiredService<MasterService>();
    private readonly SessionInfo _session = App.Services.GetRequiredService<UserSession>().Require();
    private MasterDefinition _master = MasterCatalog.All[0];
    private MasterRecord _record = new();
    private List<Action> _reads = [];

    public MastersPage()
    {
        InitializeComponent();
        // A view of its own, so the grouping is not added again to a shared default view each time the page opens.
        var view = new ListCollectionView(MasterCatalog.All.ToList());
        view.GroupDescriptions.Add(new PropertyGroupDescription(nameof(MasterDefinition.Group)));
        MasterList.ItemsSource = view;
        Loaded += (_, _) => { if (MasterList.SelectedIndex < 0) MasterList.SelectedIndex = 0; };
    }

    private async void MasterList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (MasterList.SelectedItem is not MasterDefinition d) return;
        _master = d;
        MasterTitle.Text = d.Title;
        MasterHelp.Text = d.Help ?? "";
        EntryGrid.Columns.Clear();
        var shown = d.Fields.Where(f => f.ShowInList).ToList();
        for (var i = 0; i < shown.Count; i++)
            EntryGrid.Columns.Add(new DataGridTextColumn { Header = shown[i].Label, Binding = new Binding($"Cells[{i}]") });
        EntryGrid.Columns.Add(new DataGridCheckBoxColumn { Header = "Active", Binding = new Binding(nameof(MasterRow.IsActive)) });
        await RunAsync(() => ReloadAsync(0));
    }

    /// <summary>Lists the master's entries and shows the one with the id in the form, or a new entry.</summary>
    private async Task ReloadAsync(long selectId)
    {
        var rows = await _svc.ListAsync(_master.Key, _session);
        EntryGrid.ItemsSource = rows;
        EntryGrid.SelectedItem = rows.FirstOrDefault(r => r.Id == selectId);
        if (EntryGrid.SelectedItem is null) await ShowAsync(new MasterRecord());
    }

    private async Task ShowAsync(MasterRecord record)
    {
        _record = record;
        FormTitle.Text = record.Id > 0 ? "Edit entry" : "New entry — " + _master.Title;
        ActiveButton.IsEnabled = record.Id > 0;
        ActiveButton.Content = EntryGrid.SelectedItem is MasterRow { IsActive: false } ? "Re-activate" : "Deactivate";
        Form.Children.Clear();
        _reads = [];
        foreach (var f in _master.Fields) _reads.Add(await MasterFieldInput.AddAsync(Form, f, record, _session));
    }

    private async void EntryGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (EntryGrid.SelectedItem is MasterRow row)
            await RunAsync(async () => await ShowAsync(await _svc.GetAsync(_master.Key, row.Id, _session)));
    }

    private async void New_Click(object sender, RoutedEventArgs e)
    {
        EntryGrid.SelectedItem = null;
        await RunAsync(() => ShowAsync(new MasterRecord()));
    }

    private async void Save_Click(object sender, RoutedEventArgs e) => await RunAsync(async () =>
    {
        foreach (var read in _reads) read();
        await ReloadAsync((await _svc.SaveAsync(_master.Key, _record, _session)).Id);
    });

    private async void Active_Click(object sender, RoutedEventArgs e)
    {
        if (EntryGrid.SelectedItem is not MasterRow row) return;
        await RunAsync(async () =>
        {
            await _svc.SetActiveAsync(_master.Key, row.Id, !row.IsActive, _session);
            await ReloadAsync(row.Id);
        });
    }

    private static async Task RunAsync(Func<Task> work)
    {
        try { await work(); }
        catch (BusinessRuleException ex) { Notify.Error(ex.Message, "Masters"); }
    }
}
