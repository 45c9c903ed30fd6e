using IxraLin.Services.Core;

namespace IxraLin.Services.Agency;

public partial class AgencyService
{
    // Other names for the primary constructor's licence parameter, used by the save methods.
    private ILicenseGuard guard => license;
    private ILicenseGuard eae => license;
    private ILicenseGuard _guard => license;
}
