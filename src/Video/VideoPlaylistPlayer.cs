/*
 * Walks a playlist of groups, each an ordered list of video entries. A group is drawn by weighted
 * random score, its entries play in order, each for Repeat playthroughs, and then another group is
 * drawn. The caller reports each finished playthrough through OnVideoFinished and reads
 * CurrentVideoPath. Play finishes, with an empty path, once LoopCount groups have been used when
 * LoopCount is positive, or on the first report when there are no groups.
 */
using Selvador.Data;

namespace Selvador.Video;

/// <summary>
/// Plays playlist groups with weighted random selection (Score) and per-entry Repeat.
/// </summary>
public sealed class VideoPlaylistPlayer
{
    private readonly VideoPlaylistData _playlist;
    private readonly Random _rng;

    private int _currentPlaylistIndex;
    private int _currentVideoIndex;
    private int _currentRepeat;
    /// <summary>
    /// Counts groups completed or skipped for being empty, compared against LoopCount.
    /// </summary>
    private int _playlistPlaysUsed;
    private bool _finished;

    public bool IsFinished => _finished;

    /// <summary>
    /// Entries are played back until playthrough count reaches Repeat, then the next entry.
    /// </summary>
    public bool CurrentVideoLoops => true;

    public string CurrentVideoPath { get; private set; } = string.Empty;

    public VideoPlaylistPlayer(VideoPlaylistData playlist, Random? rng = null)
    {
        _playlist = playlist ?? throw new ArgumentNullException(nameof(playlist));
        _rng = rng ?? new Random();
        Reset();
    }

    public void Reset()
    {
        _playlistPlaysUsed = 0;
        _finished = false;
        _currentRepeat = 0;
        _currentVideoIndex = 0;
        // Picks the starting group by weight. CurrentVideoPath is empty if that group has no
        // usable entry.
        _currentPlaylistIndex = SelectRandomPlaylist();
        UpdateCurrentVideoPath();
    }

    /// <summary>
    /// Called when the active clip reports a completed playthrough.
    /// </summary>
    public void OnVideoFinished()
    {
        if (_finished)
            return;

        if (_playlist.Playlists is null || _playlist.Playlists.Count == 0)
        {
            _finished = true;
            CurrentVideoPath = string.Empty;
            return;
        }

        VideoPlaylistGroupData? group = GetCurrentGroup();
        if (group?.Videos is null || group.Videos.Count == 0)
        {
            AdvanceToNextPlaylist();
            return;
        }

        VideoPlaylistEntryData? entry = GetCurrentEntry(group);
        if (entry is null)
        {
            AdvanceToNextPlaylist();
            return;
        }

        _currentRepeat++;
        // An entry with Repeat 3 needs three reports before moving on. A Repeat of 1 or less moves
        // on after every report.
        if (_currentRepeat < entry.Repeat)
            return;

        _currentRepeat = 0;
        _currentVideoIndex++;

        if (_currentVideoIndex < group.Videos.Count)
        {
            UpdateCurrentVideoPath();
            return;
        }

        AdvanceToNextPlaylist();
    }

    private void AdvanceToNextPlaylist()
    {
        _playlistPlaysUsed++;

        // A LoopCount of 0 or less never finishes. With LoopCount 2, play ends when the second
        // group is used up.
        if (_playlist.LoopCount > 0 && _playlistPlaysUsed >= _playlist.LoopCount)
        {
            _finished = true;
            CurrentVideoPath = string.Empty;
            return;
        }

        _currentPlaylistIndex = SelectRandomPlaylist();
        _currentVideoIndex = 0;
        _currentRepeat = 0;
        UpdateCurrentVideoPath();
    }

    /// <summary>
    /// Negative scores count as 0. With scores [3, 0, 2] the total is 5 and the roll is 1–5: rolls
    /// 1–3 pick index 0, 4–5 pick index 2, and index 1 is never picked. An empty list gives -1, a
    /// single group gives 0 without a roll, and an all-zero total gives 0.
    /// </summary>
    private int SelectRandomPlaylist()
    {
        if (_playlist.Playlists is null || _playlist.Playlists.Count == 0)
            return -1;

        if (_playlist.Playlists.Count == 1)
            return 0;

        int totalScore = 0;
        foreach (VideoPlaylistGroupData group in _playlist.Playlists)
            totalScore += Math.Max(0, group.Score);

        if (totalScore <= 0)
            return 0;

        int roll = _rng.Next(1, totalScore + 1);
        int cursor = 0;

        for (int i = 0; i < _playlist.Playlists.Count; i++)
        {
            cursor += Math.Max(0, _playlist.Playlists[i].Score);
            if (roll <= cursor)
                return i;
        }

        return _playlist.Playlists.Count - 1;
    }

    private VideoPlaylistGroupData? GetCurrentGroup()
    {
        if (_playlist.Playlists is null || _currentPlaylistIndex < 0 || _currentPlaylistIndex >= _playlist.Playlists.Count)
            return null;

        return _playlist.Playlists[_currentPlaylistIndex];
    }

    private VideoPlaylistEntryData? GetCurrentEntry(VideoPlaylistGroupData group)
    {
        if (group.Videos is null || _currentVideoIndex < 0 || _currentVideoIndex >= group.Videos.Count)
            return null;

        return group.Videos[_currentVideoIndex];
    }

    private void UpdateCurrentVideoPath()
    {
        VideoPlaylistGroupData? group = GetCurrentGroup();
        VideoPlaylistEntryData? entry = group is not null ? GetCurrentEntry(group) : null;
        CurrentVideoPath = entry?.VideoPath ?? string.Empty;
    }

    /// <summary>
    /// Returns "none" when no group is selected.
    /// </summary>
    public string GetCurrentPlaylistName() => GetCurrentGroup()?.Name ?? "none";
}
