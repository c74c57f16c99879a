/*
 * Immutable summary of one clip: name, frame rate, frame count, duration in seconds and file size
 * in bytes. A null name is stored as empty.
 */
namespace Selvador.Video;

public readonly struct VideoClipInfo
{
    public string FullName { get; }
    public float Fps { get; }
    public long TotalFrames { get; }
    public float DurationSeconds { get; }
    public long FileSizeBytes { get; }

    public VideoClipInfo(string fullName, float fps, long totalFrames, float durationSeconds, long fileSizeBytes)
    {
        FullName = fullName ?? string.Empty;
        Fps = fps;
        TotalFrames = totalFrames;
        DurationSeconds = durationSeconds;
        FileSizeBytes = fileSizeBytes;
    }
}
