// Stand-in for the YouTube Data API v3 and Google's OAuth 2.0 sign-in, for the tests and for
// running the app on a machine without them. It serves the calls SmartTube Windows makes from its
// own catalog.json, on loopback: dotnet run --project stubs/YouTubeApi --urls http://127.0.0.1:5080
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

var app = WebApplication.CreateBuilder(args).Build();
var json = new JsonSerializerOptions(JsonSerializerDefaults.Web) { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };
var catalog = JsonSerializer.Deserialize<Catalog>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "catalog.json")), json)!;
var codes = new ConcurrentDictionary<string, bool>();
var refreshTokens = new ConcurrentDictionary<string, bool>();
var accessTokens = new ConcurrentDictionary<string, bool>();

IResult Json(object value, int status = 200) => Results.Json(value, json, statusCode: status);
IResult Error(int code, string message) => Json(new { error = new { code, message } }, code);

string NewToken(ConcurrentDictionary<string, bool> issued)
{
    var token = Guid.NewGuid().ToString("N");
    issued[token] = true;
    return token;
}

bool HasToken(HttpRequest r)
{
    var header = r.Headers.Authorization.ToString();
    return header.StartsWith("Bearer ") && accessTokens.ContainsKey(header["Bearer ".Length..]);
}

// Every Data API call carries the catalog's key or a token issued here.
IResult? Refuse(HttpRequest r)
{
    var key = r.Query["key"].ToString();
    if (key.Length > 0)
        return key == catalog.ApiKey ? null : Error(400, "API key not valid. Please pass a valid API key.");
    return HasToken(r) ? null : Error(403, "The request is missing a valid API key.");
}

int MaxResults(HttpRequest r) => int.TryParse(r.Query["maxResults"], out var n) ? Math.Clamp(n, 0, 50) : 5;
string[] Ids(HttpRequest r) => r.Query["id"].ToString().Split(',', StringSplitOptions.RemoveEmptyEntries);
CatalogChannel Channel(string id) => catalog.Channels.First(c => c.Id == id);
// Listed smallest, largest, middle, so a client must compare widths to find the largest.
object Thumbnails(HttpRequest r, string id) => new Dictionary<string, object>
{
    ["default"] = new { url = $"{r.Scheme}://{r.Host}/thumbnails/{id}/default.jpg", width = 120, height = 90 },
    ["high"] = new { url = $"{r.Scheme}://{r.Host}/thumbnails/{id}/high.jpg", width = 480, height = 360 },
    ["medium"] = new { url = $"{r.Scheme}://{r.Host}/thumbnails/{id}/medium.jpg", width = 320, height = 180 }
};
object VideoItem(HttpRequest r, CatalogVideo v) => new
{
    kind = "youtube#video",
    id = v.Id,
    snippet = new { publishedAt = v.PublishedAt, channelId = v.ChannelId, title = v.Title, channelTitle = Channel(v.ChannelId).Title, thumbnails = Thumbnails(r, v.Id) },
    contentDetails = new { duration = v.Duration },
    // A hidden view count leaves viewCount out, as the API does.
    statistics = new { viewCount = v.ViewCount?.ToString() }
};

app.MapGet("/videos", (HttpRequest r) =>
{
    if (Refuse(r) is { } refused) return refused;
    var ids = Ids(r);
    var videos = r.Query["chart"] == "mostPopular"
        ? catalog.Videos.OrderByDescending(v => v.ViewCount ?? 0).Take(MaxResults(r))
        : catalog.Videos.Where(v => ids.Contains(v.Id));
    return Json(new { kind = "youtube#videoListResponse", items = videos.Select(v => VideoItem(r, v)) });
});

