/*
 * Keeps the app's licence state by getting signed tokens from the server, checking them locally
 * against an ECDSA public key, caching accepted tokens in a secure file, and publishing the result
 * through Current and the Changed event. EnsureAsync, ActivateAsync and ResetDeviceAsync post to
 * the server and pass any returned token to Accept, which verifies it, stores it and sets Current.
 * EnsureAsync uses the cached token only when the refresh fails with a network error, and
 * otherwise clears Current when no token is accepted.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using NorviRex.App.Infrastructure;
using NorviRex.Core;
using NorviRex.Core.Logging;

namespace NorviRex.App.Services;

public sealed class LicenseService
{
    private readonly ApiClient _api;
    private readonly AppConfig _config;

    public LicenseService(ApiClient api, AppConfig config)
    {
        _api = api;
        _config = config;
    }

    public LicenseInfo? Current { get; private set; }

    public event Action? Changed;

    /// <summary>Re-verifies the cached licence token against the server.</summary>
    public async Task<(LicenseStatus Status, string? Message)> EnsureAsync(long userId)
    {
        var cachedToken = SecureFile.Read(Paths.LicenseFile);
        // The cached token is verified before the request, so device binding and expiry are judged
        // as of now.
        var cached = cachedToken != null ? Verify(cachedToken) : null;
        // A token for a different user is dropped so it cannot serve as the offline fallback
        // below.
        if (cached != null && cached.UserId != userId)
        {
            cached = null;
        }

        var r = await _api.PostAsync<LicenseResponse>("api/license/refresh", new { hwid = DeviceId.Current });
        // Accept has already stored the token and set Current, so nothing else is needed here.
        if (r.Success && r.Data != null && Accept(r.Data.LicenseToken))
        {
            return (LicenseStatus.Valid, null);
        }

        // Server unreachable and we already hold a token signed earlier.
        if (r.IsNetworkError && cached != null)
        {
            SetCurrent(cached);
            return (LicenseStatus.Valid, null);
        }

        SetCurrent(null);

        // A null status means no HTTP response arrived, and at this point there is no usable
        // cached token either.
        return r.Status switch
        {
            HttpStatusCode.Unauthorized => (LicenseStatus.SessionExpired, r.Error),
            HttpStatusCode.Forbidden => (LicenseStatus.WrongDevice, r.Error),
            null => (LicenseStatus.Offline, "NorviRex needs to connect once to verify your license."),
            _ => (LicenseStatus.NoLicense, r.Error)
        };
    }

    /// <summary>Returns null on success, otherwise an error message for the UI.</summary>
    public async Task<string?> ActivateAsync(string key)
    {
        var r = await _api.PostAsync<LicenseResponse>("api/license/activate", new
        {
            key,
            hwid = DeviceId.Current
        });

        if (!r.Success || r.Data == null)
        {
            return r.Error;
        }

        return Accept(r.Data.LicenseToken)
            ? null
            : "The server returned a license this app couldn't verify. Please contact support.";
    }

    /// <summary>Frees this device's seat.</summary>
    public async Task<string?> ResetDeviceAsync()
    {
        var reset = await _api.PostAsync<LicenseDto>("api/license/reset-hwid");
        if (!reset.Success)
        {
            return reset.Error;
        }

        // The refresh result does not affect the return value; once the reset succeeds, the method
        // returns null.
        var refresh = await _api.PostAsync<LicenseResponse>("api/license/refresh", new { hwid = DeviceId.Current });
        if (refresh.Success && refresh.Data != null)
        {
            Accept(refresh.Data.LicenseToken);
        }

        return null;
    }

    public void Clear()
    {
        SecureFile.Delete(Paths.LicenseFile);
        SetCurrent(null);
    }

    private bool Accept(string? token)
    {
        var info = Verify(token);
        if (info == null)
        {
            return false;
        }
        // Verify returned info, so the token is non-null here. The file is written before
        // SetCurrent, so Changed handlers already see the stored token.
        SecureFile.Write(Paths.LicenseFile, token!);
        SetCurrent(info);
        return true;
    }

    private void SetCurrent(LicenseInfo? info)
    {
        Current = info;
        Changed?.Invoke();
    }

    /// <summary>
    /// Checks the signature, the device binding and expiry. A token is a payload.signature pair,
    /// both base64url, signed with the private key on the server.
    /// </summary>
    private LicenseInfo? Verify(string? token)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(_config.LicensePublicKey))
            {
                Log.Error("LicensePublicKey is not configured in appsettings.json");
                return null;
            }

            var parts = token!.Split('.');
            if (parts.Length != 2)
            {
                return null;
            }

            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(_config.LicensePublicKey), out _);
            // The signature covers the ASCII bytes of the still-encoded payload text, not the
            // decoded JSON.
            if (!ecdsa.VerifyData(Encoding.ASCII.GetBytes(parts[0]), FromBase64Url(parts[1]), HashAlgorithmName.SHA256))
            {
                Log.Warn("License signature invalid");
                return null;
            }

            var info = JsonSerializer.Deserialize<LicenseInfo>(FromBase64Url(parts[0]), Json);
            if (info == null)
            {
                return null;
            }
            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // The token is bound to one device; a token issued for another hardware id is
            // rejected.
            if (info.Hwid != DeviceId.Current)
            {
                return null;
            }
            // Both values are Unix seconds; a token is already invalid at the exact second
            // ValidUntil equals now.
            if (info.ValidUntil <= now)
            {
                return null;
            }
            // Licence key's own paid-term end. Tokens without this claim skip the check.
            if (info.LicenseExpiresAt is { } paidTermEnd && paidTermEnd <= now)
            {
                return null;
            }
            // Reject tokens issued more than five minutes in the future.
            if (info.IssuedAt > now + 300)
            {
                return null;
            }
            return info;
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException or JsonException)
        {
            Log.Warn("License verification failed: " + ex.Message);
            return null;
        }
    }

    private static byte[] FromBase64Url(string s)
    {
        var x = s.Replace('-', '+').Replace('_', '/');
        // Restores the '=' padding: a length of 6 gets (4 - 2) % 4 = 2 pad characters, and a
        // length of 8 gets 0.
        return Convert.FromBase64String(x.PadRight(x.Length + (4 - x.Length % 4) % 4, '='));
    }

    /// <summary>
    /// Web defaults give camelCase, case-insensitive property matching for the payload JSON.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
}
