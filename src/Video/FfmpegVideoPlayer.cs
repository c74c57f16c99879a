/*
 * Decodes one video stream of a local file with FFmpeg and keeps the latest frame as packed RGBA
 * bytes. Open builds the native objects (container, decoder, pixel converter, frame and packet)
 * and decodes the first frame. Advance adds elapsed time and, once a frame's duration has passed,
 * calls DecodeNextFrame, which feeds packets to the decoder and converts its output through
 * ConvertFrameToRgba. Running out of frames counts a playthrough, and SeekToStart rewinds when
 * looping. Close frees the native objects and is called at the start of Open, on each Open failure
 * and by Dispose.
 */
using FFmpeg.AutoGen;
using Microsoft.Xna.Framework.Graphics;

namespace Selvador.Video;

/// <summary>
/// Decodes a local video file to RGBA frames using FFmpeg.
/// </summary>
internal sealed partial class FfmpegVideoPlayer : IDisposable
{
    /// <summary>
    /// Stays -1 until a video stream is chosen. Packets from any other stream are skipped.
    /// </summary>
    private int _streamIndex = -1;
    private unsafe AVFormatContext* _formatCtx;
    private unsafe AVCodecContext* _codecCtx;
    private unsafe SwsContext* _swsCtx;
    private unsafe AVFrame* _decodedFrame;
    private unsafe AVPacket* _packet;
    private byte[] _rgbaBuffer = Array.Empty<byte>();
    /// <summary>
    /// Seconds per frame, the reciprocal of FramesPerSecond.
    /// </summary>
    private double _frameDuration;
    /// <summary>
    /// Seconds added by Advance that have not yet been spent on a frame.
    /// </summary>
    private double _elapsed;
    private bool _opened;
    private bool _disposed;
    private bool _hasFirstFrame;
    /// <summary>
    /// Set when decoding runs out. It keeps PlaythroughCount from rising again until SeekToStart
    /// clears it.
    /// </summary>
    private bool _reachedEnd;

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
    /// Opens the file, sets up the decoder of its best video stream and an RGBA converter, reads the
    /// rate, length and frame count, and decodes the first frame. Returns false when any step fails.
    /// </summary>
    public unsafe bool Open(string path)
    {
        // Closing first releases the native objects of any clip opened before.
        Close();
        AVFormatContext* formatCtx = null;
        if (ffmpeg.avformat_open_input(&formatCtx, path, null, null) < 0)
            return false;

        _formatCtx = formatCtx;
        // av_find_best_stream also fills codec with a decoder for the chosen stream, and that
        // decoder is opened below.
        AVCodec* codec = null;
        if (ffmpeg.avformat_find_stream_info(_formatCtx, null) < 0
            || (_streamIndex = ffmpeg.av_find_best_stream(_formatCtx, AVMediaType.AVMEDIA_TYPE_VIDEO, -1, -1, &codec, 0)) < 0)
        {
            Close();
            return false;
        }

        AVStream* stream = _formatCtx->streams[_streamIndex];
        _codecCtx = ffmpeg.avcodec_alloc_context3(codec);
        if (_codecCtx == null
            || ffmpeg.avcodec_parameters_to_context(_codecCtx, stream->codecpar) < 0
            || ffmpeg.avcodec_open2(_codecCtx, codec, null) < 0)
        {
            Close();
            return false;
        }

        Width = _codecCtx->width;
        Height = _codecCtx->height;
        _swsCtx = ffmpeg.sws_getContext(Width, Height, _codecCtx->pix_fmt, Width, Height, AVPixelFormat.AV_PIX_FMT_RGBA, ffmpeg.SWS_BILINEAR, null, null, null);
        _decodedFrame = ffmpeg.av_frame_alloc();
        _packet = ffmpeg.av_packet_alloc();
        if (Width <= 0 || Height <= 0 || _swsCtx == null || _decodedFrame == null || _packet == null)
        {
            Close();
            return false;
        }

        // Four bytes per pixel, so 1920×1080 needs 8,294,400 bytes.
        _rgbaBuffer = new byte[Width * Height * 4];
        // The average rate is used when known, otherwise the base rate. For example, 30000/1001
        // gives about 29.97 fps and a frame duration of about 0.0334 s. With neither rate valid,
        // the fallback is 25 fps.
        AVRational rate = stream->avg_frame_rate.num > 0 ? stream->avg_frame_rate : stream->r_frame_rate;
        FramesPerSecond = rate.num > 0 && rate.den > 0 ? (float)ffmpeg.av_q2d(rate) : 25f;
        _frameDuration = 1.0 / FramesPerSecond;
        // The stream duration is in time_base units. The fallback is the container duration in
        // AV_TIME_BASE units, with a negative value held at 0.
        DurationSeconds = stream->duration > 0
            ? (float)(stream->duration * ffmpeg.av_q2d(stream->time_base))
            : Math.Max(0f, _formatCtx->duration / (float)ffmpeg.AV_TIME_BASE);
        // Without a frame count from the stream, it is estimated: 12.5 s at 24 fps rounds to 300.
        TotalFrames = stream->nb_frames > 0 ? stream->nb_frames : (long)Math.Round(DurationSeconds * FramesPerSecond);
        CurrentFrameIndex = 0;
        PlaythroughCount = 0;
        _elapsed = 0.0;
        _hasFirstFrame = false;
        _opened = true;
        // The result is ignored: Open returns true even if no frame decoded, and HasFrame then
        // stays false.
        DecodeNextFrame();
        return true;
    }

