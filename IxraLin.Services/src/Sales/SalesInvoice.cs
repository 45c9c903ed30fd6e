namespace IxraLin.Services.Sales;

/// <summary>A sales invoice.</summary>
public sealed record SalesInvoice(long Id, string InvoiceNo, string InvoiceDate, string Status,
    long CustomerId, string CustomerName, string CustomerAddress, string CustomerGstin,
    string PlaceOfSupply, bool InterState, long? WeighmentId, string SlipNo, string VehicleNumber,
    long TaxableP, long CgstP, long SgstP, long IgstP, long RoundOffP, long TotalP,
    string Remarks, string CancelReason, long RowVersion, IReadOnlyList<SalesLineRow> Lines,
    EwayInfo? Eway = null);
