/*
 * Signs in through Google's OAuth library and reads the user's subscriptions and channel uploads
 * through YouTubeService.GetAsync, always with a Bearer token and never an API key. Subscriptions
 * are read page by page, and each channel's uploads playlist id is then looked up with
 * channels.list. A channel's videos come from two calls: playlistItems gives the ids and
 * videos.list gives the details. Each token request builds a new flow from environment variables,
 * and the flows share only the file data store, so sign-in must have stored a token before any of
 * these reads.
 */
using System.IO;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Auth.OAuth2.Flows;
using Google.Apis.Auth.OAuth2.Responses;
using Google.Apis.Util.Store;
using SmartTube.Windows.Core.Models;
using SmartTube.Windows.Infrastructure;

namespace SmartTube.Windows.Services;

/// <summary>
/// Signs in with the OAuth installed-app flow and reads the signed-in user's subscriptions and
/// their uploads; the tokens are kept in the app's data folder beside library.json.
/// </summary>
public sealed class YouTubeAccountService
{
    /// <summary>
    /// The key under which the store keeps the token; sign-in, IsSignedIn and GetAccessTokenAsync
    /// must use the same value to find each other's token.
    /// </summary>
    private const string UserId = "user";
    private const string Scope = "https://www.googleapis.com/auth/youtube.readonly";
    private readonly FileDataStore _dataStore;

    public YouTubeAccountService()
    {
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SmartTube.Windows");
        // CreateDirectory does nothing when the folder already exists, so this is safe on every
        // start.
        Directory.CreateDirectory(folder);
        _dataStore = new FileDataStore(Path.Combine(folder, "tokens"), fullPath: true);
    }

    /// <summary>True once a token is stored, so it survives a restart.</summary>
    // FileDataStore answers synchronously, so waiting here does not block on another thread.
    public bool IsSignedIn => _dataStore.GetAsync<TokenResponse>(UserId).GetAwaiter().GetResult() != null;

    /// <summary>Opens the browser for consent and takes the code on a loopback listener.</summary>
    public async Task SignInAsync()
    {
        // The token the receiver obtains is saved in _dataStore by the flow, and that is what
        // makes IsSignedIn true afterwards.
        var app = new AuthorizationCodeInstalledApp(CreateFlow(), new LocalServerCodeReceiver());
        await app.AuthorizeAsync(UserId, CancellationToken.None);
    }

    public async Task<IReadOnlyList<YouTubeChannel>> GetSubscriptionsAsync()
    {
        var token = await GetAccessTokenAsync();
        var subscriptions = new List<(string Id, string Title, string ThumbnailUrl)>();
        // Null on the first pass; the loop stops when nextPageToken is missing or empty. With
        // pages of 3 and 7 subscriptions the tokens run null, "3", "6", so three calls are made.
        string? pageToken = null;
        do
        {
            using var page = await YouTubeService.GetAsync(
                "subscriptions?part=snippet&mine=true&maxResults=50" + (pageToken == null ? "" : "&pageToken=" + Uri.EscapeDataString(pageToken)),
                null, token);
            foreach (var item in page.RootElement.GetProperty("items").EnumerateArray())
            {
                var snippet = item.GetProperty("snippet");
                // The channel id sits under snippet.resourceId; it is the key matched against the
                // channels.list answers below.
                subscriptions.Add((
                    snippet.GetProperty("resourceId").GetProperty("channelId").GetString() ?? string.Empty,
                    snippet.GetProperty("title").GetString() ?? string.Empty,
                    YouTubeService.LargestThumbnail(snippet)));
            }

            pageToken = page.RootElement.TryGetProperty("nextPageToken", out var next) ? next.GetString() : null;
        }
        while (!string.IsNullOrEmpty(pageToken));

        // channels.list takes at most 50 ids a call.
        var uploads = new Dictionary<string, string>();
        // For example, 120 subscriptions make calls of 50, 50 and 20 ids; no subscriptions make no
        // call.
        foreach (var chunk in subscriptions.Select(s => s.Id).Chunk(50))
        {
            using var channels = await YouTubeService.GetAsync(
                "channels?part=contentDetails&id=" + string.Join(",", chunk.Select(Uri.EscapeDataString)), null, token);
            foreach (var item in channels.RootElement.GetProperty("items").EnumerateArray())
            {
                uploads[item.GetProperty("id").GetString() ?? string.Empty] = item.GetProperty("contentDetails")
                    .GetProperty("relatedPlaylists").GetProperty("uploads").GetString() ?? string.Empty;
            }
        }

        // Keeps the subscription order; a channel that channels.list did not return gets an empty
        // uploads playlist id.
        return subscriptions
            .Select(s => new YouTubeChannel(s.Id, s.Title, s.ThumbnailUrl, uploads.GetValueOrDefault(s.Id, string.Empty)))
            .ToList();
    }

