/*
 * Stores each applied tweak's original values as one indented JSON file in a single folder, named
 * after the tweak id, and reads those files back. Save replaces any file that has the same id. Get
 * and All both go through Read, which turns a missing, unparsable or unreadable file into null and
 * logs a warning. As a result All skips bad files and lists the remaining backups newest first.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using NorviRex.Core.Logging;

namespace NorviRex.Core.Engine;

/// <summary>The original values of one applied tweak, one snapshot for each of its actions.</summary>
public sealed record TweakBackup(string TweakId, string Title, DateTimeOffset CreatedAt, IReadOnlyList<JsonNode> Snapshots);

/// <summary>Keeps one JSON file a tweak with what it changed, so every change can be put back.</summary>
public sealed class BackupStore
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    private readonly string _folder;

    public BackupStore(string folder) => _folder = folder;

    /// <summary>
    /// A folder that does not exist yet gives an empty list instead of an exception from
    /// enumeration.
    /// </summary>
    public IReadOnlyList<TweakBackup> All() =>
        Directory.Exists(_folder)
            ? Directory.EnumerateFiles(_folder, "*.json").Select(Read).OfType<TweakBackup>()
                .OrderByDescending(b => b.CreatedAt).ToList()
            : [];

    public TweakBackup? Get(string tweakId) => Read(FileOf(tweakId));

    public void Save(TweakBackup backup)
    {
        Directory.CreateDirectory(_folder);
        File.WriteAllText(FileOf(backup.TweakId), JsonSerializer.Serialize(backup, Json));
    }

    public void Delete(string tweakId) => File.Delete(FileOf(tweakId));

    /// <summary>
    /// The id is used directly as the file name, so the id "game-mode" maps to game-mode.json in
    /// the folder.
    /// </summary>
    private string FileOf(string tweakId) => Path.Combine(_folder, tweakId + ".json");

    private static TweakBackup? Read(string file)
    {
        if (!File.Exists(file))
        {
            return null;
        }
        try
        {
            return JsonSerializer.Deserialize<TweakBackup>(File.ReadAllText(file), Json);
        }
        catch (Exception ex) when (ex is JsonException or IOException)
        {
            Log.Warn($"Unreadable backup {file}: {ex.Message}");
            return null;
        }
    }
}