    /// <summary>
    /// Converts the decoded frame into the RGBA buffer (4 bytes a pixel, rows packed).
    /// </summary>
    private unsafe void ConvertFrameToRgba()
    {
        // Pins the managed buffer so sws_scale can write through the pointer. A destination stride
        // of Width*4 leaves no padding between rows.
        fixed (byte* dst = _rgbaBuffer)
        {
            ffmpeg.sws_scale(_swsCtx, _decodedFrame->data, _decodedFrame->linesize, 0, Height, new[] { dst }, new[] { Width * 4 });
        }
    }

    /// <summary>
    /// Advances the internal timeline. If the current frame is still displayed, returns false.
    /// Returns true when a new frame is ready for upload.
    /// </summary>
    public bool Advance(float deltaSeconds, bool loop)
    {
        if (!_opened || _disposed)
            return false;

        // At most one frame is decoded per call, and any leftover time carries over. At 25 fps
        // (0.04 s), a delta of 0.1 s leaves 0.06 s for the next call.
        _elapsed += deltaSeconds;

        if (_elapsed < _frameDuration)
            return false;

        _elapsed -= _frameDuration;

        // Cap catch-up to avoid huge jumps after a long hitch.
        if (_elapsed > _frameDuration * 3.0)
            _elapsed = 0.0;

        // At the end of the stream, a playthrough is counted once. Without looping, later calls
        // keep returning false until a seek.
        if (!DecodeNextFrame())
        {
            if (!_reachedEnd)
                PlaythroughCount++;
            _reachedEnd = true;
            if (!loop)
                return false;

            SeekToStart();
            // True only when the rewind decoded a frame.
            return CurrentFrameIndex > 0;
        }

        return true;
    }

    private unsafe bool DecodeNextFrame()
    {
        while (true)
        {
            // av_read_frame fails at the end of the file or on a read error.
            int readResult = ffmpeg.av_read_frame(_formatCtx, _packet);
            if (readResult < 0)
            {
                // A null packet makes the decoder return the frames it still holds. The method
                // returns false once none remain.
                ffmpeg.avcodec_send_packet(_codecCtx, null);
                if (ffmpeg.avcodec_receive_frame(_codecCtx, _decodedFrame) < 0)
                    return false;
                break;
            }

            if (_packet->stream_index != _streamIndex)
            {
                // Packets from other streams, such as audio, are released unread.
                ffmpeg.av_packet_unref(_packet);
                continue;
            }

            int sendResult = ffmpeg.avcodec_send_packet(_codecCtx, _packet);
            // Unreferencing right after sending lets the same packet object take the next read.
            ffmpeg.av_packet_unref(_packet);

            // Rejected packets are skipped. A failed receive, when the decoder wants more input,
            // loops back to read another packet.
            if (sendResult < 0)
                continue;

            int receiveResult = ffmpeg.avcodec_receive_frame(_codecCtx, _decodedFrame);
            if (receiveResult >= 0)
                break;
        }

        ConvertFrameToRgba();
        _hasFirstFrame = true;
        // Counts frames decoded since Open or SeekToStart, so it is 1 right after either.
        CurrentFrameIndex++;
        return true;
    }

    /// <summary>
    /// Seeks back to the first keyframe and decodes the initial frame.
    /// </summary>
    public unsafe void SeekToStart()
    {
        AVStream* stream = _formatCtx->streams[_streamIndex];
        // A negative (unknown) start time becomes 0. The value is in the stream's time_base units.
        long firstTimestamp = stream->start_time >= 0 ? stream->start_time : 0;

        // The backward flag seeks to the keyframe at or before the timestamp. Flushing then drops
        // frames the decoder buffered before the seek.
        ffmpeg.av_seek_frame(_formatCtx, _streamIndex, firstTimestamp, ffmpeg.AVSEEK_FLAG_BACKWARD);
        ffmpeg.avcodec_flush_buffers(_codecCtx);

        CurrentFrameIndex = 0;
        _reachedEnd = false;
        _elapsed = 0.0;
        // Shows the first frame again and sets CurrentFrameIndex to 1. PlaythroughCount is kept.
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
            // The free functions take the address of a pointer, so a local copy is passed and the
            // field is cleared afterwards.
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

        // Width, Height, the RGBA buffer and HasFrame keep their last values.
        _streamIndex = -1;
        _opened = false;
        FramesPerSecond = 0f;
        TotalFrames = 0;
        DurationSeconds = 0f;
    }

    public void Dispose()
    {
        // A second Dispose does nothing.
        if (_disposed)
            return;

        _disposed = true;
        Close();
    }
}