// Titles that share the most words with the query come first, then the newest.
app.MapGet("/search", (HttpRequest r) =>
{
    if (Refuse(r) is { } refused) return refused;
    string[] Words(string text) => Regex.Split(text.ToLowerInvariant(), @"\W+").Where(w => w.Length > 0).ToArray();
    var query = Words(r.Query["q"].ToString());
    var matches = catalog.Videos
        .Select(v => (Video: v, Hits: Words(v.Title).Intersect(query).Count()))
        .Where(m => m.Hits > 0)
        .OrderByDescending(m => m.Hits)
        .ThenByDescending(m => m.Video.PublishedAt)
        .Take(MaxResults(r));
    return Json(new
    {
        kind = "youtube#searchListResponse",
        items = matches.Select(m => new
        {
            kind = "youtube#searchResult",
            id = new { kind = "youtube#video", videoId = m.Video.Id },
            snippet = new { publishedAt = m.Video.PublishedAt, title = m.Video.Title, channelTitle = Channel(m.Video.ChannelId).Title }
        })
    });
});

// The signed-in user's subscriptions, in pages of at most 3 so that paging runs on a small catalog.
app.MapGet("/subscriptions", (HttpRequest r) =>
{
    if (!HasToken(r)) return Error(401, "Request is missing required authentication credential.");
    var size = Math.Clamp(MaxResults(r), 1, 3);
    var start = int.TryParse(r.Query["pageToken"], out var offset) ? offset : 0;
    var page = catalog.Subscriptions.Skip(start).Take(size).Select(Channel);
    return Json(new
    {
        kind = "youtube#subscriptionListResponse",
        nextPageToken = start + size < catalog.Subscriptions.Count ? (start + size).ToString() : null,
        items = page.Select(c => new
        {
            snippet = new { title = c.Title, resourceId = new { kind = "youtube#channel", channelId = c.Id }, thumbnails = Thumbnails(r, c.Id) }
        })
    });
});

app.MapGet("/channels", (HttpRequest r) =>
{
    if (Refuse(r) is { } refused) return refused;
    var ids = Ids(r);
    return Json(new
    {
        items = catalog.Channels.Where(c => ids.Contains(c.Id))
            .Select(c => new { id = c.Id, contentDetails = new { relatedPlaylists = new { uploads = c.Uploads } } })
    });
});

// A channel's uploads playlist, newest first.
app.MapGet("/playlistItems", (HttpRequest r) =>
{
    if (Refuse(r) is { } refused) return refused;
    var channel = catalog.Channels.FirstOrDefault(c => c.Uploads == r.Query["playlistId"]);
    if (channel == null) return Error(404, "The playlist identified with the request's playlistId parameter cannot be found.");
    var uploads = catalog.Videos.Where(v => v.ChannelId == channel.Id).OrderByDescending(v => v.PublishedAt).Take(MaxResults(r));
    return Json(new { items = uploads.Select(v => new { contentDetails = new { videoId = v.Id, videoPublishedAt = v.PublishedAt } }) });
});

// Sign-in: consent is taken as given, so the browser is sent straight back with a fresh code.
app.MapGet("/authorize", (HttpRequest r) =>
{
    var state = r.Query["state"].ToString();
    var redirect = r.Query["redirect_uri"] + "?code=" + NewToken(codes) + (state.Length > 0 ? "&state=" + Uri.EscapeDataString(state) : "");
    return Results.Redirect(redirect);
});

// Swaps a code or refresh token issued here for a new access token.
app.MapPost("/token", async (HttpRequest r) =>
{
    var form = await r.ReadFormAsync();
    var grant = form["grant_type"].ToString();
    var refreshToken = form["refresh_token"].ToString();
    var granted = grant switch
    {
        "authorization_code" => codes.TryRemove(form["code"].ToString(), out _),
        "refresh_token" => refreshTokens.ContainsKey(refreshToken),
        _ => false
    };
    if (!granted) return Json(new { error = "invalid_grant" }, 400);
    return Json(new
    {
        access_token = NewToken(accessTokens),
        refresh_token = grant == "refresh_token" ? refreshToken : NewToken(refreshTokens),
        expires_in = 3600,
        token_type = "Bearer"
    });
});

app.Run();

record Catalog(string ApiKey, List<string> Subscriptions, List<CatalogChannel> Channels, List<CatalogVideo> Videos);
record CatalogChannel(string Id, string Title, string Uploads);
record CatalogVideo(string Id, string Title, string ChannelId, DateTimeOffset PublishedAt, string Duration, long? ViewCount);
