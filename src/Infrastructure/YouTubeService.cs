using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Xml;
using SmartTube.Windows.Core.Interfaces;
using SmartTube.Windows.Core.Models;

namespace SmartTube.Windows.Infrastructure;

/// <summary>
/// Calls the YouTube Data API v3 at YOUTUBE_API_URL with the key in YOUTUBE_API_KEY; both are read
/// on every call. Without a key the home feed is a few built-in sample videos.
/// </summary>
public sealed class YouTubeService : IYouTubeService
{
    private const string VideoParts = "snippet,contentDetails,statistics";
    private const int MaxResults = 24;
    private static readonly HttpClient Http = new();

    public async Task<IReadOnlyList<Video>> GetHomeVideosAsync()
    {
        var key = Environment.GetEnvironmentVariable("YOUTUBE_API_KEY");
        // Ids beginning with "sample" are refused by VideoDetailsPage, so these never play.
        if (string.IsNullOrWhiteSpace(key))
            return SampleVideos();

        using var doc = await GetAsync($"videos?part={VideoParts}&chart=mostPopular&maxResults={MaxResults}", key, null);
        return doc.RootElement.GetProperty("items").EnumerateArray().Select(ToVideo).ToList();
    }

    public async Task<IReadOnlyList<Video>> SearchAsync(string query)
    {
        var key = Environment.GetEnvironmentVariable("YOUTUBE_API_KEY");
        if (string.IsNullOrWhiteSpace(key))
            throw new InvalidOperationException("Search needs a YouTube Data API v3 key in the YOUTUBE_API_KEY environment variable.");

        using var doc = await GetAsync($"search?part=snippet&type=video&maxResults={MaxResults}&q={Uri.EscapeDataString(query)}", key, null);
        var ids = doc.RootElement.GetProperty("items").EnumerateArray()
            .Select(item => item.GetProperty("id").GetProperty("videoId").GetString() ?? string.Empty)
            .ToList();
        return await GetVideosAsync(ids, key, null);
    }

    /// <summary>
    /// videos.list for durations, views and dates, returned in the order of ids; ids the API does
    /// not return are left out.
    /// </summary>
    internal static async Task<IReadOnlyList<Video>> GetVideosAsync(IReadOnlyList<string> ids, string? key, string? accessToken)
    {
        if (ids.Count == 0)
            return [];

        using var doc = await GetAsync($"videos?part={VideoParts}&id={string.Join(",", ids.Select(Uri.EscapeDataString))}", key, accessToken);
        var byId = doc.RootElement.GetProperty("items").EnumerateArray().Select(ToVideo).ToDictionary(v => v.Id);
        return ids.Where(byId.ContainsKey).Select(id => byId[id]).ToList();
    }

    /// <summary>
    /// Sends one Data API call with the key or the Bearer token; an error answer throws with the
    /// API's own message.
    /// </summary>
    internal static async Task<JsonDocument> GetAsync(string pathAndQuery, string? key, string? accessToken)
    {
        var baseUrl = Environment.GetEnvironmentVariable("YOUTUBE_API_URL");
        if (string.IsNullOrWhiteSpace(baseUrl))
            baseUrl = "https://www.googleapis.com/youtube/v3/";

        var url = baseUrl.TrimEnd('/') + "/" + pathAndQuery + (key == null ? "" : "&key=" + Uri.EscapeDataString(key));
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        if (accessToken != null)
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);

        using var response = await Http.SendAsync(request).ConfigureAwait(false);
        var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        if (response.IsSuccessStatusCode)
            return JsonDocument.Parse(body);

        string? message = null;
        try
        {
            using var error = JsonDocument.Parse(body);
            message = error.RootElement.GetProperty("error").GetProperty("message").GetString();
        }
        catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException)
        {
            // Not the API's error JSON: the status code is reported instead.
        }

        throw new HttpRequestException(message ?? $"The YouTube API answered {(int)response.StatusCode} {response.ReasonPhrase}.");
    }

    /// <summary>The one mapping of a videos item to Video, for this service and the account service.</summary>
    internal static Video ToVideo(JsonElement item)
    {
        var snippet = item.GetProperty("snippet");
        return new Video
        {
            Id = item.GetProperty("id").GetString() ?? string.Empty,
            Title = snippet.GetProperty("title").GetString() ?? string.Empty,
            ChannelName = snippet.TryGetProperty("channelTitle", out var channel) ? channel.GetString() ?? string.Empty : string.Empty,
            ThumbnailUrl = LargestThumbnail(snippet),
            // ISO 8601 durations such as PT4M13S; XmlConvert reads that form.
            Duration = item.TryGetProperty("contentDetails", out var details) && details.TryGetProperty("duration", out var duration)
                ? XmlConvert.ToTimeSpan(duration.GetString() ?? "PT0S")
                : TimeSpan.Zero,
            // viewCount is a string, and missing when the owner hides it.
            ViewCount = item.TryGetProperty("statistics", out var statistics) && statistics.TryGetProperty("viewCount", out var views)
                ? long.Parse(views.GetString() ?? "0")
                : 0,
            Published = snippet.TryGetProperty("publishedAt", out var published) ? published.GetDateTimeOffset() : null
        };
    }

    /// <summary>The widest of snippet.thumbnails, or empty when there are none.</summary>
    internal static string LargestThumbnail(JsonElement snippet)
    {
        if (!snippet.TryGetProperty("thumbnails", out var thumbnails))
            return string.Empty;

        return thumbnails.EnumerateObject()
            .Select(t => t.Value)
            .OrderByDescending(t => t.TryGetProperty("width", out var width) ? width.GetInt32() : 0)
            .Select(t => t.GetProperty("url").GetString())
            .FirstOrDefault() ?? string.Empty;
    }

    private static IReadOnlyList<Video> SampleVideos() =>
    [
        new() { Id = "sample-1", Title = "Sample video: set YOUTUBE_API_KEY for real videos", ChannelName = "SmartTube", Duration = TimeSpan.FromMinutes(4) },
        new() { Id = "sample-2", Title = "Sample video: search needs the key too", ChannelName = "SmartTube", Duration = TimeSpan.FromMinutes(7) },
        new() { Id = "sample-3", Title = "Sample video: sign in on Subscriptions", ChannelName = "SmartTube", Duration = TimeSpan.FromMinutes(12) }
    ];
}
