/*
 * Tests LibraryService's watch history, favorites and watch progress. Each test first points the
 * data folder at a fresh temporary one. It then checks a second LibraryService instance, so every
 * assertion covers what was written to disk and read back, not only what is held in memory.
 */
using SmartTube.Windows.Core.Models;
using SmartTube.Windows.Services;
using Xunit;

namespace SmartTube.Windows.Tests;

public sealed class LibraryServiceTests
{
    /// <summary>
    /// Id, title and duration all come from n, so MakeVideo(104) is "v104" lasting 104 minutes,
    /// which the duration check on history[1] relies on.
    /// </summary>
    private static Video MakeVideo(int n) => new() { Id = "v" + n, Title = "Video " + n, Duration = TimeSpan.FromMinutes(n) };

    [Fact]
    public void History_RunsNewestFirst_WithoutDuplicates_CappedAt100_AndIsReadBack()
    {
        TestEnvironment.NewDataFolder();
        var library = new LibraryService();
        for (var n = 0; n < 105; n++)
            library.AddToHistory(MakeVideo(n));
        // Adding v50 again must move it to the front rather than add a second copy, so the count
        // stays at 100.
        library.AddToHistory(MakeVideo(50));

        var history = new LibraryService().History;
        Assert.Equal(100, history.Count);
        // Newest first: the re-added v50 leads, then v104 and v103, the last two of the loop.
        Assert.Equal(["v50", "v104", "v103"], history.Take(3).Select(v => v.Id));
        Assert.Single(history, v => v.Id == "v50");
        Assert.Equal(TimeSpan.FromMinutes(104), history[1].Duration);
        // 105 distinct videos against a cap of 100 push out the five oldest, v0 through v4.
        Assert.DoesNotContain(history, v => v.Id == "v4");
    }

    [Fact]
    public void ToggleFavorite_AddsThenRemoves_AndIsReadBack()
    {
        TestEnvironment.NewDataFolder();
        var library = new LibraryService();

        // ToggleFavorite returns true when it adds the video and false when it removes it.
        Assert.True(library.ToggleFavorite(MakeVideo(1)));
        Assert.True(new LibraryService().IsFavorite("v1"));
        Assert.False(library.ToggleFavorite(MakeVideo(1)));
        Assert.Empty(new LibraryService().Favorites);
    }

    [Fact]
    public void Progress_KeepsOnlyPartlyWatched_AndClearHistoryClearsIt()
    {
        TestEnvironment.NewDataFolder();
        var library = new LibraryService();

        library.SaveProgress("short", 9, 600);
        library.SaveProgress("kept", 120, 600);
        library.SaveProgress("ending", 100, 600);
        // A near-end save for an id removes the partial entry stored before it, so "ending" reads
        // back null even though 100 seconds was saved first.
        library.SaveProgress("ending", 586, 600);
        library.SaveProgress("nearly", 100, 1000);
        library.SaveProgress("nearly", 960, 1000);

        var reloaded = new LibraryService();
        Assert.Null(reloaded.GetProgress("short"));
        // 120 of 600 seconds gives a fraction of 0.2, compared to three decimal places.
        Assert.Equal(0.2, reloaded.GetProgress("kept")!.Fraction, 3);
        Assert.Null(reloaded.GetProgress("ending"));
        Assert.Null(reloaded.GetProgress("nearly"));

        reloaded.AddToHistory(MakeVideo(1));
        // ClearHistory also wipes saved progress, which the reload of "kept" checks.
        reloaded.ClearHistory();
        Assert.Null(new LibraryService().GetProgress("kept"));
        Assert.Empty(new LibraryService().History);
    }

    [Fact]
    public void CorruptLibraryFile_StartsEmpty_AndIsOverwritten()
    {
        var folder = TestEnvironment.NewDataFolder();
        // NewDataFolder creates only the temporary root, so the app's own folder must be made
        // before the file can be written there.
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, "library.json"), "{ not json");

        var library = new LibraryService();
        Assert.Empty(library.History);
        // Adding to history replaces the unreadable file, so a new instance reads v1 back.
        library.AddToHistory(MakeVideo(1));
        Assert.Equal("v1", new LibraryService().History.Single().Id);
    }
}
