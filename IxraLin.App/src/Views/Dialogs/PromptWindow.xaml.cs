using System.Globalization;
using System.Windows;

namespace IxraLin.App.Views.Dialogs;

/// <summary>Asks why (and, for a re-weigh, the new kg) before a cancel or a change goes ahead.</summary>
public partial class PromptWindow : Window
{
    private readonly bool _askKg;

    public PromptWindow(string title, string message, string okText) : this(title, message, okText, false, null) { }

    public PromptWindow(string title, string message, string okText, bool askKg, decimal? kg)
    {
        InitializeComponent();
        Title = title;
        MessageText.Text = message;
        OkButton.Content = okText;
        _askKg = askKg;
        if (askKg)
        {
            KgPanel.Visibility = Visibility.Visible;
            KgBox.Text = kg?.ToString("0.###", CultureInfo.InvariantCulture) ?? "";
        }
        Loaded += (_, _) => (askKg ? KgBox : ReasonBox).Focus();
    }

    /// <summary>The reason typed, passed on to the service.</summary>
    public string Reason => ReasonBox.Text.Trim();

    /// <summary>The kg typed in the kg form; null in the plain form.</summary>
    public decimal? Kg { get; private set; }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        if (_askKg)
        {
            if (!decimal.TryParse(KgBox.Text.Trim().Replace(",", ""), NumberStyles.Number, CultureInfo.InvariantCulture, out var kg) || kg <= 0)
            {
                ErrorText.Text = "Enter the weight in kg.";
                return;
            }
            Kg = kg;
        }
        if (Reason.Length == 0)
        {
            ErrorText.Text = "Enter the reason.";
            return;
        }
        DialogResult = true;
    }
}
