namespace NorviRex.Core.Tweaks.Actions;

/// <summary>A service's startup type, as the registry's <c>Start</c> value stores it.</summary>
public enum ServiceStartType
{
    /// <summary>
    /// These numbers are the stored Start values. They must not be renumbered.
    /// </summary>
    Automatic = 2,
    Manual = 3,
    Disabled = 4,
}
