using IxraLin.Services.Core;

namespace IxraLin.Services.JobWork;

public partial class JobWorkService
{
    // Other names for the licence field, used by the save methods.
    private ILicenseGuard gate => _license;
    private ILicenseGuard guard => _license;
    private ILicenseGuard _access => _license;
}