    /// <summary>The channel's latest uploads, newest first as the uploads playlist lists them.</summary>
    public async Task<IReadOnlyList<Video>> GetChannelVideosAsync(YouTubeChannel channel, int maxResults)
        => await GetChannelVideosAsync(channel, maxResults, await GetAccessTokenAsync());

    /// <summary>
    /// GetVideosAsync keeps the playlist's id order, so the result stays newest first.
    /// </summary>
    private static async Task<IReadOnlyList<Video>> GetChannelVideosAsync(YouTubeChannel channel, int maxResults, string token)
    {
        using var doc = await YouTubeService.GetAsync(
            $"playlistItems?part=contentDetails&playlistId={Uri.EscapeDataString(channel.UploadsPlaylistId)}&maxResults={maxResults}", null, token);
        var ids = doc.RootElement.GetProperty("items").EnumerateArray()
            .Select(item => item.GetProperty("contentDetails").GetProperty("videoId").GetString() ?? string.Empty)
            .ToList();
        return await YouTubeService.GetVideosAsync(ids, null, token);
    }

    /// <summary>The uploads of the first maxChannels channels merged newest first, at most maxVideos.</summary>
    public async Task<IReadOnlyList<Video>> GetSubscriptionsFeedAsync(IReadOnlyList<YouTubeChannel> channels, int maxVideos, int maxChannels)
    {
        // One token serves every channel's calls.
        var token = await GetAccessTokenAsync();
        // The channel calls run at the same time, each asking for up to maxVideos. For example, 10
        // channels and maxVideos 30 give up to 300 videos, which are sorted by Published (null
        // dates last) and cut to 30.
        var uploads = await Task.WhenAll(channels.Take(maxChannels).Select(c => GetChannelVideosAsync(c, maxVideos, token)));
        return uploads.SelectMany(videos => videos)
            .OrderByDescending(v => v.Published)
            .Take(maxVideos)
            .ToList();
    }

    /// <summary>
    /// The stored token, refreshed by the package when it has expired; not signed in throws.
    /// </summary>
    private async Task<string> GetAccessTokenAsync()
    {
        // A missing client id or secret throws in CreateFlow before the store is read.
        var flow = CreateFlow();
        var token = await flow.LoadTokenAsync(UserId, CancellationToken.None)
            ?? throw new InvalidOperationException("Sign in on the Subscriptions page first.");
        // The credential is built on the same flow, so a refresh goes to the configured token URL.
        return await new UserCredential(flow, UserId, token).GetAccessTokenForRequestAsync();
    }

    private AuthorizationCodeFlow CreateFlow()
    {
        // Read each time a flow is made, so a change takes effect on the next call.
        var clientId = Environment.GetEnvironmentVariable("YOUTUBE_CLIENT_ID");
        var clientSecret = Environment.GetEnvironmentVariable("YOUTUBE_CLIENT_SECRET");
        if (string.IsNullOrWhiteSpace(clientId) || string.IsNullOrWhiteSpace(clientSecret))
            throw new InvalidOperationException("Signing in needs an OAuth client (desktop type) in the YOUTUBE_CLIENT_ID and YOUTUBE_CLIENT_SECRET environment variables.");

        // The auth and token URLs can be redirected through the environment, for example to a
        // loopback server; otherwise Google's endpoints are used.
        return new AuthorizationCodeFlow(new AuthorizationCodeFlow.Initializer(
            EnvironmentOrDefault("YOUTUBE_AUTH_URL", "https://accounts.google.com/o/oauth2/v2/auth"),
            EnvironmentOrDefault("YOUTUBE_TOKEN_URL", "https://oauth2.googleapis.com/token"))
        {
            ClientSecrets = new ClientSecrets { ClientId = clientId, ClientSecret = clientSecret },
            Scopes = [Scope],
            DataStore = _dataStore
        });
    }

    /// <summary>
    /// An empty or whitespace-only value counts as unset.
    /// </summary>
    private static string EnvironmentOrDefault(string name, string fallback)
    {
        var value = Environment.GetEnvironmentVariable(name);
        return string.IsNullOrWhiteSpace(value) ? fallback : value;
    }
}
