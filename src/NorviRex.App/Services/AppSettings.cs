using System.IO;
using System.Text.Json;
using NorviRex.Core;
using NorviRex.Core.Logging;
using NorviRex.Core.Performance;

namespace NorviRex.App.Services;

/// <summary>The user's choices, kept as JSON in the data folder.</summary>
public sealed class AppSettings
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    public string? LastLogin { get; set; }
    public bool OnboardingCompleted { get; set; }
    public bool RestorePointBeforeProfiles { get; set; } = true;
    public bool BoosterAutoStart { get; set; }
    public BoosterOptions Booster { get; set; } = new();

    public static AppSettings Load()
    {
        try
        {
            if (File.Exists(Paths.SettingsFile))
                return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(Paths.SettingsFile), Json) ?? new AppSettings();
        }
        catch (Exception ex) when (ex is JsonException or IOException)
        {
            Log.Warn($"Settings unreadable, using defaults: {ex.Message}");
        }
        return new AppSettings();
    }

    public void Save()
    {
        try
        {
            File.WriteAllText(Paths.SettingsFile, JsonSerializer.Serialize(this, Json));
        }
        catch (IOException ex)
        {
            Log.Error("Saving settings failed", ex);
        }
    }
}
