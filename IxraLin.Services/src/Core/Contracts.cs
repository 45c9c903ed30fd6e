/*
 * Service contracts: a license gate for transactions and the weighbridge count, login results, and
 * setting scope levels.
 */
using IxraLin.Domain;

namespace IxraLin.Services.Core;

public interface ILicenseGuard
{
    void EnsureTransactionsAllowed(); // License Locked / Payment Locked
    int MaxWeighbridges { get; }
}

public enum LoginOutcome
{
    Success, InvalidCredentials, Locked, Inactive, NoBranchAccess, MustChangePassword
}

public enum SettingScope
{
    Global = 0, Company = 1, Branch = 2, Machine = 3
}
