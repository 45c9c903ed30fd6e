namespace IxraLin.Services.Weighing;

/// <summary>Gate entries and weighbridge weighments.</summary>
public class GateWeighmentService
{
    /// <summary>Upper case, with spaces and hyphens removed: "ap 12-ab 1234" becomes AP12AB1234.</summary>
    public static string NormaliseVehicle(string vehicle) => vehicle.Replace(" ", "").Replace("-", "").ToUpperInvariant();
}

// Named among the remote services; none of their members is called yet.
public class WeighbridgeAdminService;
public class CameraAdminService;
public class PrintProfileService;
