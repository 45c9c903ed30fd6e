// Part of the stand-in for the WPF-UI package (see Controls.cs): only what 001_IxraLinApp uses.
namespace Wpf.Ui.Appearance;

public enum ApplicationTheme { Light }
