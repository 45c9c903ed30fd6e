using IxraLin.Data;
using IxraLin.Services.Core;
using IxraLin.Services.Ginning;
using IxraLin.Services.Infrastructure;

namespace IxraLin.Services.Agency;

public partial class AgencyService
{
    // The pieces of this class were written against other names for the primary constructor's parameters.
    private SqliteConnectionFactory dzz => db;
    private SqliteConnectionFactory _uow => db;
    private NumberingService docs => numbering;
    private NumberingService eaa => numbering;
    private NumberingService _series => numbering;
    private AuditService events => audit;
    private AuditService eab => audit;
    private AuditService _audit => audit;
    private GinningSettingsService ead => settings;
    private ILicenseGuard guard => license;
    private ILicenseGuard eae => license;
    private ILicenseGuard _guard => license;
    private IClock time => clock;
    private IClock eaf => clock;
    private IClock _clock => clock;
}
