/*
 * Tests SettingsService: clamping and normalizing of playback settings, subscription groups,
 * channel pins and the list of seen videos. Each test starts from a new temporary data folder.
 * Results are read back through fresh instances, so the stored file is what is checked.
 */
using SmartTube.Windows.Services;
using Xunit;

namespace SmartTube.Windows.Tests;

public sealed class SettingsServiceTests
{
    [Fact]
    public void Setters_ClampAndNormalize_AndValuesAreReadBack()
    {
        TestEnvironment.NewDataFolder();
        // The initializer runs each setter in turn, so the values are clamped at once: volume 150
        // becomes 100 and speed 3.0 becomes 2.0.
        var settings = new SettingsService
        {
            DefaultVolume = 150,
            DefaultPlaybackSpeed = 3.0,
            AutoAdvance = false,
            StartupPage = "Search"
        };
        Assert.Equal(100, settings.DefaultVolume);

        var reloaded = new SettingsService();
        Assert.Equal(100, reloaded.DefaultVolume);
        Assert.Equal(2.0, reloaded.DefaultPlaybackSpeed);
        Assert.False(reloaded.AutoAdvance);
        Assert.Equal("Search", reloaded.StartupPage);

        // "Settings" is not accepted as a startup page while "Search" is, so the stored value
        // falls back to "Home".
        reloaded.StartupPage = "Settings";
        Assert.Equal("Home", new SettingsService().StartupPage);
    }

    [Fact]
    public void HandEditedFile_IsNormalizedOnLoad()
    {
        var folder = TestEnvironment.NewDataFolder();
        Directory.CreateDirectory(folder);
        // The hand-written values sit outside the ranges the setters enforce. Volume -5 becomes 0,
        // speed 0.1 becomes 0.25, the unknown page "Playlists" becomes "Home", and a null group
        // list becomes empty.
        File.WriteAllText(Path.Combine(folder, "settings.json"),
            """{ "DefaultVolume": -5, "DefaultPlaybackSpeed": 0.1, "StartupPage": "Playlists", "SubscriptionGroups": null }""");

        var settings = new SettingsService();
        Assert.Equal(0, settings.DefaultVolume);
        Assert.Equal(0.25, settings.DefaultPlaybackSpeed);
        Assert.Equal("Home", settings.StartupPage);
        Assert.Empty(settings.SubscriptionGroups);
    }

    [Fact]
    public void SubscriptionGroups_AreUniqueIgnoringCase_AllIsNeverStored_AndDeletingFreesChannels()
    {
        TestEnvironment.NewDataFolder();
        var settings = new SettingsService();
        // The name is trimmed, and "news" counts as a duplicate of "News" ignoring case, so one
        // group is kept.
        settings.AddSubscriptionGroup(" News ");
        settings.AddSubscriptionGroup("news");
        settings.SetSubscriptionChannelGroup("UC-a", "News");
        // Assigning a channel to the unknown group "Music" creates it; the groups read back sorted
        // as Music, News.
        settings.SetSubscriptionChannelGroup("UC-b", "Music");
        // "All" is never stored as a group, so UC-c reads back with an empty group and deleting
        // "All" returns false.
        settings.SetSubscriptionChannelGroup("UC-c", "All");

        var reloaded = new SettingsService();
        Assert.Equal(["Music", "News"], reloaded.SubscriptionGroups);
        Assert.Equal("News", reloaded.GetSubscriptionChannelGroup("UC-a"));
        Assert.Equal(string.Empty, reloaded.GetSubscriptionChannelGroup("UC-c"));
        Assert.False(reloaded.DeleteSubscriptionGroup("All"));

        // Deletion ignores case and also clears the group from channels in it, leaving UC-a
        // ungrouped.
        Assert.True(reloaded.DeleteSubscriptionGroup("NEWS"));
        Assert.Equal(string.Empty, new SettingsService().GetSubscriptionChannelGroup("UC-a"));
        Assert.Equal(["Music"], new SettingsService().SubscriptionGroups);
    }

    [Fact]
    public void Pins_Toggle()
    {
        TestEnvironment.NewDataFolder();
        var settings = new SettingsService();
        settings.ToggleSubscriptionChannelPinned("UC-a");
        Assert.True(new SettingsService().IsSubscriptionChannelPinned("UC-a"));
        settings.ToggleSubscriptionChannelPinned("UC-a");
        Assert.False(new SettingsService().IsSubscriptionChannelPinned("UC-a"));
    }

    [Fact]
    public void SeenVideoIds_KeepTheNewest5000()
    {
        TestEnvironment.NewDataFolder();
        var settings = new SettingsService();
        settings.MarkSubscriptionVideosSeen(Enumerable.Range(0, 5000).Select(n => "v" + n));
        settings.MarkSubscriptionVideoSeen("one-more");
        // Trace of the 5000-id cap: "one-more" makes 5001 and pushes out v0. In the batch, v1 is
        // already present and is not refreshed, so adding "batch-more" pushes out v1, now the
        // oldest. v2 survives.
        settings.MarkSubscriptionVideosSeen(["v1", "batch-more"]);

        var reloaded = new SettingsService();
        Assert.False(reloaded.IsSubscriptionVideoSeen("v0"));
        Assert.False(reloaded.IsSubscriptionVideoSeen("v1"));
        Assert.True(reloaded.IsSubscriptionVideoSeen("v2"));
        Assert.True(reloaded.IsSubscriptionVideoSeen("one-more"));
        Assert.True(reloaded.IsSubscriptionVideoSeen("batch-more"));
    }
}
