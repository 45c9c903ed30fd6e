// TEMPORARY: a service member that a page calls and that 002_IxraLinServices does not have yet (the
// sales issue, M9). It has the meaning the page reads into it. Delete this file once the real member
// lands.
namespace IxraLin.Services.Sales;

public static class PendingSalesMembers
{
    extension(EwayInfo e)
    {
        /// <summary>True when any e-way field other than the date is filled.</summary>
        public bool Any => e.BillNo is not null || e.TransporterName is not null || e.TransporterId is not null
            || e.LrNo is not null || e.DistanceKm is not null;
    }
}
