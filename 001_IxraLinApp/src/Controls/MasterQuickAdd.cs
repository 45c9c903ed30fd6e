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
/// F2 on a master combo adds an entry without leaving the page: it asks the name, saves the entry
/// through MasterService with the page's preset fields, and hands the saved entry to the page.
/// </summary>
public static class MasterQuickAdd
{
    /// <summary>
    /// Pages name the preset <paramref name="seed"/> or <paramref name="defaults"/>; either one gives
    /// the fields the new entry starts with (roles, category, machine type…).
    /// </summary>
    public static void Attach(ComboBox box, string masterKey, Func<MasterRecord, Task> onSaved,
        Func<MasterRecord>? seed = null, Func<MasterRecord>? defaults = null)
    {
        var preset = seed ?? defaults;
        box.PreviewKeyDown += async (_, e) =>
        {
            if (e.Key != Key.F2) return;
            e.Handled = true;
            // Text typed into the combo that picked no entry is offered as the name.
            var name = AskName(box, MasterCatalog.Get(masterKey).Title, box.SelectedItem is null ? box.Text?.Trim() ?? "" : "");
            if (name is null) return;
            var record = preset?.Invoke() ?? new MasterRecord();
            record["name"] = name;
            try
            {
                var session = App.Services.GetRequiredService<UserSession>().Require();
                var saved = await App.Services.GetRequiredService<MasterService>().SaveAsync(masterKey, record, session);
                await onSaved(saved);
            }
            catch (BusinessRuleException ex) { Notify.Error(ex.Message, "Not added"); }
        };
    }

    /// <summary>The name typed, or null when the window is closed.</summary>
    private static string? AskName(ComboBox box, string title, string typed)
    {
        var text = new TextBox { Text = typed, Margin = new Thickness(0, 4, 0, 12) };
        var add = new Button { Content = "Add", IsDefault = true, Padding = new Thickness(12, 4, 12, 4), HorizontalAlignment = HorizontalAlignment.Right };
        var panel = new StackPanel { Margin = new Thickness(16) };
        panel.Children.Add(new TextBlock { Text = "Name" });
        panel.Children.Add(text);
        panel.Children.Add(add);
        var window = new Window
        {
            Title = "New entry — " + title, Content = panel, Width = 380, SizeToContent = SizeToContent.Height,
            ResizeMode = ResizeMode.NoResize, WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ShowInTaskbar = false, Owner = Window.GetWindow(box),
        };
        // An empty name keeps the window open.
        add.Click += (_, _) => { if (text.Text.Trim().Length > 0) window.DialogResult = true; };
        window.Loaded += (_, _) => text.Focus();
        return window.ShowDialog() == true ? text.Text.Trim() : null;
    }
}
