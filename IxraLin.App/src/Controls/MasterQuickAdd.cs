using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using IxraLin.App.Ui;
using IxraLin.Domain;
using IxraLin.Services.Core;
using IxraLin.Services.Masters;
using Microsoft.Extensions.DependencyInjection;

namespace IxraLin.App.Controls;

/// <summary>
/// F2 on a master combo adds an entry without leaving the page: a small form asks the master's
/// required fields (the page's preset and typed text filled in), the entry is saved through
/// MasterService, and the saved entry goes back to the page.
/// </summary>
public static class MasterQuickAdd
{
    /// <summary>
    /// Pages name the preset <paramref name="seed"/> or <paramref name="defaults"/>; either one gives
    /// the fields the new entry starts with (name, roles, category, machine type…).
    /// </summary>
    public static void Attach(ComboBox box, string masterKey, Func<MasterRecord, Task> onSaved,
        Func<MasterRecord>? seed = null, Func<MasterRecord>? defaults = null)
    {
        var preset = seed ?? defaults;
        box.PreviewKeyDown += async (_, e) =>
        {
            if (e.Key != Key.F2) return;
            e.Handled = true;
            try
            {
                var session = App.Services.GetRequiredService<UserSession>().Require();
                var record = preset?.Invoke() ?? new MasterRecord();
                // Text typed into the combo that picked no entry is offered as the name.
                if (record["name"] is null && box.SelectedItem is null && box.Text?.Trim() is { Length: > 0 } typed) record["name"] = typed;
                if (!await AskAsync(box, MasterCatalog.Get(masterKey), record, session)) return;
                var saved = await App.Services.GetRequiredService<MasterService>().SaveAsync(masterKey, record, session);
                await onSaved(saved);
            }
            catch (BusinessRuleException ex) { Notify.Error(ex.Message, "Not added"); }
        };
    }

    /// <summary>
    /// Asks the name and every required field the preset leaves open; false when the window is closed.
    /// MasterService checks what is entered.
    /// </summary>
    private static async Task<bool> AskAsync(ComboBox box, MasterDefinition d, MasterRecord record, SessionInfo session)
    {
        var panel = new StackPanel { Margin = new Thickness(16) };
        var reads = new List<Action>();
        foreach (var f in d.Fields.Where(f => f.Column == "name" || (f.Required && record[f.Column] is null)))
            reads.Add(await MasterFieldInput.AddAsync(panel, f, record, session));
        var add = new Button { Content = "Add", IsDefault = true, Padding = new Thickness(12, 4, 12, 4), HorizontalAlignment = HorizontalAlignment.Right };
        panel.Children.Add(add);
        var window = new Window
        {
            Title = "New entry — " + d.Title, Content = panel, Width = 380, SizeToContent = SizeToContent.Height,
            ResizeMode = ResizeMode.NoResize, WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ShowInTaskbar = false, Owner = Window.GetWindow(box),
        };
        add.Click += (_, _) => window.DialogResult = true;
        window.Loaded += (_, _) => panel.Children.OfType<Control>().FirstOrDefault()?.Focus();
        if (window.ShowDialog() != true) return false;
        foreach (var read in reads) read();
        return true;
    }
}
