using IxraLin.Domain;

namespace IxraLin.Services.Core;

/// <summary>The logged-in user as every service call sees it: whose data, which branch, what they may do.</summary>
public sealed record SessionInfo(long UserId, long CompanyId, long BranchId, string FullName, IReadOnlyList<string> Permissions)
{
    public bool Has(string permission) => Permissions.Contains(permission);
}

/// <summary>Holds the session of whoever logged in on this PC.</summary>
public sealed class UserSession
{
    public SessionInfo? Current { get; set; }

    public SessionInfo Require() => Current ?? throw new BusinessRuleException("Please log in first.");
}

/// <summary>Marks a service that makes a module's documents.</summary>
public interface IModuleService;
