/*
 * Licensing contracts: a machine fingerprint source, the results of a license check, and online
 * activation states.
 */
namespace IxraLin.Services.Licensing;

public interface IMachineFingerprintProvider
{
    MachineFingerprint GetFingerprint();
}

public enum LicenseStatus
{
    Valid, NotActivated, Invalid, WrongProduct, HardwareMismatch, ClockTampered, Expired, PaymentLocked
}

public enum OnlineActivationStatus
{
    Pending, Approved, Rejected, NotFound
}
