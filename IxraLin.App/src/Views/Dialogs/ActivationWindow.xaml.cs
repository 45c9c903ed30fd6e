using System.IO;
using System.Windows;
using IxraLin.Domain;
using IxraLin.Services.Licensing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;

namespace IxraLin.App.Views.Dialogs;

/// <summary>Shows the licence state and takes a licence file in; true once a licence that allows work is kept.</summary>
public partial class ActivationWindow : Window
{
    public ActivationWindow(LicenseCheck state)
    {
        InitializeComponent();
        MachineIdBox.Text = App.Services.GetRequiredService<IMachineFingerprintProvider>().GetFingerprint().Hash;
        ShowState(state);
    }

    private void ShowState(LicenseCheck state)
    {
        StatusText.Text = state.AllowsTransactions ? "Licensed" : "Read-only mode";
        MessageText.Text = state.Message;
        LicenseText.Text = state.License is { } li ? $"{li.CustomerName} · until {li.ExpiresOn:dd-MM-yyyy}" : "";
    }

    private void Choose_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Title = "Licence file", Filter = "Licence file (*.lic)|*.lic|All files|*.*" };
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            // LicenseService checks the file as it checks the installed one, and keeps it only if it verifies.
            var state = App.Services.GetRequiredService<LicenseService>().Install(File.ReadAllText(dialog.FileName));
            ShowState(state);
            if (state.AllowsTransactions) DialogResult = true;
        }
        catch (BusinessRuleException ex) { MessageText.Text = ex.Message; }
    }
}
