/*
 * Serves decoded video frames as MonoGame textures, keyed by relative path without regard to case.
 * Each clip gets one FfmpegVideoPlayer and one texture, held together in _states. Size, thumbnail,
 * frame and clip-info queries go through GetOrCreate, which resolves the path and opens the clip
 * on first use. Playthrough, seek and current-frame queries only read clips already in _states and
 * otherwise return 0 or do nothing. Frames reach the GPU through UploadTexture, which copies the
 * player's RGBA buffer only when it changed. Update must run once per game tick, since its counter
 * limits every clip to one advance per tick.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Selvador.Video;

public sealed class FfmpegVideoPlaybackService : IVideoPlaybackService, IDisposable
{
    private readonly GraphicsDevice _device;
    /// <summary>
    /// Keys ignore case, so "Intro.mp4" and "intro.mp4" share one player. A path whose open failed
    /// is also stored here, as an unopened state.
    /// </summary>
    private readonly Dictionary<string, VideoState> _states = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Delta from the latest Update, used by GetFrame when its own delta is zero or negative.
    /// </summary>
    private float _lastDelta;
    /// <summary>
    /// Tick number, compared with each VideoState.LastAdvancedFrame so a clip drawn several times
    /// in one tick advances once.
    /// </summary>
    private int _frameCounter;

    public FfmpegVideoPlaybackService(GraphicsDevice device)
    {
        _device = device ?? throw new ArgumentNullException(nameof(device));
    }

    public static bool IsFfmpegAvailable()
    {
        // Points FFmpeg.AutoGen at a bundled native folder before the first native call loads the
        // libraries.
        TrySetRootPath();
        try
        {
            // Any exception from this probe, including a missing native library, makes the method
            // return false.
            FFmpeg.AutoGen.ffmpeg.avformat_version();
            return true;
        }
        catch (System.DllNotFoundException)
        {
            return false;
        }
        catch
        {
            return false;
        }
    }

    private static void TrySetRootPath()
    {
        // Candidates are tried in order: the three platform runtime folders, then the application
        // folder.
        string baseDir = AppContext.BaseDirectory;
        string[] candidates =
        [
            Path.Combine(baseDir, "runtimes", "win-x64", "native"),
            Path.Combine(baseDir, "runtimes", "linux-x64", "native"),
            Path.Combine(baseDir, "runtimes", "osx-x64", "native"),
            baseDir
        ];

        foreach (string candidate in candidates)
        {
            if (!Directory.Exists(candidate))
                continue;

            // The first existing folder holding a file whose name starts with "avcodec" becomes
            // RootPath. When none match, RootPath is left as it was.
            var dlls = Directory.GetFiles(candidate, "avcodec*");
            if (dlls.Length > 0)
            {
                FFmpeg.AutoGen.ffmpeg.RootPath = candidate;
                return;
            }
        }
    }

    public bool TryGetVideoSize(string relativePath, out Point size)
    {
        size = Point.Zero;
        VideoState state = GetOrCreate(relativePath);
        // A null state (empty path, unresolved file or failed open) and a closed player both make
        // this comparison true.
        if (state?.Player.IsOpen != true)
            return false;

        size = new Point(state.Player.Width, state.Player.Height);
        return true;
    }

    /// <summary>
    /// Returns the current decoded frame as a texture without advancing the timeline.
    /// </summary>
    public Texture2D? GetThumbnail(string relativePath)
    {
        VideoState state = GetOrCreate(relativePath);
        // This needs a decoded frame, not just an open player. Open decodes the first frame, so a
        // newly opened clip shows its first picture.
        if (state?.Player.HasFrame != true)
            return null;

        UploadTexture(state);
        return state.Texture;
    }

    public Texture2D? GetFrame(string relativePath, bool loop, float deltaSeconds)
    {
        VideoState state = GetOrCreate(relativePath);
        if (state?.Player.IsOpen != true)
            return null;

        // If this is called twice in one tick, the second call finds LastAdvancedFrame equal to
        // _frameCounter and only re-uploads, so a clip drawn in two places does not play at double
        // speed.
        float advanceDelta = deltaSeconds > 0f ? deltaSeconds : _lastDelta;
        if (state.LastAdvancedFrame != _frameCounter)
        {
            state.LastAdvancedFrame = _frameCounter;
            if (state.Player.Advance(advanceDelta, loop))
                state.TextureDirty = true;
        }

        UploadTexture(state);
        return state.Texture;
    }

    public void Update(float deltaSeconds)
    {
        _lastDelta = deltaSeconds;
        _frameCounter++;
    }

    public int GetPlaythroughCount(string relativePath)
    {
        if (string.IsNullOrEmpty(relativePath))
            return 0;

        if (_states.TryGetValue(relativePath, out VideoState? state) && state.Player.IsOpen)
            return state.Player.PlaythroughCount;

        return 0;
    }

    public void SeekToStart(string relativePath)
    {
        if (string.IsNullOrEmpty(relativePath))
            return;

        if (_states.TryGetValue(relativePath, out VideoState? state) && state.Player.IsOpen)
        {
            state.Player.SeekToStart();
            state.TextureDirty = true;
            // Resetting to 0 lets the next GetFrame advance the clip again as soon as the tick
            // counter differs from 0.
            state.LastAdvancedFrame = 0;
        }
    }

    public bool TryGetClipInfo(string relativePath, out VideoClipInfo info)
    {
        info = default;
        if (string.IsNullOrWhiteSpace(relativePath))
            return false;

        VideoState state = GetOrCreate(relativePath);
        if (state?.Player.IsOpen != true)
            return false;

        // The size comes from the resolved file on disk and stays 0 when the path no longer
        // resolves.
        long fileSize = 0;
        string resolved = ResolveVideoPath(relativePath);
        if (!string.IsNullOrEmpty(resolved) && File.Exists(resolved))
            fileSize = new FileInfo(resolved).Length;

        info = new VideoClipInfo(
            relativePath,
            state.Player.FramesPerSecond,
            state.Player.TotalFrames,
            state.Player.DurationSeconds,
            fileSize);
        return true;
    }

    public long GetCurrentFrame(string relativePath)
    {
        if (string.IsNullOrEmpty(relativePath))
            return 0;

        if (_states.TryGetValue(relativePath, out VideoState? state) && state.Player.IsOpen)
            return state.Player.CurrentFrameIndex;

        return 0;
    }

    private VideoState? GetOrCreate(string relativePath)
    {
        if (string.IsNullOrEmpty(relativePath))
            return null;

        if (_states.TryGetValue(relativePath, out VideoState? existing))
        {
            // A stored state whose open failed stays unopened, so later calls return null without
            // trying the file again.
            return existing.Player.IsOpen ? existing : null;
        }

        string? fullPath = ResolveVideoPath(relativePath);
        if (fullPath is null)
            return null;

        var state = new VideoState();
        if (!state.Player.Open(fullPath))
        {
            state.Dispose();
            // Stores a fresh unopened state so the failure is remembered under this key.
            _states[relativePath] = new VideoState();
            return null;
        }

        // Marks the texture dirty so the first UploadTexture copies the frame that Open decoded.
        state.TextureDirty = true;

        _states[relativePath] = state;
        return state;
    }

    /// <summary>
    /// Both slash kinds become the platform separator, and lookups go in order: base directory
    /// Data/Video, then working-directory Data/Video, then a rooted path as given, then the path
    /// relative to the working directory. For example, "clips/intro.mp4" is first tried as
    /// BaseDirectory/Data/Video/clips/intro.mp4.
    /// </summary>
    private static string? ResolveVideoPath(string relativePath)
    {
        if (string.IsNullOrWhiteSpace(relativePath))
            return null;

        string normalized = relativePath.Trim().Replace('/', Path.DirectorySeparatorChar)
            .Replace('\\', Path.DirectorySeparatorChar);

        string byBase = Path.Combine(AppContext.BaseDirectory, "Data", "Video", normalized);
        if (File.Exists(byBase))
            return Path.GetFullPath(byBase);

        string byCwd = Path.Combine(Environment.CurrentDirectory, "Data", "Video", normalized);
        if (File.Exists(byCwd))
            return Path.GetFullPath(byCwd);

        if (Path.IsPathRooted(relativePath) && File.Exists(relativePath))
            return Path.GetFullPath(relativePath);

        if (File.Exists(normalized))
            return Path.GetFullPath(normalized);

        return null;
    }

    private void UploadTexture(VideoState state)
    {
        if (!state.Player.HasFrame)
            return;

        int width = state.Player.Width;
        int height = state.Player.Height;

        // A missing, disposed or wrongly sized texture is replaced, for example after the same
        // state reopens a clip of another size. The new texture is marked dirty so it gets filled.
        if (state.Texture is null || state.Texture.IsDisposed ||
            state.Texture.Width != width || state.Texture.Height != height)
        {
            state.Texture?.Dispose();
            state.Texture = new Texture2D(_device, width, height);
            state.TextureDirty = true;
        }

        // Copies only when the player's buffer changed, so repeated thumbnail or frame calls in a
        // tick skip the GPU copy.
        if (state.TextureDirty)
        {
            state.Texture.SetData(state.Player.RgbaData);
            state.TextureDirty = false;
        }
    }

    public void Dispose()
    {
        // Releases every player's native resources and every texture. Once the dictionary is
        // cleared, later queries open clips anew.
        foreach (VideoState state in _states.Values)
            state.Dispose();

        _states.Clear();
    }

    /// <summary>
    /// Holds one clip's player and GPU texture, whether the texture is behind the player's buffer,
    /// and the tick in which the clip last advanced.
    /// </summary>
    private sealed class VideoState : IDisposable
    {
        public FfmpegVideoPlayer Player = new();
        public Texture2D? Texture;
        public bool TextureDirty;
        public int LastAdvancedFrame;

        public void Dispose()
        {
            Player.Dispose();
            Texture?.Dispose();
        }
    }
}
