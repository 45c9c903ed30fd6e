using IxraLin.Data;
using IxraLin.Services.Core;
using IxraLin.Services.Infrastructure;

namespace IxraLin.Services.JobWork;

public partial class JobWorkService
{
    // The pieces of this class were written against other names for the constructor's fields.
    private SqliteConnectionFactory dfb => _db;
    private SqliteConnectionFactory db => _db;
    private SqliteConnectionFactory _connections => _db;
    private SqliteConnectionFactory _factory => _db;
    private NumberingService sequences => _numbering;
    private NumberingService numbers => _numbering;
    private NumberingService _numbers => _numbering;
    private AuditService audit => _audit;
    private AuditService _auditor => _audit;
    private ILicenseGuard gate => _license;
    private ILicenseGuard guard => _license;
    private ILicenseGuard _access => _license;
    private IClock clock => _clock;
}
