// Stand-in for the WPF-UI package (Wpf.Ui), which the NuGet feed here does not serve. It holds only the
// types and members that IxraLin.App uses, each a thin WPF control with no look of its own, so the
// app's XAML and code compile off Windows. On Windows the app builds against the real package.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.lepo.co/wpfui/2022/xaml", "Wpf.Ui.Controls")]
[assembly: XmlnsDefinition("http://schemas.lepo.co/wpfui/2022/xaml", "Wpf.Ui.Markup")]

namespace Wpf.Ui.Controls;

/// <summary>Only the symbols the app shows. HomePage casts 57579 for ArrowRight16.</summary>
public enum SymbolRegular
{
    /// <summary>
    /// Only these members exist here, while the WPF-UI enum has many more, so XAML that names any
    /// other symbol does not compile against this stub.
    /// </summary>
    Dismiss12, Print24, ArrowReset24, Checkmark24, Water24, ShoppingBag24, Box24, Receipt24,
    CalendarLtr24, ArrowClockwise24, Person24, ArrowRight16 = 57579,
}

/// <summary>
/// This enum and InfoBarSeverity hold two values each, while WPF-UI's hold more, so XAML that uses
/// another appearance or severity fails here.
/// </summary>
public enum ControlAppearance { Primary, Secondary }

public enum InfoBarSeverity { Informational, Warning }

public abstract class IconElement : Control;

public class SymbolIcon : IconElement
{
    public static readonly DependencyProperty SymbolProperty =
        DependencyProperty.Register(nameof(Symbol), typeof(SymbolRegular), typeof(SymbolIcon));

    public SymbolIcon() { }

    public SymbolIcon(SymbolRegular symbol, double fontSize = 14, bool filled = false)
    {
        Symbol = symbol;
        FontSize = fontSize;
        Filled = filled;
    }

    public SymbolRegular Symbol { get => (SymbolRegular)GetValue(SymbolProperty); set => SetValue(SymbolProperty, value); }
    /// <summary>
    /// Filled is a plain property here, not a dependency property as in WPF-UI, so a binding or a
    /// style setter cannot target it.
    /// </summary>
    public bool Filled { get; set; }
}

public class Button : System.Windows.Controls.Button
{
    public static readonly DependencyProperty AppearanceProperty =
        DependencyProperty.Register(nameof(Appearance), typeof(ControlAppearance), typeof(Button));
    public static readonly DependencyProperty IconProperty =
        DependencyProperty.Register(nameof(Icon), typeof(IconElement), typeof(Button));

    public ControlAppearance Appearance { get => (ControlAppearance)GetValue(AppearanceProperty); set => SetValue(AppearanceProperty, value); }
    public IconElement? Icon { get => (IconElement?)GetValue(IconProperty); set => SetValue(IconProperty, value); }
}

public class TextBox : System.Windows.Controls.TextBox
{
    public static readonly DependencyProperty PlaceholderTextProperty =
        DependencyProperty.Register(nameof(PlaceholderText), typeof(string), typeof(TextBox), new PropertyMetadata(""));

    public string PlaceholderText { get => (string)GetValue(PlaceholderTextProperty); set => SetValue(PlaceholderTextProperty, value); }
}

public class Card : ContentControl;

public class CardControl : ContentControl
{
    public static readonly DependencyProperty HeaderProperty =
        DependencyProperty.Register(nameof(Header), typeof(object), typeof(CardControl));
    public static readonly DependencyProperty IconProperty =
        DependencyProperty.Register(nameof(Icon), typeof(IconElement), typeof(CardControl));

    public object? Header { get => GetValue(HeaderProperty); set => SetValue(HeaderProperty, value); }
    public IconElement? Icon { get => (IconElement?)GetValue(IconProperty); set => SetValue(IconProperty, value); }
}

public class InfoBar : ContentControl
{
    public static readonly DependencyProperty TitleProperty =
        DependencyProperty.Register(nameof(Title), typeof(string), typeof(InfoBar), new PropertyMetadata(""));
    public static readonly DependencyProperty MessageProperty =
        DependencyProperty.Register(nameof(Message), typeof(string), typeof(InfoBar), new PropertyMetadata(""));
    public static readonly DependencyProperty SeverityProperty =
        DependencyProperty.Register(nameof(Severity), typeof(InfoBarSeverity), typeof(InfoBar));
    public static readonly DependencyProperty IsOpenProperty =
        DependencyProperty.Register(nameof(IsOpen), typeof(bool), typeof(InfoBar));
    public static readonly DependencyProperty IsClosableProperty =
        DependencyProperty.Register(nameof(IsClosable), typeof(bool), typeof(InfoBar), new PropertyMetadata(true));

    public string Title { get => (string)GetValue(TitleProperty); set => SetValue(TitleProperty, value); }
    public string Message { get => (string)GetValue(MessageProperty); set => SetValue(MessageProperty, value); }
    public InfoBarSeverity Severity { get => (InfoBarSeverity)GetValue(SeverityProperty); set => SetValue(SeverityProperty, value); }
    public bool IsOpen { get => (bool)GetValue(IsOpenProperty); set => SetValue(IsOpenProperty, value); }
    public bool IsClosable { get => (bool)GetValue(IsClosableProperty); set => SetValue(IsClosableProperty, value); }
}
