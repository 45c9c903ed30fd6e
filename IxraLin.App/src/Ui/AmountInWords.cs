namespace IxraLin.App.Ui;

public static class AmountInWords
{
    private static readonly string[] Ones =
    [
        "", "One", "Two", "Three", "Four", "Five", "Six", "Seven", "Eight", "Nine", "Ten", "Eleven", "Twelve",
        "Thirteen", "Fourteen", "Fifteen", "Sixteen", "Seventeen", "Eighteen", "Nineteen",
    ];
    private static readonly string[] Tens = ["", "", "Twenty", "Thirty", "Forty", "Fifty", "Sixty", "Seventy", "Eighty", "Ninety"];

    /// <summary>
    /// A rupee amount in words the Indian way, for bills: 12,34,567 gives "Twelve Lakh Thirty Four
    /// Thousand Five Hundred Sixty Seven".
    /// </summary>
    public static string Words(long rupees)
    {
        if (rupees == 0) return "Zero";
        if (rupees < 0) return "Minus " + Words(-rupees);
        var parts = new List<string>();
        // Crores can run past 99, so they are spelt out whole in front.
        if (rupees >= 1_00_00_000) { parts.Add(Words(rupees / 1_00_00_000) + " Crore"); rupees %= 1_00_00_000; }
        if (rupees >= 1_00_000) { parts.Add(Below100(rupees / 1_00_000) + " Lakh"); rupees %= 1_00_000; }
        if (rupees >= 1_000) { parts.Add(Below100(rupees / 1_000) + " Thousand"); rupees %= 1_000; }
        if (rupees >= 100) { parts.Add(Ones[rupees / 100] + " Hundred"); rupees %= 100; }
        if (rupees > 0) parts.Add(Below100(rupees));
        return string.Join(" ", parts);
    }

    private static string Below100(long n) => n < 20 ? Ones[n] : (Tens[n / 10] + " " + Ones[n % 10]).TrimEnd();
}
