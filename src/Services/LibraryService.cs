/*
 * Keeps watch history, favorites and per-video resume positions in memory, and writes all of them
 * to one JSON file in local application data after every change. The file is read once in the
 * constructor. A missing, unreadable or malformed file leaves an empty library, and write failures
 * are ignored.
 */
using System.IO;
using System.Text.Json;
using SmartTube.Windows.Core.Models;

namespace SmartTube.Windows.Services;

public sealed class LibraryService
{
    private readonly string _path;
    private LibraryData _data = new();

    public LibraryService()
    {
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SmartTube.Windows");
        Directory.CreateDirectory(folder);
        _path = Path.Combine(folder, "library.json");
        Load();
    }

    /// <summary>
    /// These return the live lists, newest first, so callers see later changes.
    /// </summary>
    public IReadOnlyList<Video> History => _data.History;
    public IReadOnlyList<Video> Favorites => _data.Favorites;

    public bool IsFavorite(string id) => _data.Favorites.Any(v => v.Id == id);

    public void AddToHistory(Video video)
    {
        // Removing any earlier entry with the same Id keeps one entry per video and moves a
        // rewatched video to the front. The list is then cut to the newest 100.
        _data.History.RemoveAll(v => v.Id == video.Id);
        _data.History.Insert(0, Clone(video));
        if (_data.History.Count > 100)
            _data.History.RemoveRange(100, _data.History.Count - 100);
        Save();
    }

    public bool ToggleFavorite(Video video)
    {
        var index = _data.Favorites.FindIndex(v => v.Id == video.Id);
        if (index >= 0)
            _data.Favorites.RemoveAt(index);
        else
            _data.Favorites.Insert(0, Clone(video));

        Save();
        // True means the video was added; false means it was removed.
        return index < 0;
    }

    public void ClearHistory()
    {
        _data.History.Clear();
        _data.Progress.Clear();
        Save();
    }

    public WatchProgress? GetProgress(string videoId)
    {
        return _data.Progress.TryGetValue(videoId, out var progress) ? progress : null;
    }

    public void SaveProgress(string videoId, double positionSeconds, double durationSeconds)
    {
        if (string.IsNullOrWhiteSpace(videoId) || durationSeconds <= 0)
            return;

        // Clamping pulls a negative or past-the-end position into range. For a 600-second video,
        // the cutoff is 570, where the 95% rule comes first. For a 200-second video, the 15-second
        // rule wins and the cutoff is 185. Positions under 10 seconds are not stored, and any
        // existing entry is left as it was.
        positionSeconds = Math.Clamp(positionSeconds, 0, durationSeconds);

        // Nearly finished or fully-watched: drop the entry instead of storing it.
        if (positionSeconds >= durationSeconds - 15 || positionSeconds / durationSeconds >= 0.95)
        {
            if (_data.Progress.Remove(videoId))
                Save();
            return;
        }

        // Don't store near-zero progress.
        if (positionSeconds < 10)
            return;

        _data.Progress[videoId] = new WatchProgress
        {
            PositionSeconds = positionSeconds,
            DurationSeconds = durationSeconds,
            UpdatedUtc = DateTimeOffset.UtcNow
        };
        Save();
    }

    public void ClearProgress(string videoId)
    {
        if (_data.Progress.Remove(videoId))
            Save();
    }

    private void Load()
    {
        try
        {
            if (File.Exists(_path))
                _data = JsonSerializer.Deserialize<LibraryData>(File.ReadAllText(_path)) ?? new LibraryData();
            // Lists or a map written as null in the file are replaced, so later calls do not meet
            // null.
            _data.History ??= [];
            _data.Favorites ??= [];
            _data.Progress ??= [];
        }
        catch
        {
            _data = new LibraryData();
        }
    }

    private void Save()
    {
        try
        {
            File.WriteAllText(_path, JsonSerializer.Serialize(_data, JsonOptions));
        }
        catch
        {
            // Library persistence should never block playback.
        }
    }

    /// <summary>
    /// Only these seven properties are copied into a new Video. Stored entries therefore share no
    /// object with the caller, and any other Video properties keep their defaults.
    /// </summary>
    private static Video Clone(Video v) => new()
    {
        Id = v.Id,
        Title = v.Title,
        ChannelName = v.ChannelName,
        ThumbnailUrl = v.ThumbnailUrl,
        Duration = v.Duration,
        ViewCount = v.ViewCount,
        Published = v.Published
    };

    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    private sealed class LibraryData
    {
        public List<Video> History { get; set; } = [];
        public List<Video> Favorites { get; set; } = [];
        public Dictionary<string, WatchProgress> Progress { get; set; } = [];
    }

    public sealed class WatchProgress
    {
        public double PositionSeconds { get; set; }
        public double DurationSeconds { get; set; }
        public DateTimeOffset UpdatedUtc { get; set; }

        /// <summary>Watched fraction in [0, 1], or 0 when the duration is unknown.</summary>
        public double Fraction => DurationSeconds > 0
            ? Math.Clamp(PositionSeconds / DurationSeconds, 0.0, 1.0)
            : 0;
    }
}
