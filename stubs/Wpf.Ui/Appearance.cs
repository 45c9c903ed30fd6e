// Part of the stand-in for the WPF-UI package (see Controls.cs): only what IxraLin.App uses.
namespace Wpf.Ui.Appearance;

public enum ApplicationTheme { Light }
