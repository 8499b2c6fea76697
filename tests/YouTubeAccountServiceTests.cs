using Google.Apis.Auth.OAuth2.Responses;
using Google.Apis.Util.Store;
using SmartTube.Windows.Services;
using Xunit;

namespace SmartTube.Windows.Tests;

[Collection("stand-in")]
public sealed class YouTubeAccountServiceTests(StandIn standIn)
{
    [Fact]
    public async Task SignIn_ThenSubscriptionsUploadsAndFeed()
    {
        var folder = TestEnvironment.NewDataFolder();
        // With no API key set, the account calls below must succeed on the signed-in token alone.
        standIn.Use(apiKey: null);
        // The browser stand-in in stubs/ opens the sign-in page.
        var path = Environment.GetEnvironmentVariable("PATH");
        // Putting stubs first on PATH makes sign-in open its page with the program there instead
        // of an installed browser.
        Environment.SetEnvironmentVariable("PATH", Path.Combine(TestEnvironment.RepositoryRoot(), "stubs") + Path.PathSeparator + path);
        try
        {
            Assert.False(new YouTubeAccountService().IsSignedIn);
            // WaitAsync bounds the wait at 60 seconds so a stalled sign-in fails the test instead
            // of hanging it.
            await new YouTubeAccountService().SignInAsync().WaitAsync(TimeSpan.FromSeconds(60));
        }
        finally
        {
            // PATH is restored even when sign-in throws, because later tests share the process
            // environment.
            Environment.SetEnvironmentVariable("PATH", path);
        }

        // A new instance reports signed in, so the token was persisted rather than kept in memory.
        var account = new YouTubeAccountService();
        Assert.True(account.IsSignedIn);

        // Five subscriptions come in pages of three.
        var channels = await account.GetSubscriptionsAsync();
        Assert.Equal(["UC-garden", "UC-kitchen", "UC-orbit", "UC-workshop", "UC-chords"], channels.Select(c => c.Id));
        Assert.Equal(("Quiet Garden", "UU-garden"), (channels[0].Title, channels[0].UploadsPlaylistId));
        // Each uploads playlist id swaps the "UC" prefix for "UU", e.g. UC-garden gives UU-garden.
        Assert.All(channels, c => Assert.Equal("UU" + c.Id[2..], c.UploadsPlaylistId));

        // The count of 3 limits how many uploads are returned.
        var uploads = await account.GetChannelVideosAsync(channels[0], 3);
        Assert.Equal(["gdn-winter", "gdn-compost", "gdn-tomato"], uploads.Select(v => v.Id));
        Assert.Equal(TimeSpan.FromMinutes(15), uploads[0].Duration);

        // Only the first two channels, merged newest first, at most four videos.
        var feed = await account.GetSubscriptionsFeedAsync(channels, 4, 2);
        Assert.Equal(["ktn-soup", "gdn-winter", "ktn-knife", "gdn-compost"], feed.Select(v => v.Id));

        // An expired access token is refreshed through the stored refresh token.
        var store = new FileDataStore(Path.Combine(folder, "tokens"), fullPath: true);
        var token = await store.GetAsync<TokenResponse>("user");
        token.AccessToken = "expired";
        // Dating the token two hours back with a bad access token makes a fresh service refresh it
        // before listing subscriptions.
        token.IssuedUtc = DateTime.UtcNow.AddHours(-2);
        await store.StoreAsync("user", token);
        Assert.Equal(5, (await new YouTubeAccountService().GetSubscriptionsAsync()).Count);
    }

    [Fact]
    public async Task SignIn_WithoutClient_AndSubscriptionsWhenSignedOut_Fail()
    {
        TestEnvironment.NewDataFolder();
        standIn.Use();
        // Even with an API key set, listing subscriptions while signed out throws.
        await Assert.ThrowsAsync<InvalidOperationException>(() => new YouTubeAccountService().GetSubscriptionsAsync());

        Environment.SetEnvironmentVariable("YOUTUBE_CLIENT_ID", null);
        // Without a client id, sign-in fails before starting, and the message names the missing
        // variable.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => new YouTubeAccountService().SignInAsync());
        Assert.Contains("YOUTUBE_CLIENT_ID", error.Message);
    }
}
