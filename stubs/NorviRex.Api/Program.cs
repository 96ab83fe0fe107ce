// Stand-in for the NorviRex server. Accounts and sessions live in memory with hashed passwords;
// the licence calls always refuse, so the app stays on its licence screen; news comes from news.json
// and the version from appsettings.json.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
var app = builder.Build();

var accounts = new ConcurrentDictionary<long, Account>();
var sessions = new ConcurrentDictionary<string, long>();
long nextId = 0;

IResult Error(int status, string text) => Results.Json(new { error = text }, statusCode: status);

Account? SignedIn(HttpRequest request) =>
    request.Headers.Authorization.ToString() is var header && header.StartsWith("Bearer ")
    && sessions.TryGetValue(header["Bearer ".Length..], out long id) ? accounts[id] : null;

IResult Session(Account account)
{
    var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
    sessions[token] = account.Id;
    return Results.Ok(new { token, user = account.Dto });
}

app.MapPost("/api/auth/register", (RegisterRequest r) =>
{
    if (string.IsNullOrWhiteSpace(r.Email) || string.IsNullOrWhiteSpace(r.Username) || string.IsNullOrEmpty(r.Password))
        return Error(400, "Please fill in every field.");
    lock (accounts)
    {
        if (accounts.Values.Any(a => a.Matches(r.Email) || a.Matches(r.Username)))
            return Error(409, "That email or username is already registered.");
        var salt = RandomNumberGenerator.GetBytes(16);
        var account = new Account(Interlocked.Increment(ref nextId), r.Email, r.Username,
            DateTimeOffset.UtcNow.ToUnixTimeSeconds(), salt, Account.Hash(r.Password, salt));
        accounts[account.Id] = account;
        return Session(account);
    }
});

app.MapPost("/api/auth/login", (LoginRequest r) =>
{
    var account = accounts.Values.FirstOrDefault(a => a.Matches(r.Login ?? ""));
    return account is not null && account.Verify(r.Password ?? "")
        ? Session(account)
        : Error(401, "Wrong username, email or password.");
});

app.MapGet("/api/auth/me", (HttpRequest request) =>
    SignedIn(request) is { } account
        ? Results.Ok(new { user = account.Dto, license = (object?)null })
        : Error(401, "Your session has expired. Please sign in again."));

app.MapPost("/api/auth/logout", (HttpRequest request) =>
{
    sessions.TryRemove(request.Headers.Authorization.ToString().Replace("Bearer ", ""), out _);
    return Results.NoContent();
});

app.MapPost("/api/license/refresh", () => Error(404, "No license is linked to this account."));
app.MapPost("/api/license/activate", () => Error(400, "This license key isn't valid."));
app.MapPost("/api/license/reset-hwid", () => Error(404, "No license is linked to this account."));

app.MapGet("/api/app/news", () =>
{
    using var news = JsonDocument.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "news.json")));
    return Results.Text(news.RootElement.GetProperty("items").GetRawText(), "application/json");
});

app.MapGet("/api/app/version", (IConfiguration config) => Results.Ok(new
{
    version = config["LatestVersion:Version"],
    downloadUrl = config["LatestVersion:DownloadUrl"],
}));

app.Run();

record RegisterRequest(string? Email, string? Username, string? Password);

record LoginRequest(string? Login, string? Password);

/// <summary>An account of the stand-in server; the password is kept as a salted PBKDF2 hash.</summary>
record Account(long Id, string Email, string Username, long CreatedAt, byte[] Salt, byte[] PasswordHash)
{
    public object Dto => new { id = Id, email = Email, username = Username, createdAt = CreatedAt };

    public bool Matches(string login) =>
        string.Equals(login.Trim(), Email, StringComparison.OrdinalIgnoreCase)
        || string.Equals(login.Trim(), Username, StringComparison.OrdinalIgnoreCase);

    public bool Verify(string password) => CryptographicOperations.FixedTimeEquals(Hash(password, Salt), PasswordHash);

    public static byte[] Hash(string password, byte[] salt) =>
        Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(password), salt, 100_000, HashAlgorithmName.SHA256, 32);
}
