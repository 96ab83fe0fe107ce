using System.Net;
using System.Text.Json;
using NorviRex.App.Infrastructure;
using NorviRex.Core;

namespace NorviRex.App.Services;

public sealed record MeResponse(UserDto User, LicenseDto? License);

/// <summary>
/// The signed-in account. The session (token and user) is kept encrypted with <see cref="SecureFile"/>,
/// so a restart, or a start without internet, keeps the user signed in.
/// </summary>
public sealed class AuthService
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly ApiClient _api;

    public AuthService(ApiClient api) => _api = api;

    public UserDto? User { get; private set; }
    public LicenseDto? ServerLicense { get; private set; }

    public event Action? Changed;

    public async Task<bool> TryRestoreAsync()
    {
        var saved = SecureFile.Read(Paths.SessionFile);
        var session = saved is null ? null : JsonSerializer.Deserialize<AuthResponse>(saved, Json);
        if (session is null) return false;

        _api.BearerToken = session.Token;
        User = session.User;
        var me = await _api.GetAsync<MeResponse>("api/auth/me");
        if (me.Status == HttpStatusCode.Unauthorized)
        {
            await LogoutAsync();
            return false;
        }
        if (me.Success && me.Data is not null) Set(me.Data.User, me.Data.License);
        return true;
    }

    /// <summary>Null on success, otherwise the error text for the UI.</summary>
    public async Task<string?> LoginAsync(string login, string password) =>
        Accept(await _api.PostAsync<AuthResponse>("api/auth/login", new { login, password }));

    public async Task<string?> RegisterAsync(string email, string username, string password) =>
        Accept(await _api.PostAsync<AuthResponse>("api/auth/register", new { email, username, password }));

    public async Task LogoutAsync()
    {
        if (_api.BearerToken is not null) await _api.PostAsync<object>("api/auth/logout");
        _api.BearerToken = null;
        SecureFile.Delete(Paths.SessionFile);
        Set(null, null);
    }

    public async Task RefreshProfileAsync()
    {
        var me = await _api.GetAsync<MeResponse>("api/auth/me");
        if (me.Success && me.Data is not null) Set(me.Data.User, me.Data.License);
    }

    private string? Accept(ApiResult<AuthResponse> result)
    {
        if (!result.Success || result.Data is null) return result.Error ?? "Something went wrong. Please try again.";
        SecureFile.Write(Paths.SessionFile, JsonSerializer.Serialize(result.Data, Json));
        _api.BearerToken = result.Data.Token;
        Set(result.Data.User, null);
        return null;
    }

    private void Set(UserDto? user, LicenseDto? license)
    {
        User = user;
        ServerLicense = license;
        Changed?.Invoke();
    }
}
