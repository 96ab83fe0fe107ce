namespace NorviRex.App.Services;

/// <summary>The payload of a signed licence token. Times are unix seconds.</summary>
public sealed record LicenseInfo(long UserId, string Hwid, long ValidUntil, long IssuedAt, long? LicenseExpiresAt, string Tier)
{
    public string TierDisplay => string.IsNullOrEmpty(Tier) ? "Standard" : char.ToUpperInvariant(Tier[0]) + Tier[1..];

    /// <summary>No paid-term end.</summary>
    public bool IsLifetime => LicenseExpiresAt is null;

    public DateTimeOffset? ExpiresAt => LicenseExpiresAt is { } end ? DateTimeOffset.FromUnixTimeSeconds(end) : null;
}

public sealed record LicenseResponse(string LicenseToken);

/// <summary>The licence the server holds for the account, as the account page shows it.</summary>
public sealed record LicenseDto(string MaskedKey);
