using SmartTube.Windows.Core.Models;

namespace SmartTube.Windows.Core.Interfaces;

/// <summary>Public YouTube data: the home feed and search.</summary>
public interface IYouTubeService
{
    Task<IReadOnlyList<Video>> GetHomeVideosAsync();

    Task<IReadOnlyList<Video>> SearchAsync(string query);
}
