/*
 * Immutable channel record whose equality compares all six values.
 */
namespace SmartTube.Windows.Services;

/// <summary>
/// Callers may omit NewCount and IsPinned, which default to 0 and false.
/// </summary>
public sealed record YouTubeChannel(
    string Id,
    string Title,
    string ThumbnailUrl,
    string UploadsPlaylistId,
    int NewCount = 0,
    bool IsPinned = false);
