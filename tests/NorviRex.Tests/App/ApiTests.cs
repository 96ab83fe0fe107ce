/*
 * Runs ApiClient, and the services built on it, against a LocalServer; each test sets the server's
 * Status and Body before a request. Every test instance starts its own server and disposes it
 * afterwards, so tests don't share responses. The tests fix how failures become user text: a JSON
 * error field passes through, 429 and a 502 with an HTML body get fixed wording, and an
 * unreachable address is flagged as a network error. They also check that news falls back to empty
 * and that only a higher version is offered as an update.
 */
using System.Net;
using NorviRex.App.Services;

namespace NorviRex.Tests.App;

public sealed class ApiTests : IDisposable
{
    private readonly LocalServer _server = new();
    private readonly ApiClient _api;

    public ApiTests() => _api = new ApiClient(_server.Url);

    public void Dispose() => _server.Dispose();

    [Fact]
    public async Task News_comes_from_the_server_and_is_empty_when_it_fails()
    {
        _server.Body = """[{"title":"Season 3","body":"New tweaks.","date":"2026-12-01","url":"https://example.org/s3"}]""";
        var news = new NewsService(_api);

        var item = Assert.Single(await news.GetAsync());
        Assert.Equal(new NewsItem("Season 3", "New tweaks.", "2026-12-01", "https://example.org/s3"), item);

        _server.Status = HttpStatusCode.InternalServerError;
        _server.Body = """{"error":"News is unavailable."}""";
        Assert.Empty(await news.GetAsync());
    }

    [Fact]
    public async Task Failures_give_the_servers_text_the_rate_limit_wording_or_the_offline_text()
    {
        _server.Status = HttpStatusCode.Conflict;
        _server.Body = """{"error":"That username is taken."}""";
        var taken = await _api.PostAsync<AuthResponse>("api/auth/register", new { email = "a@b.c" });
        Assert.Equal(("That username is taken.", HttpStatusCode.Conflict, false), (taken.Error, taken.Status, taken.IsNetworkError));

        _server.Status = HttpStatusCode.TooManyRequests;
        // The expected text is fixed wording for status 429, not anything taken from the response
        // body.
        var limited = await _api.PostAsync<AuthResponse>("api/auth/login");
        Assert.Equal("Too many attempts. Please wait a minute and try again.", limited.Error);

        _server.Status = HttpStatusCode.BadGateway;
        _server.Body = "<html>bad gateway</html>";
        Assert.Equal("Server error (502). Please try again.", (await _api.GetAsync<object>("api/app/news")).Error);

        // This client points at a port from FreePort instead of the test server's Url, and must
        // report a network error with the offline wording.
        var offline = await new ApiClient($"http://127.0.0.1:{LocalServer.FreePort()}/").GetAsync<object>("api/auth/me");
        Assert.True(offline.IsNetworkError);
        Assert.Equal("Can't reach the NorviRex servers. Check your internet connection.", offline.Error);
    }

    [Fact]
    public async Task Update_check_offers_only_a_newer_version()
    {
        var updates = new UpdateService(_api);
        int changed = 0;
        updates.Changed += () => changed++;

        _server.Body = $$"""{"version":"{{UpdateService.Current.ToString(3)}}","downloadUrl":"https://example.org/old"}""";
        Assert.False(await updates.CheckAsync());
        Assert.Null(updates.Available);

        // Raising the minor number with build 0 always gives a higher version; for example, 1.4.2
        // becomes 1.5.0.
        var newer = new Version(UpdateService.Current.Major, UpdateService.Current.Minor + 1, 0);
        _server.Body = $$"""{"version":"{{newer}}","downloadUrl":"https://example.org/new"}""";
        Assert.True(await updates.CheckAsync());
        Assert.Equal(new UpdateInfo(newer.ToString(), "https://example.org/new"), updates.Available);
        // A count of 2 means Changed fires on both checks, including the one that found nothing
        // newer.
        Assert.Equal(2, changed);
    }
}
