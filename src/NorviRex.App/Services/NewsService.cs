namespace NorviRex.App.Services;

/// <summary>One entry in the Home news list, mirroring the shape the news endpoint returns.</summary>
public sealed record NewsItem(
    string Title,
    string Body,
    string Date,
    string Url);

public sealed class NewsService
{
    private readonly ApiClient _api;

    public NewsService(ApiClient api) => _api = api;

    /// <summary>
    /// Any failed call or null payload yields an empty list, so callers never get null but cannot
    /// tell a failed fetch from no news.
    /// </summary>
    public async Task<IReadOnlyList<NewsItem>> GetAsync()
    {
        var result = await _api.GetAsync<List<NewsItem>>("api/app/news");
        return result.Success && result.Data is not null
            ? result.Data
            : new List<NewsItem>();
    }
}
