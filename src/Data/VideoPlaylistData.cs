/*
 * Playlist of a video tile: groups of videos, one group picked at random weighted by Score, each
 * entry played Repeat times in order. LoopCount is how many group plays happen before playback
 * ends; 0 loops forever.
 */
namespace Selvador.Data;

public sealed class VideoPlaylistData
{
    public List<VideoPlaylistGroupData>? Playlists { get; set; } = new();
    public int LoopCount { get; set; }

    /// <summary>
    /// Builds a playlist from a tile's single video path and loop flag: one group holding the
    /// path once, looping forever when loop is set and playing once otherwise. A blank path gives
    /// no groups.
    /// </summary>
    public static VideoPlaylistData FromLegacy(string videoPath, bool loop)
    {
        var playlist = new VideoPlaylistData { LoopCount = loop ? 0 : 1 };
        if (!string.IsNullOrWhiteSpace(videoPath))
        {
            playlist.Playlists!.Add(new VideoPlaylistGroupData
            {
                Name = "default",
                Videos = new List<VideoPlaylistEntryData> { new VideoPlaylistEntryData { VideoPath = videoPath } }
            });
        }
        return playlist;
    }

    /// <summary>
    /// The first video path of the first group that has one, or an empty string.
    /// </summary>
    public string GetDisplayVideoPath()
    {
        return Playlists?
            .SelectMany(g => g?.Videos ?? new List<VideoPlaylistEntryData>())
            .Select(v => v?.VideoPath)
            .FirstOrDefault(p => !string.IsNullOrWhiteSpace(p)) ?? string.Empty;
    }
}

public sealed class VideoPlaylistGroupData
{
    public string Name { get; set; } = string.Empty;
    public int Score { get; set; } = 1;
    public List<VideoPlaylistEntryData>? Videos { get; set; } = new();
}

public sealed class VideoPlaylistEntryData
{
    public string VideoPath { get; set; } = string.Empty;
    public int Repeat { get; set; } = 1;
}
