/*
 * Sends JSON requests to one base address and turns every outcome into an ApiResult instead of
 * throwing on HTTP failures. GetAsync and PostAsync both go through SendAsync, which adds the
 * current bearer token and body, deserializes successful replies and passes failed ones to
 * ReadErrorAsync for a readable message. Connection failures and timeouts become a result with a
 * null status.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using NorviRex.Core.Logging;

namespace NorviRex.App.Services;

/// <summary>
/// Result of an API call. Check <see cref="Success"/> first; on failure use <see cref="Error"/>
/// for friendly text and <see cref="Status"/> for the HTTP code (null when we never got a response).
/// </summary>
public sealed record ApiResult<T>(bool Success, T? Data, string? Error, HttpStatusCode? Status)
{
    /// <summary>
    /// Only the connection-failure path in SendAsync builds a result with a null status.
    /// </summary>
    public bool IsNetworkError => Status is null;
}

public sealed class ApiClient
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly HttpClient _http;

    public string? BearerToken { get; set; }

    public ApiClient(string baseUrl)
    {
        var uri = new Uri(baseUrl.TrimEnd('/') + "/");
        if (uri.Scheme != Uri.UriSchemeHttps && !uri.IsLoopback)
        {
            throw new InvalidOperationException("ApiBaseUrl must use HTTPS.");
        }

        _http = new HttpClient { BaseAddress = uri, Timeout = TimeSpan.FromSeconds(15) };
        _http.DefaultRequestHeaders.UserAgent.ParseAdd($"NorviRex/{typeof(ApiClient).Assembly.GetName().Version}");
    }

    public Task<ApiResult<T>> GetAsync<T>(string path) => SendAsync<T>(HttpMethod.Get, path, null);
    public Task<ApiResult<T>> PostAsync<T>(string path, object? body = null) => SendAsync<T>(HttpMethod.Post, path, body);

    private async Task<ApiResult<T>> SendAsync<T>(HttpMethod method, string path, object? body)
    {
        // Stripping a leading slash keeps the path relative; "/me" would otherwise resolve against
        // the host root and drop the base path.
        using var request = new HttpRequestMessage(method, path.TrimStart('/'));
        try
        {
            if (BearerToken is not null)
            {
                request.Headers.Authorization = new("Bearer", BearerToken);
            }

            if (body is not null)
            {
                request.Content = JsonContent.Create(body, options: Json);
            }

            using var response = await _http.SendAsync(request);
            if (response.IsSuccessStatusCode)
            {
                // A 204 has no body to parse, so Data is left at its default.
                var data = response.StatusCode == HttpStatusCode.NoContent
                           ? default
                           : await response.Content.ReadFromJsonAsync<T>(Json);
                return new ApiResult<T>(true, data, null, response.StatusCode);
            }
            else
            {
                var error = await ReadErrorAsync(response);
                return new ApiResult<T>(false, default, error, response.StatusCode);
            }
            }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // TaskCanceledException also covers the 15-second timeout set in the constructor.
            Log.Warn($"API {method} {path} failed: {ex.Message}");
            return new ApiResult<T>(false, default,
                "Can't reach the NorviRex servers. Check your internet connection.", null);
        }
    }

    private static async Task<string> ReadErrorAsync(HttpResponseMessage response)
    {
        // A 429 gets fixed advice without reading the body.
        if (response.StatusCode == HttpStatusCode.TooManyRequests)
        {
            return "Too many attempts. Please wait a minute and try again.";
        }

        try
        {
            using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            // The server's text is used only when the body is JSON with a string "error" property;
            // otherwise the generic text is returned, e.g. "Server error (500). Please try again."
            if (doc.RootElement.TryGetProperty("error", out var error) && error.GetString() is { } message)
            {
                return message;
            }
        }
        catch (JsonException)
        {
        }

        return $"Server error ({(int)response.StatusCode}). Please try again.";
    }
}
