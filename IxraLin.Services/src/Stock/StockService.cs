namespace IxraLin.Services.Stock;

/// <summary>Named among the remote services; none of its members is called yet.</summary>
public class StockService;
