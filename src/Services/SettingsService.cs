/*
 * Holds user preferences and subscription bookkeeping: player defaults, startup page, channel
 * groups, pinned channels and seen video ids. Every setter and mutating method writes the whole
 * state to settings.json, in the same folder the library uses. Loading clamps and normalizes what
 * the file holds, so out-of-range values are corrected. Read failures fall back to defaults, and
 * write failures are ignored.
 */
using System.IO;
using System.Text.Json;

namespace SmartTube.Windows.Services;

public sealed class SettingsService
{
    private readonly string _path;
    private SettingsData _data = new();

    public SettingsService()
    {
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SmartTube.Windows");
        Directory.CreateDirectory(folder);
        _path = Path.Combine(folder, "settings.json");
        Load();
    }

    public int DefaultVolume
    {
        get => _data.DefaultVolume;
        // Volume is kept within 0 to 100 and speed within 0.25 to 2.0, so a speed of 3 is stored
        // as 2.
        set { _data.DefaultVolume = Math.Clamp(value, 0, 100); Save(); }
    }

    public double DefaultPlaybackSpeed
    {
        get => _data.DefaultPlaybackSpeed;
        set { _data.DefaultPlaybackSpeed = Math.Clamp(value, 0.25, 2.0); Save(); }
    }

    public bool AutoAdvance
    {
        get => _data.AutoAdvance;
        set { _data.AutoAdvance = value; Save(); }
    }

    public bool ResumePlayback
    {
        get => _data.ResumePlayback;
        set { _data.ResumePlayback = value; Save(); }
    }

    public string StartupPage
    {
        get => _data.StartupPage;
        // Only Home, History, Favorites and Search are kept. Any other value, including
        // Subscriptions, becomes Home.
        set { _data.StartupPage = NormalizeStartupPage(value); Save(); }
    }

    public string LastSubscriptionChannelId
    {
        get => _data.LastSubscriptionChannelId;
        set { _data.LastSubscriptionChannelId = value ?? string.Empty; Save(); }
    }

    /// <summary>
    /// Returns a new list sorted case-insensitively, so changes to it do not reach the stored
    /// groups.
    /// </summary>
    public IReadOnlyList<string> SubscriptionGroups => _data.SubscriptionGroups
        .OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
        .ToList();

    /// <summary>
    /// An empty string means the channel has no group.
    /// </summary>
    public string GetSubscriptionChannelGroup(string channelId)
        => _data.SubscriptionChannelGroups.TryGetValue(channelId, out var group) ? group : string.Empty;

    public void AddSubscriptionGroup(string name)
    {
        name = (name ?? string.Empty).Trim();
        // Duplicates are matched case-insensitively. Adding "music" when "Music" exists does
        // nothing, and the first spelling is kept.
        if (string.IsNullOrWhiteSpace(name) || _data.SubscriptionGroups.Contains(name, StringComparer.OrdinalIgnoreCase))
            return;

        _data.SubscriptionGroups.Add(name);
        Save();
    }

    public void SetSubscriptionChannelGroup(string channelId, string group)
    {
        if (string.IsNullOrWhiteSpace(channelId))
            return;

        group = (group ?? string.Empty).Trim();
        // A blank name or All clears the assignment instead of creating a group called All.
        if (string.IsNullOrWhiteSpace(group) || group.Equals("All", StringComparison.OrdinalIgnoreCase))
            _data.SubscriptionChannelGroups.Remove(channelId);
        else
        {
            // The group is created if missing, which can write the file once before the write
            // below. The mapping keeps the caller's spelling even when the stored group differs
            // only in case.
            AddSubscriptionGroup(group);
            _data.SubscriptionChannelGroups[channelId] = group;
        }

        Save();
    }

    public bool DeleteSubscriptionGroup(string name)
    {
        name = (name ?? string.Empty).Trim();
        // All can never be deleted. False is also returned when no group matched.
        if (string.IsNullOrWhiteSpace(name) || name.Equals("All", StringComparison.OrdinalIgnoreCase))
            return false;

        var removed = _data.SubscriptionGroups.RemoveAll(g => g.Equals(name, StringComparison.OrdinalIgnoreCase));
        if (removed <= 0)
            return false;

        // The keys are copied with ToList first, because removing from the dictionary while
        // enumerating it would throw.
        foreach (var channelId in _data.SubscriptionChannelGroups
            .Where(kvp => kvp.Value.Equals(name, StringComparison.OrdinalIgnoreCase))
            .Select(kvp => kvp.Key)
            .ToList())
        {
            _data.SubscriptionChannelGroups.Remove(channelId);
        }

        Save();
        return true;
    }

