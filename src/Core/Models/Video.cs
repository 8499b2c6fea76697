namespace SmartTube.Windows.Core.Models;

/// <summary>
/// One YouTube video as the pages show it; LibraryService copies it and stores it as JSON.
/// </summary>
public sealed class Video
{
    public string Id { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string ChannelName { get; set; } = string.Empty;
    public string ThumbnailUrl { get; set; } = string.Empty;
    public TimeSpan Duration { get; set; }
    public long ViewCount { get; set; }
    public DateTimeOffset? Published { get; set; }
}
