using System.Text.Json.Nodes;

namespace NorviRex.Core.Tweaks;

/// <summary>One reversible change of a tweak: it can say what it does, whether it is in place, and capture and restore the original.</summary>
public interface ITweakAction
{
    string Describe();
    bool IsApplied();
    JsonNode Capture();
    void Apply();
    /// <summary>
    /// The snapshot may have round-tripped through a backup file, so Capture's JSON must be enough
    /// for Restore.
    /// </summary>
    void Restore(JsonNode snapshot);
}
