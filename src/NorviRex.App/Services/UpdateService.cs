namespace NorviRex.App.Services;

public sealed record UpdateInfo(string Version, string DownloadUrl);

/// <summary>Asks the server for the newest version of NorviRex.</summary>
public sealed class UpdateService
{
    private readonly ApiClient _api;

    public UpdateService(ApiClient api) => _api = api;

    public static Version Current { get; } = typeof(UpdateService).Assembly.GetName().Version ?? new Version(1, 0, 0, 0);

    /// <summary>The newer version the server offers, or null.</summary>
    public UpdateInfo? Available { get; private set; }

    public event Action? Changed;

    /// <summary>True when the server's version is newer than this one.</summary>
    public async Task<bool> CheckAsync()
    {
        var result = await _api.GetAsync<UpdateInfo>("api/app/version");
        // A failed call, a missing body or an unparsable version returns early: Available keeps
        // its old value and Changed is not raised.
        if (!result.Success || result.Data is null || !Version.TryParse(result.Data.Version, out var latest)) return false;

        // An equal or older server version clears Available.
        Available = latest > Current ? result.Data : null;
        Changed?.Invoke();
        return Available is not null;
    }
}
