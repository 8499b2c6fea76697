/*
 * Tests YouTubeService's home list and search against the StandIn process with a valid API key, no
 * key and a rejected key. It checks ordering and how API fields map onto Video.
 */
using SmartTube.Windows.Infrastructure;
using Xunit;

namespace SmartTube.Windows.Tests;

[Collection("stand-in")]
public sealed class YouTubeServiceTests(StandIn standIn)
{
    [Fact]
    public async Task Home_IsMostPopular_MostViewedFirst_WithDetailsMapped()
    {
        standIn.Use();
        var videos = await new YouTubeService().GetHomeVideosAsync();

        Assert.Equal(20, videos.Count);
        // Comparing with its own descending sort proves the home list is ordered by view count.
        Assert.Equal(videos.OrderByDescending(v => v.ViewCount).Select(v => v.Id), videos.Select(v => v.Id));
        var first = videos[0];
        Assert.Equal(("chd-first", "Your first three guitar chords", "Three Chords"), (first.Id, first.Title, first.ChannelName));
        Assert.Equal(3_900_000, first.ViewCount);
        Assert.Equal(TimeSpan.FromMinutes(10), first.Duration);
        Assert.Equal(new DateTimeOffset(2026, 6, 21, 19, 0, 0, TimeSpan.Zero), first.Published);
        Assert.EndsWith("/chd-first/high.jpg", first.ThumbnailUrl);
        // A duration over an hour, 2 h 5 min, is parsed with its hours part.
        Assert.Equal(new TimeSpan(2, 5, 0), videos.Single(v => v.Id == "trn-sleeper").Duration);
        // The catalog hides this one's view count.
        Assert.Equal(0, videos.Single(v => v.Id == "ktn-knife").ViewCount);
    }

    [Fact]
    public async Task Home_WithoutKey_GivesSampleVideos_AndWrongKey_GivesTheApiMessage()
    {
        standIn.Use(apiKey: null);
        // With no key the home page returns sample videos rather than throwing.
        var samples = await new YouTubeService().GetHomeVideosAsync();
        Assert.NotEmpty(samples);
        Assert.All(samples, v => Assert.StartsWith("sample", v.Id));

        standIn.Use(apiKey: "wrong-key");
        var error = await Assert.ThrowsAsync<HttpRequestException>(() => new YouTubeService().GetHomeVideosAsync());
        // The API's own error text becomes the exception message.
        Assert.Equal("API key not valid. Please pass a valid API key.", error.Message);
    }

    [Fact]
    public async Task Search_GivesMatchesInSearchOrder_WithTheirDetails()
    {
        standIn.Use();
        var videos = await new YouTubeService().SearchAsync("tomato soup");

        // The stand-in ranks the two-word match first; videos.list answers in catalog order.
        Assert.Equal(["ktn-soup", "gdn-seeds"], videos.Select(v => v.Id));
        // The details, such as the 20 min 1 s duration, come from the second lookup but stay
        // attached to the right video after reordering.
        Assert.Equal(new TimeSpan(0, 20, 1), videos[0].Duration);
        Assert.Equal(84_400, videos[0].ViewCount);
        Assert.Equal("Quiet Garden", videos[1].ChannelName);
    }

    [Fact]
    public async Task Search_WithoutKey_ThrowsAMessageNamingTheVariable()
    {
        standIn.Use(apiKey: null);
        // Unlike the home page, search gives no samples without a key; it throws instead.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => new YouTubeService().SearchAsync("tomato"));
        Assert.Contains("YOUTUBE_API_KEY", error.Message);
    }
}
