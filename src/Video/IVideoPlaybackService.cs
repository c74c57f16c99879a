/*
 * Video clips are addressed by relative path. The service offers size, thumbnail and frame
 * lookups, a global Update step, playthrough counts, seeking to the start, clip info and the
 * current frame number. Thumbnail and frame lookups may return null.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Selvador.Video
{
    public interface IVideoPlaybackService
    {
        bool TryGetVideoSize(string relativePath, out Point size);
        Texture2D? GetThumbnail(string relativePath);
        Texture2D? GetFrame(string relativePath, bool loop, float deltaSeconds = 0f);
        void Update(float deltaSeconds);
        int GetPlaythroughCount(string relativePath);
        void SeekToStart(string relativePath);
        bool TryGetClipInfo(string relativePath, out VideoClipInfo info);
        long GetCurrentFrame(string relativePath);
    }
}
