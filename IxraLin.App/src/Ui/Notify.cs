using System.Windows;

namespace IxraLin.App.Ui;

/// <summary>Messages to the operator, as plain message boxes.</summary>
public static class Notify
{
    public static void Error(string message, string? title = null) =>
        MessageBox.Show(message, title ?? "IxraLin", MessageBoxButton.OK, MessageBoxImage.Error);

    public static void Success(string message, string? title = null) =>
        MessageBox.Show(message, title ?? "IxraLin", MessageBoxButton.OK, MessageBoxImage.Information);

    public static void Info(string message) =>
        MessageBox.Show(message, "IxraLin", MessageBoxButton.OK, MessageBoxImage.Information);

    /// <summary>
    /// True when the operator answers Yes. Every caller asks a yes/no question; a message box cannot
    /// relabel its buttons, so <paramref name="okText"/> is what Yes stands for and is not shown.
    /// </summary>
    public static Task<bool> ConfirmAsync(string title, string message, string okText) =>
        Task.FromResult(MessageBox.Show(message, title, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes);
}
