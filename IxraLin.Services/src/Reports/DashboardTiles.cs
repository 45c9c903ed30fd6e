namespace IxraLin.Services.Reports;

// ---------- Today ----------
public sealed record DashToday(
    int VehiclesInside, int Weighments, decimal WeighedQtl,
    int PurchaseBills, decimal PurchaseQtl, decimal PurchaseAmount,
    int SalesInvoices, decimal SalesQtl, decimal SalesAmount,
    decimal MilledQtl, decimal LintQtl, decimal SeedQtl = 0);

// ---------- This month ----------
public sealed record DashMonth(
    decimal PurchaseQtl, decimal PurchaseAmount,
    decimal SalesQtl, decimal SalesAmount,
    decimal MilledQtl, decimal? OutturnPercent, decimal? SeedPercent = null,
    int BalesPressed = 0);

// ---------- Bales ----------
public sealed record DashBales(
    int PressedToday, decimal PressedTodayQtl,
    int OwnInStock,   decimal OwnQtl,
    int JobWorkInStock,
    int AgencyInStock);

// ---------- Stock ----------
public sealed record DashStock(string Label, decimal Qtl, int Bags);
