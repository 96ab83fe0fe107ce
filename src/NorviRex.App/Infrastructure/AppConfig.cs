using System.IO;
using System.Text.Json;

namespace NorviRex.App.Infrastructure;

/// <summary>The app's settings from appsettings.json beside the exe: the server and the links it opens.</summary>
public sealed class AppConfig
{
    public string ApiBaseUrl { get; init; } = "";

    /// <summary>The public key that licence tokens are verified with (base64 SubjectPublicKeyInfo).</summary>
    public string LicensePublicKey { get; init; } = "";

    public string TermsUrl { get; init; } = "";
    public string PrivacyUrl { get; init; } = "";
    public string SupportUrl { get; init; } = "";

    public static AppConfig Load() =>
        JsonSerializer.Deserialize<AppConfig>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "appsettings.json"))) ?? new AppConfig();
}
