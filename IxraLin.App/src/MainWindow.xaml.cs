using System.Windows;
using System.Windows.Controls;
using IxraLin.App.Views.Pages;

namespace IxraLin.App;

public partial class MainWindow : Window
{
    /// <summary>The pages by navigation key. Home's gate, accounts and stock cards open the reports of their group.</summary>
    private static readonly Dictionary<string, Func<UserControl>> Pages = new()
    {
        ["home"] = () => new HomePage(),
        ["purchase"] = () => new SysalorPurchasePage(),
        ["ginning"] = () => new GinningPage(),
        ["bales"] = () => new BalesPage(),
        ["jobwork"] = () => new JobWorkPage(),
        ["agency"] = () => new AgencyPage(),
        ["sales"] = () => new SalesPage(),
        ["ginningsettings"] = () => new GinningSettingsPage(),
        ["reports"] = () => new ReportsPage(),
        ["accounts"] = () => new ReportsPage("Accounts"),
        ["stock"] = () => new ReportsPage("Stock"),
        ["gate"] = () => new ReportsPage("Gate & weighbridge"),
        ["masters"] = () => new MastersPage(),
    };

    /// <summary>A page is made on its first visit and kept; its Loaded start runs again on every visit and clears its form.</summary>
    private readonly Dictionary<string, UserControl> _open = [];

    public MainWindow()
    {
        InitializeComponent();
        Navigate("home");
    }

    /// <summary>Shows the page for a key; a key with no page leaves the current one in view.</summary>
    public void Navigate(string key)
    {
        if (!Pages.TryGetValue(key, out var make)) return;
        if (!_open.TryGetValue(key, out var page)) _open[key] = page = make();
        PageHost.Content = page;
    }

    private void Nav_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { Tag: string key }) Navigate(key);
    }
}
