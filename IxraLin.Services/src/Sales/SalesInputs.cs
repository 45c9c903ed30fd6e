/*
 * Records that carry sales data: a stock row that can be sold with its display text, the lines and
 * optional e-way details of an invoice, and the invoice itself with its Id and RowVersion.
 */
using System.Text.Json;
using Dapper;

namespace IxraLin.Services.Sales;

public sealed record SaleableStock(long ItemId, string ItemName, long? VarietyId, string? VarietyName,
    long GodownId, string GodownName, int Bags, decimal Kg)
{
    /// <summary>
    /// The format #,##0.### groups thousands and keeps up to three decimals, so 1234.5 kg shows as
    /// 1,234.5 kg; when VarietyName is null its part is left out.
    /// </summary>
    public string Display =>
        $"{ItemName}{(VarietyName is null ? "" : " · " + VarietyName)}  ·  {GodownName}  ·  {Kg:#,##0.###} kg";
}

public sealed record SalesLineInput(
    long ItemId,
    long? VarietyId,
    long GodownId,
    int Bags,
    decimal Kg,
    decimal RatePerQtl,
    IReadOnlyList<long>? BaleIds = null,
    decimal RateBasisKg = 100m);

public sealed record EwayInfo(string? BillNo, DateOnly? BillDate, string? TransporterName,
    string? TransporterId, string? LrNo, int? DistanceKm)
{
    /// <summary>Any field but the date is set: the same fields that decide, on loading, whether an invoice has e-way details.</summary>
    public bool Any => BillNo is not null || TransporterName is not null || TransporterId is not null || LrNo is not null || DistanceKm is not null;
}

public sealed record SalesInvoiceInput(
    long Id,
    long RowVersion,
    long CustomerId,
    long? WeighmentId,
    string? VehicleNumber,
    string? Remarks,
    IReadOnlyList<SalesLineInput> Lines,
    EwayInfo? Eway = null);
