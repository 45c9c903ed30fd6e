namespace IxraLin.Services.Weighing;

/// <summary>
/// Auto is the first member, so it is the default(CaptureMode) value.
/// </summary>
public enum CaptureMode { Auto, Manual, PreTare }

/// <summary>Which side of a Sysalor In/Out session an entry belongs to.</summary>
public enum WeighSide { Gross, Tare }
