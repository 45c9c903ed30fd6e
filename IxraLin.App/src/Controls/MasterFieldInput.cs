using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using IxraLin.Services.Core;
using IxraLin.Services.Masters;
using IxraLin.Services.Remote;
using Microsoft.Extensions.DependencyInjection;

namespace IxraLin.App.Controls;

/// <summary>
/// How a master's field becomes an input and is read back, for the Masters page and F2 quick-add alike: a combo
/// for a Choice or Lookup, ticks for a MultiChoice, a tick for a Bool, a text box for the rest.
/// </summary>
public static class MasterFieldInput
{
    /// <summary>
    /// Adds the field's label, its input showing the record's value, and its Help as a hint; the returned action
    /// writes the input back into the record. MasterService checks what is entered.
    /// </summary>
    public static async Task<Action> AddAsync(Panel panel, MasterField f, MasterRecord record, SessionInfo session)
    {
        // A record read over /rpc holds JSON values.
        var value = RpcJson.Plain(record[f.Column]);
        var text = Convert.ToString(value, CultureInfo.InvariantCulture);
        panel.Children.Add(new TextBlock { Text = f.Label });
        FrameworkElement input;
        Action read;
        if (f.Kind == FieldKind.MultiChoice)
        {
            var picked = value as string[] ?? (text is null ? [] : [text]);
            var ticks = f.Options!.Select(o => new CheckBox
            { Content = o.Label, Tag = o.Code, IsChecked = picked.Contains(o.Code), Margin = new Thickness(0, 0, 12, 4) }).ToList();
            var wrap = new WrapPanel();
            ticks.ForEach(t => wrap.Children.Add(t));
            read = () => record[f.Column] = ticks.Where(t => t.IsChecked == true).Select(t => (string)t.Tag).ToArray();
            input = wrap;
        }
        else if (f.Kind == FieldKind.Bool)
        {
            var tick = new CheckBox { IsChecked = value is true };
            read = () => record[f.Column] = tick.IsChecked == true;
            input = tick;
        }
        else if (f.Options is not null || f.LookupMaster is not null)
        {
            // Choices show their labels; lookups show the other master's active entries and the one already chosen.
            var items = f.Options?.Select(o => ((object?)o.Code, o.Label)).ToList()
                ?? (await App.Services.GetRequiredService<MasterService>().LookupAsync(f.LookupMaster!, session))
                    .Where(i => i.IsActive || i.Id.ToString(CultureInfo.InvariantCulture) == text).Select(i => ((object?)i.Id, i.Display)).ToList();
            // An optional one can be left empty.
            if (!f.Required) items.Insert(0, (null, ""));
            var combo = new ComboBox
            {
                ItemsSource = items.Select(i => i.Item2).ToList(),
                SelectedIndex = Math.Max(0, items.FindIndex(i => Convert.ToString(i.Item1, CultureInfo.InvariantCulture) == text)),
            };
            read = () => { if (combo.SelectedIndex >= 0) record[f.Column] = items[combo.SelectedIndex].Item1; };
            input = combo;
        }
        else
        {
            var box = new TextBox { Text = text ?? "" };
            read = () => record[f.Column] = box.Text.Trim();
            input = box;
        }
        input.Margin = new Thickness(0, 4, 0, f.Help is null ? 10 : 2);
        panel.Children.Add(input);
        if (f.Help is { } help)
            panel.Children.Add(new TextBlock { Text = help, Opacity = 0.7, FontSize = 11, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10) });
        return read;
    }
}
