// Part of the stand-in for the WPF-UI package (see Controls.cs): only what IxraLin.App uses.
using System.Windows;
using System.Windows.Markup;
using Wpf.Ui.Appearance;
using Wpf.Ui.Controls;

namespace Wpf.Ui.Markup;

/// <summary><c>{ui:SymbolIcon Print24}</c> in XAML.</summary>
[MarkupExtensionReturnType(typeof(SymbolIcon))]
public class SymbolIconExtension(SymbolRegular symbol) : MarkupExtension
{
    public override object ProvideValue(IServiceProvider serviceProvider) => new SymbolIcon(symbol);
}

/// <summary>The theme's brushes; only the one the app reads by key.</summary>
public class ThemesDictionary : ResourceDictionary
{
    public ThemesDictionary() =>
        this["TextFillColorSecondaryBrush"] = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(96, 96, 96));

    public ApplicationTheme Theme { get; set; }
}

/// <summary>The controls' styles; the stand-in's controls keep WPF's own.</summary>
public class ControlsDictionary : ResourceDictionary;
