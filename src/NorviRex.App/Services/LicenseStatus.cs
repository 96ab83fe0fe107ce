namespace NorviRex.App.Services;

/// <summary>Outcome of a licence check.</summary>
public enum LicenseStatus { Valid, NoLicense, WrongDevice, Offline, SessionExpired }
