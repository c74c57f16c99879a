using FFmpeg.AutoGen;
using Microsoft.Xna.Framework.Graphics;

namespace Selvador.Video;

/// <summary>
/// Decodes a local video file to RGBA frames using FFmpeg.
/// </summary>
internal sealed partial class FfmpegVideoPlayer : IDisposable
{
    private int _streamIndex = -1;
    private unsafe AVFormatContext* _formatCtx;
    private unsafe AVCodecContext* _codecCtx;
    private unsafe SwsContext* _swsCtx;
    private unsafe AVFrame* _decodedFrame;
    private unsafe AVPacket* _packet;
    private byte[] _rgbaBuffer = Array.Empty<byte>();
    private double _frameDuration;
    private double _elapsed;
    private bool _opened;
    private bool _disposed;
    private bool _hasFirstFrame;

    public int Width { get; private set; }
    public int Height { get; private set; }
    public bool IsOpen => _opened && !_disposed;
    public byte[] RgbaData => _rgbaBuffer;
    public bool HasFrame => _hasFirstFrame;
    public float FramesPerSecond { get; private set; }
    public long TotalFrames { get; private set; }
    public float DurationSeconds { get; private set; }
    public long CurrentFrameIndex { get; private set; }
    public int PlaythroughCount { get; private set; }

    /// <summary>
    /// Advances the internal timeline. If the current frame is still displayed, returns false.
    /// Returns true when a new frame is ready for upload.
    /// </summary>
    public bool Advance(float deltaSeconds, bool loop)
    {
        if (!_opened || _disposed)
            return false;

        _elapsed += deltaSeconds;

        if (_elapsed < _frameDuration)
            return false;

        _elapsed -= _frameDuration;

        // Cap catch-up to avoid huge jumps after a long hitch.
        if (_elapsed > _frameDuration * 3.0)
            _elapsed = 0.0;

        if (!DecodeNextFrame())
        {
            PlaythroughCount++;
            if (!loop)
                return false;

            SeekToStart();
            return DecodeNextFrame();
        }

        return true;
    }

    private unsafe bool DecodeNextFrame()
    {
        while (true)
        {
            int readResult = ffmpeg.av_read_frame(_formatCtx, _packet);
            if (readResult < 0)
                return false;

            if (_packet->stream_index != _streamIndex)
            {
                ffmpeg.av_packet_unref(_packet);
                continue;
            }

            int sendResult = ffmpeg.avcodec_send_packet(_codecCtx, _packet);
            ffmpeg.av_packet_unref(_packet);

            if (sendResult < 0)
                continue;

            int receiveResult = ffmpeg.avcodec_receive_frame(_codecCtx, _decodedFrame);
            if (receiveResult >= 0)
                break;
        }

        ConvertFrameToRgba();
        _hasFirstFrame = true;
        CurrentFrameIndex++;
        return true;
    }

    /// <summary>
    /// Seeks back to the first keyframe and decodes the initial frame.
    /// </summary>
    public unsafe void SeekToStart()
    {
        AVStream* stream = _formatCtx->streams[_streamIndex];
        long firstTimestamp = stream->start_time >= 0 ? stream->start_time : 0;

        ffmpeg.av_seek_frame(_formatCtx, _streamIndex, firstTimestamp, ffmpeg.AVSEEK_FLAG_BACKWARD);
        ffmpeg.avcodec_flush_buffers(_codecCtx);

        CurrentFrameIndex = 0;
        _elapsed = _frameDuration;
        DecodeNextFrame();
    }

    private unsafe void Close()
    {
        if (_swsCtx != null)
        {
            ffmpeg.sws_freeContext(_swsCtx);
            _swsCtx = null;
        }

        if (_decodedFrame != null)
        {
            AVFrame* frame = _decodedFrame;
            ffmpeg.av_frame_free(&frame);
            _decodedFrame = null;
        }

        if (_packet != null)
        {
            AVPacket* packet = _packet;
            ffmpeg.av_packet_free(&packet);
            _packet = null;
        }

        if (_codecCtx != null)
        {
            AVCodecContext* ctx = _codecCtx;
            ffmpeg.avcodec_free_context(&ctx);
            _codecCtx = null;
        }

        if (_formatCtx != null)
        {
            AVFormatContext* ctx = _formatCtx;
            ffmpeg.avformat_close_input(&ctx);
            _formatCtx = null;
        }

        _streamIndex = -1;
        _opened = false;
        FramesPerSecond = 0f;
        TotalFrames = 0;
        DurationSeconds = 0f;
    }

    public void Dispose()
    {
        if (_disposed)
            return;

        _disposed = true;
        Close();
    }
}
