using System.Collections.Generic;

namespace IxraLin.Services.JobWork;

/// <summary>Inputs for building one job-work bill.</summary>
public sealed record JobBillInput(
    long PartyId,
    IReadOnlyList<long> GinningBatchIds,
    IReadOnlyList<long> PressingIds,
    decimal GinningRatePerQtl,
    decimal PressingRatePerBale,
    decimal OtherCharges,
    string OtherNote,
    decimal GstPercent,
    decimal SeedKg,
    decimal SeedRatePerQtl,
    string Remarks);
