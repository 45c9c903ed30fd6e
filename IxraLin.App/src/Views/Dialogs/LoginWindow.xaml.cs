using System.Windows;
using IxraLin.Domain;
using IxraLin.Services.Core;
using Microsoft.Extensions.DependencyInjection;
using Serilog;

namespace IxraLin.App.Views.Dialogs;

/// <summary>Logs a user in and puts the session where every page reads it.</summary>
public partial class LoginWindow : Window
{
    public LoginWindow()
    {
        InitializeComponent();
        Loaded += (_, _) => UserBox.Focus();
    }

    private async void Login_Click(object sender, RoutedEventArgs e)
    {
        ErrorText.Text = "";
        // Disabled while the call runs, so Enter pressed twice logs in once.
        LoginButton.IsEnabled = false;
        try
        {
            var (outcome, session) = await App.Services.GetRequiredService<AuthService>().LoginAsync(UserBox.Text.Trim(), PasswordBox.Password);
            // A successful login has already put the session in UserSession (on a client, the proxy does it).
            if (outcome == LoginOutcome.Success && session is not null)
            {
                DialogResult = true;
                return;
            }
            ErrorText.Text = outcome switch
            {
                LoginOutcome.InvalidCredentials => "Wrong user name or password.",
                LoginOutcome.Inactive => "This user is deactivated.",
                _ => "Login refused: " + outcome + ".",
            };
        }
        catch (BusinessRuleException ex) { ErrorText.Text = ex.Message; }
        catch (Exception ex)
        {
            Log.Error(ex, "Login");
            ErrorText.Text = ex.Message;
        }
        finally { LoginButton.IsEnabled = true; }
    }
}
