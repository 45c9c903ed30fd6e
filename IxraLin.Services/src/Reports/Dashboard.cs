using IxraLin.Data;
using IxraLin.Domain;

namespace IxraLin.Services.Reports;

public sealed record DashMoney(decimal Cash, decimal Bank, decimal ToReceive, decimal ToPay);

/// <summary>
/// Job-work and agency counts default to zero, so a three-argument construction stays valid.
/// </summary>
public sealed record DashPending(
    int PurchaseWeighments, int Dispatches, int AgencyWeighments,
    int JobWorkWeighments = 0, int UnbilledJobWork = 0, int UnbilledAgency = 0);

public sealed record DashAgency(string Agency, decimal TakenQtl, decimal GinnedQtl, decimal BalanceQtl, decimal Percent);

public sealed record DashDay(DateOnly Date, decimal PurchaseQtl, decimal SalesQtl, decimal GinnedQtl = 0);

/// <summary>
/// Month and Money are null when the role may not see them, and Held and Bales default to null,
/// so readers must check them before use.
/// </summary>
public sealed record Dashboard(DashToday Today, DashMonth? Month,
    IReadOnlyList<DashStock> Stock, DashMoney? Money, DashPending Pending,
    IReadOnlyList<DashAgency> Agencies, IReadOnlyList<DashDay> Days,
    IReadOnlyList<DashStock>? Held = null,
    DashBales? Bales = null);
