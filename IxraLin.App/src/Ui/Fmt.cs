using System.Globalization;

namespace IxraLin.App.Ui;

public static class Fmt
{
    /// <summary>A stored date (yyyy-MM-dd) as the mill writes it, dd-MM-yyyy; other text is shown as it is.</summary>
    public static string Date(string? isoDate) =>
        DateOnly.TryParseExact(isoDate, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
            ? d.ToString("dd-MM-yyyy", CultureInfo.InvariantCulture)
            : isoDate ?? "";
}
