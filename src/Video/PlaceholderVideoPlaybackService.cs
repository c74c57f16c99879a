/*
 * Implements the video playback interface without decoding anything. Every frame and thumbnail
 * request returns one lazily built 320×180 texture of a single colour. Size and clip-info queries
 * always succeed with fixed values, and playthrough and frame queries report 0.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Selvador.Video;

/// <summary>Stub when FFmpeg native libraries are not available.</summary>
public sealed class PlaceholderVideoPlaybackService : IVideoPlaybackService
{
    private readonly GraphicsDevice _device;
    private Texture2D? _placeholder;
    private const int DefaultWidth = 320;
    private const int DefaultHeight = 180;

    public PlaceholderVideoPlaybackService(GraphicsDevice device)
    {
        _device = device ?? throw new ArgumentNullException(nameof(device));
    }

    public bool TryGetVideoSize(string relativePath, out Point size)
    {
        size = new Point(DefaultWidth, DefaultHeight);
        return true;
    }

    public Texture2D? GetThumbnail(string relativePath) => GetPlaceholder();

    public Texture2D? GetFrame(string relativePath, bool loop, float deltaSeconds) => GetPlaceholder();

    public void Update(float deltaSeconds)
    {
    }

    public int GetPlaythroughCount(string relativePath) => 0;

    public void SeekToStart(string relativePath)
    {
    }

    public bool TryGetClipInfo(string relativePath, out VideoClipInfo info)
    {
        // Reports 30 fps with zero frames, duration and size, and turns a null path into an empty
        // name.
        info = new VideoClipInfo(relativePath ?? string.Empty, 30f, 0, 0, 0);
        return true;
    }

    public long GetCurrentFrame(string relativePath) => 0;

    private Texture2D GetPlaceholder()
    {
        // The texture is built once and reused, and rebuilt only after it has been disposed.
        if (_placeholder is not null && !_placeholder.IsDisposed)
            return _placeholder;

        var tex = new Texture2D(_device, DefaultWidth, DefaultHeight);
        var colors = new Color[DefaultWidth * DefaultHeight];
        for (int i = 0; i < colors.Length; i++)
            colors[i] = new Color(60, 40, 80, 255);

        tex.SetData(colors);
        _placeholder = tex;
        return _placeholder;
    }
}