    public bool IsSubscriptionChannelPinned(string channelId)
        => !string.IsNullOrWhiteSpace(channelId) && _data.PinnedSubscriptionChannelIds.Contains(channelId, StringComparer.Ordinal);

    public void ToggleSubscriptionChannelPinned(string channelId)
    {
        if (string.IsNullOrWhiteSpace(channelId))
            return;

        // Pinned ids are compared ordinally, so case matters here, unlike group names.
        var index = _data.PinnedSubscriptionChannelIds.FindIndex(id => id.Equals(channelId, StringComparison.Ordinal));
        if (index >= 0)
            _data.PinnedSubscriptionChannelIds.RemoveAt(index);
        else
            _data.PinnedSubscriptionChannelIds.Add(channelId);

        Save();
    }

    public bool IsSubscriptionVideoSeen(string videoId)
        => !string.IsNullOrWhiteSpace(videoId) && _data.SeenSubscriptionVideoIds.Contains(videoId, StringComparer.Ordinal);

    public void MarkSubscriptionVideoSeen(string videoId)
    {
        if (string.IsNullOrWhiteSpace(videoId) || IsSubscriptionVideoSeen(videoId))
            return;

        _data.SeenSubscriptionVideoIds.Add(videoId);
        // New ids are appended, so trimming from the front drops the oldest. At 5001 entries, one
        // id is removed from index 0.
        if (_data.SeenSubscriptionVideoIds.Count > 5000)
            _data.SeenSubscriptionVideoIds.RemoveRange(0, _data.SeenSubscriptionVideoIds.Count - 5000);
        Save();
    }

    public void MarkSubscriptionVideosSeen(IEnumerable<string> videoIds)
    {
        var changed = false;
        // Ids already seen are skipped, including repeats within the same call. The file is
        // written once at the end, and only if something was added.
        foreach (var videoId in videoIds.Where(id => !string.IsNullOrWhiteSpace(id)))
        {
            if (_data.SeenSubscriptionVideoIds.Contains(videoId, StringComparer.Ordinal))
                continue;

            _data.SeenSubscriptionVideoIds.Add(videoId);
            changed = true;
        }

        if (!changed)
            return;

        if (_data.SeenSubscriptionVideoIds.Count > 5000)
            _data.SeenSubscriptionVideoIds.RemoveRange(0, _data.SeenSubscriptionVideoIds.Count - 5000);
        Save();
    }

    private void Load()
    {
        try
        {
            if (File.Exists(_path))
                _data = JsonSerializer.Deserialize<SettingsData>(File.ReadAllText(_path)) ?? new SettingsData();
            // Properties missing from the file keep the defaults set in SettingsData, and the
            // clamps here bring stored values back into range.
            _data.DefaultVolume = Math.Clamp(_data.DefaultVolume, 0, 100);
            _data.DefaultPlaybackSpeed = Math.Clamp(_data.DefaultPlaybackSpeed, 0.25, 2.0);
            _data.StartupPage = NormalizeStartupPage(_data.StartupPage);
            _data.SeenSubscriptionVideoIds ??= [];
            _data.PinnedSubscriptionChannelIds ??= [];
            _data.SubscriptionGroups ??= [];
            _data.SubscriptionChannelGroups ??= [];
        }
        catch
        {
            _data = new SettingsData();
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
            // Settings should never block playback or navigation.
        }
    }

    /// <summary>
    /// Matching is case-sensitive, so "history" or null becomes Home.
    /// </summary>
    private static string NormalizeStartupPage(string? page) => page switch
    {
        "History" => "History",
        "Favorites" => "Favorites",
        "Search" => "Search",
        _ => "Home"
    };

    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    private sealed class SettingsData
    {
        public int DefaultVolume { get; set; } = 100;
        public double DefaultPlaybackSpeed { get; set; } = 1.0;
        public bool AutoAdvance { get; set; } = true;
        public bool ResumePlayback { get; set; } = true;
        public string StartupPage { get; set; } = "Home";
        public string LastSubscriptionChannelId { get; set; } = string.Empty;
        public List<string> SeenSubscriptionVideoIds { get; set; } = [];
        public List<string> PinnedSubscriptionChannelIds { get; set; } = [];
        public List<string> SubscriptionGroups { get; set; } = [];
        public Dictionary<string, string> SubscriptionChannelGroups { get; set; } = new();
    }
}
