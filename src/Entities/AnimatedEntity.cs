/*
 * Plays frame-based sprite animations for a world entity and moves it through scripted movement
 * frames: timed or instant offset steps, path segments run by a PathMovementController, and travel
 * segments that cross rooms laid out in a grid. Update records the previous position, then
 * advances the animation clock and then the movement clock, both in milliseconds. Offset frames
 * keep Position equal to _basePosition plus _movementOffset. Path frames take Position from the
 * controller, while travel frames move the base itself and write room and local coordinates back
 * into Data. Drawing, bounds and the draw-info queries recompute the same per-sprite tile layout
 * from the current frame.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Selvador.Core;
using Selvador.Data;
using Selvador.Graphics;

namespace Selvador.Entities;

public sealed class AnimatedEntity : Entity
{
    /// <summary>
    /// Shared empty lookup handed to the path controller, so path frames created here resolve no
    /// checkpoint names. It uses a case-insensitive comparer, like the animation and movement
    /// lookups.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, CheckpointData> EmptyCheckpointLookup =
        new Dictionary<string, CheckpointData>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Immutable per-tile drawing parameters filled by the draw-info queries. Origin is the sprite
    /// centre in unscaled source pixels, and any stretch is carried in Scale. Width and Height
    /// therefore report the unstretched source size.
    /// </summary>
    public readonly struct SpriteDrawInfo
    {
        public SpriteDrawInfo(
            Rectangle sourceRect,
            Vector2 drawPos,
            Vector2 origin,
            float rotationRad,
            SpriteEffects effects,
            Vector2 scale)
        {
            SourceRect = sourceRect;
            DrawPos = drawPos;
            Origin = origin;
            RotationRad = rotationRad;
            Effects = effects;
            Scale = scale;
        }

        public Rectangle SourceRect { get; }
        public Vector2 DrawPos { get; }
        public Vector2 Origin { get; }
        public float RotationRad { get; }
        public SpriteEffects Effects { get; }
        public Vector2 Scale { get; }
        public int Width => SourceRect.Width;
        public int Height => SourceRect.Height;
    }

    /// <summary>
    /// Names the side of the destination room that a travelling entity enters through;
    /// ApplySpawnOffset uses it to choose which spawn offset to apply.
    /// </summary>
    private enum RoomSide { North, East, South, West }

    private readonly IReadOnlyDictionary<int, SpriteDefinition> _spritesById;
    private readonly FlagMemory _flags;
    private readonly List<AnimationData> _animations;
    /// <summary>
    /// Rebuilt by RebuildAnimationCache, so it cannot be readonly. ToDictionary throws on two
    /// animations whose ids differ only by case, because the comparer ignores case.
    /// </summary>
    private Dictionary<string, AnimationData> _animationLookup;
    private readonly List<MovementData> _movements;
    private Dictionary<string, MovementData> _movementLookup;
    /// <summary>
    /// An empty id is not an error: TryGetActiveAnimation then falls back to the first animation in
    /// the list.
    /// </summary>
    private string _activeAnimationId;
    private int _currentFrameIndex;
    /// <summary>
    /// Milliseconds spent on the current frame; UpdateAnimation subtracts each frame's Time so that
    /// leftover time carries into the next frame.
    /// </summary>
    private float _frameElapsedMs;
    private int _loopsCompleted;
    private bool _animationPaused;
    private int _movementFrameIndex;
    private float _movementElapsedMs;
    private int _movementLoopsCompleted;
    /// <summary>
    /// Starts empty, so until an id is set the first movement in the list runs, except for travel
    /// frames, which require an explicit id.
    /// </summary>
    private string _activeMovementId = string.Empty;
    /// <summary>
    /// Text key of the path frame that built _pathMovementController; a different key forces a new
    /// controller.
    /// </summary>
    private string _pathMovementSignature = string.Empty;
    /// <summary>
    /// For offset frames, Position = _basePosition + _movementOffset. Travel frames move
    /// _basePosition directly in room-local coordinates and zero the offset.
    /// </summary>
    private Vector2 _basePosition;
    private Vector2 _movementOffset;
    /// <summary>
    /// Captured at the start of every Update, so MovementDelta is the distance moved during the
    /// latest tick.
    /// </summary>
    private Vector2 _previousPosition;
    /// <summary>
    /// Offset at the first tick of a timed frame; relative interpolation starts from here unless
    /// the frame names startX or startY.
    /// </summary>
    private Vector2 _movementFrameStartOffset;
    /// <summary>
    /// Travel start room and local point, read from Data on the first tick of a travel frame, when
    /// the elapsed time is zero.
    /// </summary>
    private int _travelStartRoomId;
    private Vector2 _travelStartLocal;
    private PathMovementController? _pathMovementController;
    /// <summary>
    /// Room size in pixels and rooms per grid row. Room ids map to grid cells as id = row *
    /// gridWidth + col.
    /// </summary>
    private readonly float _pathRoomWidth;
    private readonly float _pathRoomHeight;
    private readonly int _pathRoomGridWidth;

    public AnimatedEntityData Data { get; }
    /// <summary>
    /// Called with the previous and the new room id whenever a path or travel step changes RoomId.
    /// </summary>
    public Action<int, int>? OnRoomChanged { get; set; }
    /// <summary>
    /// Receives the onArriveTriggerId string of a travel frame when that frame reaches its
    /// destination.
    /// </summary>
    public Action<string>? OnTravelArrive { get; set; }
    /// <summary>
    /// When true, UpdateMovement returns immediately, but animation frames still advance.
    /// </summary>
    public bool MovementManagedExternally { get; set; }
    public Vector2 MovementDelta => Position - _previousPosition;

    /// <summary>
    /// The base receives a 1x1 source rectangle. Bounds falls back to that rectangle only when the
    /// current frame yields no parts.
    /// </summary>
    public AnimatedEntity(
        string id,
        AnimatedEntityData data,
        int roomId,
        Vector2 position,
        Texture2D texture,
        IReadOnlyDictionary<int, SpriteDefinition> spritesById,
        FlagMemory flags,
        float roomWidth = 480f,
        float roomHeight = 270f,
        int roomGridWidth = 30)
        : base(id, $"animated_{id}", string.Empty, string.Empty, roomId, position, texture, new Rectangle(0, 0, 1, 1))
    {
        Data = data;
        _spritesById = spritesById;
        _flags = flags;
        // Keeps a reference to the data's own list, not a copy. Later edits to Data.Animations are
        // seen here, but lookups only reflect them after RebuildAnimationCache.
        _animations = data.Animations ?? new List<AnimationData>();
        _animationLookup = _animations.ToDictionary(a => a.Id, a => a, StringComparer.OrdinalIgnoreCase);
        _movements = data.Movements ?? new List<MovementData>();
        _movementLookup = _movements.ToDictionary(m => m.Id, m => m, StringComparer.OrdinalIgnoreCase);
        _activeAnimationId = data.ActiveAnimationId ?? string.Empty;
        _basePosition = position;
        _pathRoomWidth = Math.Max(1f, roomWidth);
        _pathRoomHeight = Math.Max(1f, roomHeight);
        _pathRoomGridWidth = Math.Max(1, roomGridWidth);
        // Tint and colour replacements are copied field by field into the entity's own objects.
        // Replacement entries missing From or To are dropped.
        Hue = data.Hue;
        TintColor = data.TintColor?.ToColor();
        ColorReplacements.Clear();
        if (data.ColorReplacements != null)
        {
            foreach (var cr in data.ColorReplacements)
            {
                if (cr?.From != null && cr.To != null)
                {
                    ColorReplacements.Add(new ColorReplaceData
                    {
                        From = new ColorData { R = cr.From.R, G = cr.From.G, B = cr.From.B, A = cr.From.A },
                        To = new ColorData { R = cr.To.R, G = cr.To.G, B = cr.To.B, A = cr.To.A }
                    });
                }
            }
        }
        // ResetMovementState also assigns Position from _basePosition with a zero offset, so the
        // entity starts at the given position.
        ResetAnimationState();
        ResetMovementState();
        // Set after the resets so that MovementDelta is zero until the first Update.
        _previousPosition = position;
        AttachedTriggerIds.Clear();
        if (data.AttachedTriggerIds != null)
        {
            foreach (var triggerId in data.AttachedTriggerIds)
            {
                // Blank trigger ids are skipped; the rest are stored trimmed.
                if (!string.IsNullOrWhiteSpace(triggerId))
                    AttachedTriggerIds.Add(triggerId.Trim());
            }
        }
    }

    /// <summary>
    /// Ids compare case-insensitively, so setting the current id again neither restarts nor
    /// unpauses the animation. Null is stored as empty, which selects the first animation. The id
    /// is written back to Data.
    /// </summary>
    public void SetActiveAnimation(string? animationId)
    {
        if (string.Equals(_activeAnimationId, animationId, StringComparison.OrdinalIgnoreCase))
            return;

        _activeAnimationId = animationId ?? string.Empty;
        Data.ActiveAnimationId = _activeAnimationId;
        ResetAnimationState();
    }

    /// <summary>
    /// Unlike SetActiveAnimation, the id is not stored in Data. A change zeroes the movement
    /// offset, which moves Position back to the base position.
    /// </summary>
    public void SetActiveMovement(string? movementId)
    {
        if (string.Equals(_activeMovementId, movementId, StringComparison.OrdinalIgnoreCase))
            return;

        _activeMovementId = movementId ?? string.Empty;
        ResetMovementState();
    }

    /// <summary>
    /// Call after the animation list or animation ids change; the frame position restarts at frame
    /// 0.
    /// </summary>
    public void RebuildAnimationCache()
    {
        _animationLookup = _animations.ToDictionary(a => a.Id, a => a, StringComparer.OrdinalIgnoreCase);
        ResetAnimationState();
    }

    /// <summary>
    /// Call after the movement list or movement ids change; this also clears any path controller
    /// and zeroes the offset.
    /// </summary>
    public void RebuildMovementCache()
    {
        _movementLookup = _movements.ToDictionary(m => m.Id, m => m, StringComparer.OrdinalIgnoreCase);
        ResetMovementState();
    }
    /// <summary>
    /// The current movement offset is kept, so an entity mid-movement shifts along with its new
    /// base.
    /// </summary>
    public void SetBasePosition(Vector2 position)
    {
        _basePosition = position;
        Position = _basePosition + _movementOffset;
    }

    /// <summary>
    /// Restores the base from Data.X and Data.Y. Travel frames overwrite those values with live
    /// positions, so the restored point is wherever the last travel step left the entity.
    /// </summary>
    public void ResetToDataState()
    {
        var originalPos = new Vector2(Data.X, Data.Y);
        SetBasePosition(originalPos);
        // An empty id still lets UpdateMovement run the first movement in the list, if any.
        _activeMovementId = string.Empty;
        ResetMovementState();
    }

    /// <summary>
    /// Captures position, room and both timelines. The path controller and travel start point are
    /// not part of the snapshot.
    /// </summary>
    public AnimatedEntityStateSnapshot GetStateSnapshot()
    {
        return new AnimatedEntityStateSnapshot
        {
            EntityId = Id,
            Position = Position,
            BasePosition = _basePosition,
            MovementOffset = _movementOffset,
            RoomId = RoomId,
            ActiveAnimationId = _activeAnimationId,
            CurrentFrameIndex = _currentFrameIndex,
            FrameElapsedMs = _frameElapsedMs,
            LoopsCompleted = _loopsCompleted,
            AnimationPaused = _animationPaused,
            ActiveMovementId = _activeMovementId,
            MovementFrameIndex = _movementFrameIndex,
            MovementElapsedMs = _movementElapsedMs,
            MovementLoopsCompleted = _movementLoopsCompleted,
            Visible = Visible,
            Flag = Flag
        };
    }

    /// <summary>
    /// Fields are assigned directly, without the reset methods, so the restored frame indexes and
    /// elapsed times stay as saved.
    /// </summary>
    public void RestoreStateSnapshot(AnimatedEntityStateSnapshot snapshot)
    {
        _basePosition = snapshot.BasePosition;
        _movementOffset = snapshot.MovementOffset;
        Position = snapshot.Position;
        RoomId = snapshot.RoomId;
        Visible = snapshot.Visible;
        Flag = snapshot.Flag;

        if (!string.Equals(_activeAnimationId, snapshot.ActiveAnimationId, StringComparison.OrdinalIgnoreCase))
        {
            _activeAnimationId = snapshot.ActiveAnimationId;
            Data.ActiveAnimationId = _activeAnimationId;
        }

        _currentFrameIndex = snapshot.CurrentFrameIndex;
        _frameElapsedMs = snapshot.FrameElapsedMs;
        _loopsCompleted = snapshot.LoopsCompleted;
        _animationPaused = snapshot.AnimationPaused;

        if (!string.Equals(_activeMovementId, snapshot.ActiveMovementId, StringComparison.OrdinalIgnoreCase))
        {
            _activeMovementId = snapshot.ActiveMovementId;
        }

        _movementFrameIndex = snapshot.MovementFrameIndex;
        _movementElapsedMs = snapshot.MovementElapsedMs;
        _movementLoopsCompleted = snapshot.MovementLoopsCompleted;
        // Dropping the path controller makes the next path tick build a new one from the restored
        // Position and RoomId.
        _pathMovementController = null;
        _pathMovementSignature = string.Empty;
    }

    /// <summary>
    /// dt is in seconds and becomes milliseconds for both timelines. The previous position is taken
    /// first so that MovementDelta covers all of this tick's movement.
    /// </summary>
    public override void Update(float dt)
    {
        _previousPosition = Position;
        UpdateAnimation(dt * 1000f);
        UpdateMovement(dt * 1000f);
    }

    public override void Draw(SpriteBatch spriteBatch)
    {
        Draw(spriteBatch, Color.White);
    }

    /// <summary>
    /// draw 時に「現在の animation frame に含まれる全 sprite」の AABB をカバーする矩形を返す。
    /// animation が切り替われば追従する。
    /// 現在の animation に sprite が無い場合は、最後の手段として静的 SourceRect を返す。
    /// </summary>
    public override Rectangle Bounds
    {
        // Example: parts (10,10,16,16) and (20,5,8,8) give min (10,5) and max (28,26), so the
        // result is (10,5,18,21). Width and height are at least 1.
        get
        {
            var parts = GetCurrentFrameBounds();
            if (parts.Count == 0)
                return base.Bounds;

            int minX = int.MaxValue, minY = int.MaxValue;
            int maxX = int.MinValue, maxY = int.MinValue;
            foreach (var r in parts)
            {
                if (r.Left < minX) minX = r.Left;
                if (r.Top < minY) minY = r.Top;
                if (r.Right > maxX) maxX = r.Right;
                if (r.Bottom > maxY) maxY = r.Bottom;
            }
            return new Rectangle(minX, minY,
                Math.Max(1, maxX - minX),
                Math.Max(1, maxY - minY));
        }
    }

    public void Draw(SpriteBatch spriteBatch, Color color)
    {
        // Invisible entities and entities without a current frame draw nothing.
        if (!Visible)
            return;

        if (!TryGetCurrentFrame(out var frame))
            return;
        var entityColor = GetRenderColor(color);

        foreach (var sprite in frame.Sprites)
        {
            // A sprite with a positive FlagId is shown only while that flag is set. Sprites whose
            // id has no definition are skipped.
            if (sprite.FlagId > 0 && !_flags.IsSet(sprite.FlagId))
                continue;

            if (!_spritesById.TryGetValue(sprite.SpriteId, out var definition))
                continue;

            // The entity position is rounded to whole pixels before any sprite offsets are added.
            var basePos = new Vector2((float)Math.Round(Position.X), (float)Math.Round(Position.Y));

            // Tile counts are at least 1 and stretch is at least 0. Each cell is the definition
            // size plus stretch, and scale is cell over definition. Example: width 16 with stretch
            // 8 gives cell 24 and scale 1.5, and TileH 2 draws at sprite.X and sprite.X + 24.
            int tileH = Math.Max(1, sprite.TileH);
            int tileV = Math.Max(1, sprite.TileV);
            int stretchX = Math.Max(0, sprite.StretchX);
            int stretchY = Math.Max(0, sprite.StretchY);
            int cellW = definition.Width + stretchX;
            int cellH = definition.Height + stretchY;

            var effects = SpriteEffects.None;
            if (sprite.FlipH) effects |= SpriteEffects.FlipHorizontally;
            if (sprite.FlipV) effects |= SpriteEffects.FlipVertically;

            float rot = MathHelper.ToRadians(sprite.Rotation);
            // SpriteBatch takes the origin in source pixels, so the unscaled centre is passed.
            // sprite.X and sprite.Y therefore mark the centre of the first tile.
            var localOrigin = new Vector2(definition.Width / 2f, definition.Height / 2f);
            float scaleX = (float)cellW / definition.Width;
            float scaleY = (float)cellH / definition.Height;

            for (int ty = 0; ty < tileV; ty++)
            {
                for (int tx = 0; tx < tileH; tx++)
                {
                    var tileOffset = new Vector2(sprite.X + tx * cellW, sprite.Y + ty * cellH);
                    var tileOrigin = new Vector2(localOrigin.X * scaleX, localOrigin.Y * scaleY);
                    var drawPos = basePos + tileOffset;
                    // Unrotated tiles snap their scaled top-left corner to an integer by
                    // truncation and then add the origin back. Example: cell 15 gives tileOrigin
                    // 7.5; centre 100 gives top-left 92.5, which becomes 92, and the centre
                    // becomes 99.5. Truncation moves negative values toward zero.
                    if (Math.Abs(rot) < 0.001f)
                    {
                        var rawTopLeft = drawPos - tileOrigin;
                        var roundedTopLeft = new Vector2((int)rawTopLeft.X, (int)rawTopLeft.Y);
                        drawPos = roundedTopLeft + tileOrigin;
                    }
                    else
                    {
                        // Rotated tiles round the centre instead, since their corners are not
                        // axis-aligned.
                        drawPos = new Vector2((float)Math.Round(drawPos.X), (float)Math.Round(drawPos.Y));
                    }
                    var scale = new Vector2(scaleX, scaleY);
                    // When a replaced texture is returned, it is drawn with a null source
                    // rectangle, so the whole returned texture is used at this tile.
                    var replaced = SpriteColorReplaceCache.GetReplacedTexture(Texture, definition.SourceRect, ColorReplacements);
                    if (replaced != null)
                    {
                        spriteBatch.Draw(replaced, drawPos, null, entityColor, rot, localOrigin, scale, effects, 0f);
                    }
                    else
                    {
                        spriteBatch.Draw(Texture, drawPos, definition.SourceRect, entityColor, rot, localOrigin, scale, effects, 0f);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Goes through TryGetCurrentFrame, which also clamps and stores the current frame index.
    /// </summary>
    public bool TryGetCurrentFrameData(out AnimationFrameData frame)
    {
        return TryGetCurrentFrame(out frame);
    }

    /// <summary>
    /// アニメーション内で一度でも Solid=true になる sprite が存在するかを返す。
    /// </summary>
    public bool HasAnySolidSprite()
    {
        // Checks every animation, not just the active one. Flags and missing sprite definitions
        // are ignored.
        foreach (var anim in _animations)
        {
            foreach (var frame in anim.Frames)
            {
                foreach (var sprite in frame.Sprites)
                {
                    if (sprite.Solid)
                        return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// 現在フレームの Solid=true スプライトの描画情報リストを返す。
    /// </summary>
    public bool TryGetSolidFrameDrawInfos(List<SpriteDrawInfo> output)
    {
        if (output is null)
            throw new ArgumentNullException(nameof(output));

        // The list is cleared first, and the method returns true only when at least one solid tile
        // was added. The layout and snapping match Draw.
        output.Clear();
        if (!TryGetCurrentFrame(out var frame))
            return false;

        var basePos = new Vector2(
            (float)Math.Round(Position.X),
            (float)Math.Round(Position.Y));

        foreach (var anim in frame.Sprites)
        {
            if (!anim.Solid)
                continue;
            // Flag-hidden and undefined sprites are excluded, as in Draw, so a hidden solid sprite
            // contributes nothing.
            if (anim.FlagId > 0 && !_flags.IsSet(anim.FlagId))
                continue;
            if (!_spritesById.TryGetValue(anim.SpriteId, out var sprite))
                continue;

            int tileH = Math.Max(1, anim.TileH);
            int tileV = Math.Max(1, anim.TileV);
            int stretchX = Math.Max(0, anim.StretchX);
            int stretchY = Math.Max(0, anim.StretchY);
            int cellW = sprite.Width + stretchX;
            int cellH = sprite.Height + stretchY;

            var effects = SpriteEffects.None;
            if (anim.FlipH) effects |= SpriteEffects.FlipHorizontally;
            if (anim.FlipV) effects |= SpriteEffects.FlipVertically;

            float rot = MathHelper.ToRadians(anim.Rotation);
            var localOrigin = new Vector2(sprite.Width / 2f, sprite.Height / 2f);
            float scaleX = (float)cellW / sprite.Width;
            float scaleY = (float)cellH / sprite.Height;

            for (int ty = 0; ty < tileV; ty++)
            {
                for (int tx = 0; tx < tileH; tx++)
                {
                    var tileOffset = new Vector2(anim.X + tx * cellW, anim.Y + ty * cellH);
                    var tileOrigin = new Vector2(localOrigin.X * scaleX, localOrigin.Y * scaleY);

                    var drawPos = basePos + tileOffset;
                    if (Math.Abs(rot) < 0.001f)
                    {
                        var rawTopLeft = drawPos - tileOrigin;
                        var roundedTopLeft = new Vector2((int)rawTopLeft.X, (int)rawTopLeft.Y);
                        drawPos = roundedTopLeft + tileOrigin;
                    }
                    else
                    {
                        drawPos = new Vector2(
                            (float)Math.Round(drawPos.X),
                            (float)Math.Round(drawPos.Y));
                    }
                    var scale = new Vector2(scaleX, scaleY);

                    output.Add(new SpriteDrawInfo(
                        sprite.SourceRect,
                        drawPos,
                        localOrigin,
                        rot,
                        effects,
                        scale));
                }
            }
        }

        return output.Count > 0;
    }

    /// <summary>
    /// 当たり判定矩形を返す。
    /// Solid=true のスプライトが1つでも存在すれば Solid スプライトの AABB を返す。
    /// Solid スプライトが無ければ全スプライトにフォールバックする。
    /// 注意: アクティブなアニメーションの全フレームを走査する。パフォーマンスに注意。
    /// </summary>
    public Rectangle GetCollisionBounds()
    {
        // Unions over every frame of the active animation, ignoring flags, so the box does not
        // change as frames advance.
        int minX = int.MaxValue, minY = int.MaxValue;
        int maxX = int.MinValue, maxY = int.MinValue;
        bool found = false;

        if (TryGetActiveAnimation(out var anim))
        {
            // Solid=true のスプライトがあるかを調べる
            bool hasSolidSpecified = false;
            foreach (var frame in anim.Frames)
            {
                foreach (var sprite in frame.Sprites)
                {
                    // The break leaves only the inner loop; the outer loop keeps scanning, but the
                    // flag stays true.
                    if (sprite.Solid) { hasSolidSpecified = true; break; }
                }
            }

            foreach (var frame in anim.Frames)
            {
                foreach (var sprite in frame.Sprites)
                {
                    if (hasSolidSpecified && !sprite.Solid)
                        continue;

                    if (_spritesById.TryGetValue(sprite.SpriteId, out var def))
                    {
                        int tileH = Math.Max(1, sprite.TileH);
                        int tileV = Math.Max(1, sprite.TileV);
                        int stretchX = Math.Max(0, sprite.StretchX);
                        int stretchY = Math.Max(0, sprite.StretchY);
                        int cellW = def.Width + stretchX;
                        int cellH = def.Height + stretchY;
                        // Offsets are relative to the entity. Each sprite's first cell is centred
                        // on sprite.X and sprite.Y, and tiles extend right and down. Example: a
                        // 16x16 definition at (0,0) with TileH 2 spans -8 to 24 horizontally.
                        var worldLeft = (int)(sprite.X - cellW / 2f);
                        var worldTop = (int)(sprite.Y - cellH / 2f);
                        var worldRight = worldLeft + cellW * tileH;
                        var worldBottom = worldTop + cellH * tileV;

                        minX = Math.Min(minX, worldLeft);
                        minY = Math.Min(minY, worldTop);
                        maxX = Math.Max(maxX, worldRight);
                        maxY = Math.Max(maxY, worldBottom);
                        found = true;
                    }
                }
            }
        }

        // Without an animation or any defined sprite, a 16x16 box centred on the truncated
        // position is returned.
        if (!found)
            return new Rectangle((int)Position.X - 8, (int)Position.Y - 8, 16, 16);

        var intX = (int)Math.Round(Position.X);
        var intY = (int)Math.Round(Position.Y);
        // The final box is placed at the rounded entity position, unlike the truncated position
        // used in the fallback.
        return new Rectangle(intX + minX, intY + minY, maxX - minX, maxY - minY);
    }

    /// <summary>
    /// Returns a new list of one axis-aligned rectangle per tile of the current frame. Rotation and
    /// flipping are ignored, and flag-hidden or undefined sprites add nothing.
    /// </summary>
    public List<Rectangle> GetCurrentFrameBounds()
    {
        var result = new List<Rectangle>();
        if (!TryGetCurrentFrame(out var frame))
            return result;

        foreach (var sprite in frame.Sprites)
        {
            if (sprite.FlagId > 0 && !_flags.IsSet(sprite.FlagId))
                continue;

            if (!_spritesById.TryGetValue(sprite.SpriteId, out var definition))
                continue;

            var basePos = new Vector2(
                (float)Math.Round(Position.X),
                (float)Math.Round(Position.Y));

            int tileH = Math.Max(1, sprite.TileH);
            int tileV = Math.Max(1, sprite.TileV);
            int stretchX = Math.Max(0, sprite.StretchX);
            int stretchY = Math.Max(0, sprite.StretchY);
            int cellW = definition.Width + stretchX;
            int cellH = definition.Height + stretchY;

            for (int ty = 0; ty < tileV; ty++)
            {
                for (int tx = 0; tx < tileH; tx++)
                {
                    var tileOffset = new Vector2(sprite.X + tx * cellW, sprite.Y + ty * cellH);
                    // This is the scaled half-cell, so the rectangle's top-left sits half a cell
                    // up and left of the tile centre.
                    var localOrigin = new Vector2(
                        definition.Width / 2f * ((float)cellW / definition.Width),
                        definition.Height / 2f * ((float)cellH / definition.Height));
                    // Truncated like the unrotated case in Draw, so these rectangles line up with
                    // the drawn pixels of unrotated tiles.
                    var rawTopLeft = basePos + tileOffset - localOrigin;
                    var topLeft = new Vector2((int)rawTopLeft.X, (int)rawTopLeft.Y);
                    result.Add(new Rectangle((int)topLeft.X, (int)topLeft.Y, cellW, cellH));
                }
            }
        }

        return result;
    }

    public bool TryGetCurrentFrameDrawInfos(List<SpriteDrawInfo> output)
    {
        if (output is null)
            throw new ArgumentNullException(nameof(output));

        // Same layout as Draw without colour or texture replacement. Visible is not consulted, so
        // hidden entities still report tiles.
        output.Clear();
        if (!TryGetCurrentFrame(out var frame))
            return false;

        var basePos = new Vector2(
            (float)Math.Round(Position.X),
            (float)Math.Round(Position.Y));

        foreach (var anim in frame.Sprites)
        {
            if (anim.FlagId > 0 && !_flags.IsSet(anim.FlagId))
                continue;
            if (!_spritesById.TryGetValue(anim.SpriteId, out var sprite))
                continue;

            int tileH = Math.Max(1, anim.TileH);
            int tileV = Math.Max(1, anim.TileV);
            int stretchX = Math.Max(0, anim.StretchX);
            int stretchY = Math.Max(0, anim.StretchY);
            int cellW = sprite.Width + stretchX;
            int cellH = sprite.Height + stretchY;

            var effects = SpriteEffects.None;
            if (anim.FlipH) effects |= SpriteEffects.FlipHorizontally;
            if (anim.FlipV) effects |= SpriteEffects.FlipVertically;

            float rot = MathHelper.ToRadians(anim.Rotation);
            var localOrigin = new Vector2(sprite.Width / 2f, sprite.Height / 2f);
            float scaleX = (float)cellW / sprite.Width;
            float scaleY = (float)cellH / sprite.Height;

            for (int ty = 0; ty < tileV; ty++)
            {
                for (int tx = 0; tx < tileH; tx++)
                {
                    var tileOffset = new Vector2(anim.X + tx * cellW, anim.Y + ty * cellH);
                    var tileOrigin = new Vector2(localOrigin.X * scaleX, localOrigin.Y * scaleY);

                    var drawPos = basePos + tileOffset;
                    if (Math.Abs(rot) < 0.001f)
                    {
                        var rawTopLeft = drawPos - tileOrigin;
                        var roundedTopLeft = new Vector2((int)rawTopLeft.X, (int)rawTopLeft.Y);
                        drawPos = roundedTopLeft + tileOrigin;
                    }
                    else
                    {
                        drawPos = new Vector2(
                            (float)Math.Round(drawPos.X),
                            (float)Math.Round(drawPos.Y));
                    }

                    var scale = new Vector2(scaleX, scaleY);

                    output.Add(new SpriteDrawInfo(
                        sprite.SourceRect,
                        drawPos,
                        localOrigin,
                        rot,
                        effects,
                        scale));
                }
            }
        }

        return output.Count > 0;
    }

    private void UpdateAnimation(float elapsedMs)
    {
        // A paused animation stays on its frame until ResetAnimationState runs, through
        // SetActiveAnimation or a cache rebuild.
        if (_animationPaused)
            return;

        if (!TryGetActiveAnimation(out var animation) || animation.Frames.Count == 0)
            return;

        var frame = animation.Frames[_currentFrameIndex];
        // A frame whose Time is zero or less holds indefinitely.
        if (frame.Time <= 0)
            return;

        _frameElapsedMs += elapsedMs;

        // A single large tick can pass several frames. Example: with 100 ms frames, 30 ms already
        // elapsed and a 250 ms tick, the total is 280, two frames advance and 80 ms remain.
        while (_frameElapsedMs >= frame.Time)
        {
            _frameElapsedMs -= frame.Time;
            _currentFrameIndex++;

            if (_currentFrameIndex >= animation.Frames.Count)
            {
                _currentFrameIndex = 0;
                _loopsCompleted++;

                // With Loop greater than zero, finishing that many passes parks on the last frame
                // and pauses. A Loop of 0 repeats forever.
                if (animation.Loop > 0 && _loopsCompleted >= animation.Loop)
                {
                    _currentFrameIndex = animation.Frames.Count - 1;
                    _animationPaused = true;
                    return;
                }
            }

            frame = animation.Frames[_currentFrameIndex];
            // Landing on a frame with no duration discards the leftover time and stops advancing.
            if (frame.Time <= 0)
            {
                _frameElapsedMs = 0;
                return;
            }
        }
    }

    private void UpdateMovement(float elapsedMs)
    {
        if (MovementManagedExternally)
            return;

        if (!TryGetActiveMovement(out var movement) || movement.MovementFrames.Count == 0)
            return;

        // The index can be out of range after a snapshot restore or an edited movement list, so it
        // restarts at 0.
        if (_movementFrameIndex < 0 || _movementFrameIndex >= movement.MovementFrames.Count)
        {
            _movementFrameIndex = 0;
        }

        var frame = movement.MovementFrames[_movementFrameIndex];

        // Frame kind is chosen by the Type string first. Other frames are handled by TypeInt in
        // the apply methods.
        if (string.Equals(frame.Type, "path", StringComparison.OrdinalIgnoreCase))
        {
            UpdatePathMovement(frame, elapsedMs);
            return;
        }

        if (string.Equals(frame.Type, "travel", StringComparison.OrdinalIgnoreCase))
        {
            // A travel frame runs only for an explicitly selected movement, not for the
            // first-in-list fallback.
            if (!string.IsNullOrWhiteSpace(_activeMovementId))
            {
                UpdateTravelMovement(frame, movement, elapsedMs);
            }
            return;
        }

        // Once the loop limit is reached, AdvanceMovementFrame has parked on the last frame, and
        // offset frames stop applying.
        if (movement.Loop > 0 && _movementLoopsCompleted >= movement.Loop)
            return;

        // The duration comes from the frame's "time" variable in milliseconds. A missing or
        // non-positive value applies the frame instantly and advances, one instant frame per tick.
        var time = GetVariable(frame, "time", 0f);

        if (time <= 0f)
        {
            ApplyMovementFrameInstant(frame);
            AdvanceMovementFrame(movement);
            Position = _basePosition + _movementOffset;
            return;
        }

        // On the first tick of a timed frame, the offset is captured as the default start for
        // relative interpolation.
        if (_movementElapsedMs <= 0f)
            _movementFrameStartOffset = _movementOffset;
        _movementElapsedMs += elapsedMs;
        // Type 2 interpolates from the offset already reached, not from the start, so motion is
        // not linear in time. It still lands exactly on the target when t reaches 1.
        var t = Math.Clamp(_movementElapsedMs / time, 0f, 1f);
        ApplyMovementFrameInterpolated(frame, t);
        Position = _basePosition + _movementOffset;

        // Time beyond the frame's duration is dropped rather than carried into the next frame.
        if (_movementElapsedMs >= time)
        {
            _movementElapsedMs = 0f;
            AdvanceMovementFrame(movement);
        }
    }

    /// <summary>
    /// The controller is created from the current Position and RoomId, and it is kept while the
    /// frame's signature is unchanged. This branch never calls AdvanceMovementFrame, so the path
    /// frame stays the current movement frame.
    /// </summary>
    private void UpdatePathMovement(MovementFrameData frame, float elapsedMs)
    {
        var signature = BuildPathFrameSignature(frame);
        if (_pathMovementController is null || !string.Equals(_pathMovementSignature, signature, StringComparison.Ordinal))
        {
            _pathMovementController = PathMovementController.TryCreateFromMovementFrame(
                frame,
                EmptyCheckpointLookup,
                Position,
                RoomId,
                _pathRoomWidth,
                _pathRoomHeight,
                _pathRoomGridWidth);
            _pathMovementSignature = signature;
        }

        // If no controller could be built from the frame, the entity does not move.
        if (_pathMovementController is null)
            return;

        var previousRoomId = RoomId;
        _pathMovementController.Update(elapsedMs);
        Position = _pathMovementController.Position;
        // The offset is back-computed so that Position still equals the base plus the offset for
        // any later offset frame.
        _movementOffset = Position - _basePosition;
        RoomId = _pathMovementController.RoomId;
        // The room is written to Data and the callback fires after the new values are in place, so
        // handlers see the new RoomId.
        Data.RoomId = RoomId;

        if (previousRoomId != RoomId)
            OnRoomChanged?.Invoke(previousRoomId, RoomId);
    }

    /// <summary>
    /// Builds a key from the type plus keys in ordinal order with their raw JSON text, joined by
    /// "|". Example: type "path" with {speed:40, loop:true} gives "path|loop|true|speed|40".
    /// Because raw text is used, 40 and 40.0 give different keys.
    /// </summary>
    private static string BuildPathFrameSignature(MovementFrameData frame)
    {
        var parts = new List<string>(frame.Variables.Count + 1)
        {
            frame.Type
        };

        foreach (var key in frame.Variables.Keys.OrderBy(k => k, StringComparer.Ordinal))
        {
            parts.Add(key);
            parts.Add(frame.Variables[key].GetRawText());
        }

        return string.Join("|", parts);
    }

    /// <summary>
    /// Wraps to frame 0 and counts a completed pass. With Loop greater than zero, the limit parks
    /// the index on the last frame. Example: 3 frames with Loop 2 stop at index 2 after the sixth
    /// advance.
    /// </summary>
    private void AdvanceMovementFrame(MovementData movement)
    {
        _movementFrameIndex++;

        if (_movementFrameIndex >= movement.MovementFrames.Count)
        {
            _movementFrameIndex = 0;
            _movementLoopsCompleted++;

            if (movement.Loop > 0 && _movementLoopsCompleted >= movement.Loop)
            {
                _movementFrameIndex = movement.MovementFrames.Count - 1;
            }
        }
    }

    private void ApplyMovementFrameInstant(MovementFrameData frame)
    {
        switch (frame.TypeInt)
        {
            // TypeInt 2 sets the offset to x and y, and a missing coordinate keeps its current
            // value. TypeInt 1 adds dx and dy. Other values leave the offset unchanged.
            case 2:
                _movementOffset = new Vector2(
                    GetVariable(frame, "x", _movementOffset.X),
                    GetVariable(frame, "y", _movementOffset.Y));
                break;
            case 1:
                _movementOffset += new Vector2(
                    GetVariable(frame, "dx", 0f),
                    GetVariable(frame, "dy", 0f));
                break;
        }
    }

    private void ApplyMovementFrameInterpolated(MovementFrameData frame, float t)
    {
        switch (frame.TypeInt)
        {
            case 2:
                {
                    var targetX = GetVariable(frame, "x", _movementOffset.X);
                    var targetY = GetVariable(frame, "y", _movementOffset.Y);
                    _movementOffset = new Vector2(
                        MathHelper.Lerp(_movementOffset.X, targetX, t),
                        MathHelper.Lerp(_movementOffset.Y, targetY, t));
                    break;
                }
            case 1:
                {
                    // The start defaults to the offset captured at the frame's first tick, and
                    // startX or startY override it. The result is start + delta × t.
                    var startX = GetVariable(frame, "startX", _movementFrameStartOffset.X);
                    var startY = GetVariable(frame, "startY", _movementFrameStartOffset.Y);
                    var dx = GetVariable(frame, "dx", 0f);
                    var dy = GetVariable(frame, "dy", 0f);
                    _movementOffset = new Vector2(
                        startX + dx * t,
                        startY + dy * t);
                    break;
                }
        }
    }

    /// <summary>
    /// JSON numbers and numeric strings parsed with the invariant culture are accepted. Example:
    /// "2.5" gives 2.5, while true or an unparsable string gives the fallback.
    /// </summary>
    private float GetVariable(MovementFrameData frame, string name, float fallback)
    {
        if (frame.Variables.TryGetValue(name, out var value))
        {
            if (value.ValueKind == JsonValueKind.Number && value.TryGetSingle(out var number))
                return number;

            if (value.ValueKind == JsonValueKind.String &&
                float.TryParse(value.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed))
            {
                return parsed;
            }
        }

        return fallback;
    }

    private string GetStringVariable(MovementFrameData frame, string name, string fallback)
    {
        if (frame.Variables.TryGetValue(name, out var value))
        {
            // Only JSON strings count; any other kind, or a null string, returns the fallback.
            if (value.ValueKind == JsonValueKind.String)
                return value.GetString() ?? fallback;
        }
        return fallback;
    }

    /// <summary>
    /// Example: grid 30 and room 31 give column 1 and row 1. With 480x270 rooms, global (470,300)
    /// gives local (-10,30), which leaves west into room 30 at local (470,30).
    /// </summary>
    private (int RoomId, float X, float Y) ResolveTravelRoomWithOffsets(Vector2 globalPos)
    {
        // globalPos（ワールド絶対座標）から現在の RoomId の範囲外かを判定し、
        // 外なら隣の部屋の ID とローカル座標を返す

        var currentCol = RoomId % _pathRoomGridWidth;
        var currentRow = RoomId / _pathRoomGridWidth;
        var localX = globalPos.X - currentCol * _pathRoomWidth;
        var localY = globalPos.Y - currentRow * _pathRoomHeight;
        var targetCol = currentCol;
        var targetRow = currentRow;

        // Exit offsets move the thresholds. With exit.N = 4, the entity leaves north only once
        // localY < -4. Without configured offsets, a default-constructed object is used.
        var exit = Data.TravelBoundaryOffsets?.Exit ?? new DirectionOffsetsData();

        // The vertical and horizontal checks are independent, so a diagonal crossing changes both
        // row and column. Each axis moves at most one room.
        if (localY + exit.N < 0f)
        {
            targetRow--;
            localY += _pathRoomHeight;
            ApplySpawnOffset(RoomSide.South, ref localX, ref localY);
        }
        else if (localY + exit.S >= _pathRoomHeight)
        {
            targetRow++;
            localY -= _pathRoomHeight;
            ApplySpawnOffset(RoomSide.North, ref localX, ref localY);
        }

        if (localX + exit.W < 0f)
        {
            targetCol--;
            localX += _pathRoomWidth;
            ApplySpawnOffset(RoomSide.East, ref localX, ref localY);
        }
        else if (localX + exit.E >= _pathRoomWidth)
        {
            targetCol++;
            localX -= _pathRoomWidth;
            ApplySpawnOffset(RoomSide.West, ref localX, ref localY);
        }

        // Column and row are clamped at zero, and the room id is rebuilt from the grid.
        targetCol = Math.Max(0, targetCol);
        targetRow = Math.Max(0, targetRow);
        var roomId = targetRow * _pathRoomGridWidth + targetCol;

        return (roomId, localX, localY);
    }

    private void ApplySpawnOffset(RoomSide spawnSide, ref float localX, ref float localY)
    {
        // Spawn offsets push inward from the edge entered. Entering through the north edge adds N
        // to localY, and entering through the east edge subtracts E from localX.
        var offsets = Data.TravelBoundaryOffsets?.Spawn ?? new DirectionOffsetsData();
        switch (spawnSide)
        {
            case RoomSide.North: localY += offsets.N; break;
            case RoomSide.East:  localX -= offsets.E; break;
            case RoomSide.South: localY -= offsets.S; break;
            case RoomSide.West:  localX += offsets.W; break;
        }
    }

    /// <summary>
    /// Inverse of the room decomposition. Example: room 31 in a 30-wide grid of 480x270 rooms has
    /// its origin at (480,270).
    /// </summary>
    private Vector2 RoomLocalToGlobal(int roomId, float localX, float localY)
    {
        var col = roomId % _pathRoomGridWidth;
        var row = roomId / _pathRoomGridWidth;
        return new Vector2(col * _pathRoomWidth + localX, row * _pathRoomHeight + localY);
    }

    private void SetTravelPosition(int roomId, float localX, float localY)
    {
        var previousRoomId = RoomId;
        // The base becomes the room-local point and the offset is cleared, so travel never mixes
        // with offset-frame movement.
        _basePosition = new Vector2(localX, localY);
        _movementOffset = Vector2.Zero;
        Position = _basePosition;
        RoomId = roomId;
        // Data holds the live room and local position, and later travel starts and
        // ResetToDataState read it from there.
        Data.RoomId = roomId;
        Data.X = localX;
        Data.Y = localY;

        if (previousRoomId != RoomId)
            OnRoomChanged?.Invoke(previousRoomId, RoomId);
    }

    /// <summary>
    /// Each tick interpolates in global space between two room-local endpoints, then maps the
    /// result back to a room.
    /// </summary>
    private void UpdateTravelMovement(MovementFrameData frame, MovementData movement, float elapsedMs)
    {
        if (movement.Loop > 0 && _movementLoopsCompleted >= movement.Loop)
            return;

        // The start is captured only while elapsed time is zero, so it is taken once per travel
        // frame.
        if (_movementElapsedMs <= 0f)
        {
            _travelStartRoomId = Data.RoomId;
            _travelStartLocal = new Vector2(Data.X, Data.Y);
        }

        // Get travel parameters
        var fromRoom = (int)GetVariable(frame, "fromRoom", _travelStartRoomId);
        // Missing endpoints default to the captured start, and a missing destination means no
        // distance. The default speed is 50 pixels per second, and the default easing name is
        // "Linear".
        var fromX = GetVariable(frame, "fromX", _travelStartLocal.X);
        var fromY = GetVariable(frame, "fromY", _travelStartLocal.Y);
        var toRoom = (int)GetVariable(frame, "toRoom", fromRoom);
        var toX = GetVariable(frame, "toX", fromX);
        var toY = GetVariable(frame, "toY", fromY);
        var speed = GetVariable(frame, "speed", 50f);
        var easing = GetStringVariable(frame, "easing", "Linear");

        // Calculate global positions
        var fromGlobal = RoomLocalToGlobal(fromRoom, fromX, fromY);
        var toGlobal = RoomLocalToGlobal(toRoom, toX, toY);

        // Time-based movement
        var totalDistance = Vector2.Distance(fromGlobal, toGlobal);
        // Duration in milliseconds is distance / speed × 1000. Example: 100 pixels at 50 gives
        // 2000 ms.
        var totalDurationMs = speed > 0 ? (totalDistance / speed) * 1000f : 0f;

        // If speed is 0 or distance is 0, move directly to destination
        if (totalDurationMs <= 0)
        {
            // Zero distance or a non-positive speed teleports to the destination, fires the
            // arrival trigger and advances within the same tick.
            SetTravelPosition(toRoom, toX, toY);
            _movementElapsedMs = 0f;
            FireTravelArriveTrigger(frame);
            AdvanceMovementFrame(movement);
            return;
        }

        _movementElapsedMs += elapsedMs;
        var t = Math.Clamp(_movementElapsedMs / totalDurationMs, 0f, 1f);
        // The eased value, not the raw t, is used as the interpolation factor between the
        // endpoints.
        var easedT = Easing.Apply(easing, t);

        // Interpolate global position using eased t
        var currentGlobal = Vector2.Lerp(fromGlobal, toGlobal, easedT);

        // Resolve room and local position
        var (resolvedRoomId, resolvedLocalX, resolvedLocalY) = ResolveTravelRoomWithOffsets(currentGlobal);
        // The room is resolved relative to the current RoomId, so one tick moves at most one room
        // per axis.
        SetTravelPosition(resolvedRoomId, resolvedLocalX, resolvedLocalY);

        // Check if arrived at destination
        if (_movementElapsedMs >= totalDurationMs)
        {
            // Arrival snaps to the exact destination room and point. Elapsed time is reset so that
            // the next travel frame captures a fresh start.
            SetTravelPosition(toRoom, toX, toY);
            _movementElapsedMs = 0f;
            FireTravelArriveTrigger(frame);
            AdvanceMovementFrame(movement);
        }
    }

    private void FireTravelArriveTrigger(MovementFrameData frame)
    {
        var arriveTriggerId = GetStringVariable(frame, "onArriveTriggerId", "");
        // Only a non-blank id is passed to the handler, untrimmed.
        if (!string.IsNullOrWhiteSpace(arriveTriggerId))
        {
            OnTravelArrive?.Invoke(arriveTriggerId);
        }
    }

    /// <summary>
    /// A blank or unknown id falls back to the first animation. True is returned whenever the list
    /// is non-empty, and the out value is never null.
    /// </summary>
    private bool TryGetActiveAnimation(out AnimationData animation)
    {
        if (!string.IsNullOrWhiteSpace(_activeAnimationId) &&
            _animationLookup.TryGetValue(_activeAnimationId, out animation!))
        {
            return true;
        }

        animation = _animations.FirstOrDefault() ?? new AnimationData();
        return _animations.Count > 0;
    }

    /// <summary>
    /// 現在の有効な hurt 値を返す。
    /// 有効なアニメーションに hurtValue が定義されていればそちらを優先し、
    /// なければエンティティのデフォルト値にフォールバックする。
    /// </summary>
    public byte GetEffectiveHurtValue()
    {
        // The override also applies when the active animation is the first-in-list fallback.
        if (TryGetActiveAnimation(out var anim))
        {
            if (anim.HurtValue.HasValue)
                return anim.HurtValue.Value;
        }

        return Data.HurtValue;
    }

    private bool TryGetCurrentFrame(out AnimationFrameData frame)
    {
        if (!TryGetActiveAnimation(out var animation) || animation.Frames.Count == 0)
        {
            frame = new AnimationFrameData();
            return false;
        }

        // The clamped index is stored back, so any reader of the current frame normalises an index
        // left out of range by an animation swap or restore.
        _currentFrameIndex = Math.Clamp(_currentFrameIndex, 0, animation.Frames.Count - 1);
        frame = animation.Frames[_currentFrameIndex];
        return true;
    }

    private bool TryGetActiveMovement(out MovementData movement)
    {
        if (!string.IsNullOrWhiteSpace(_activeMovementId) &&
            _movementLookup.TryGetValue(_activeMovementId, out movement!))
        {
            return true;
        }

        // Same fallback rule as animations: a blank or unknown id selects the first movement.
        movement = _movements.FirstOrDefault() ?? new MovementData();
        return _movements.Count > 0;
    }

    /// <summary>
    /// Clearing the pause lets an animation that reached its loop limit play again.
    /// </summary>
    private void ResetAnimationState()
    {
        _currentFrameIndex = 0;
        _frameElapsedMs = 0f;
        _loopsCompleted = 0;
        _animationPaused = false;
    }

    /// <summary>
    /// The active movement id is kept, but its progress, path controller and offset are cleared.
    /// Position returns to the base position.
    /// </summary>
    private void ResetMovementState()
    {
        _movementFrameIndex = 0;
        _movementElapsedMs = 0f;
        _movementLoopsCompleted = 0;
        _pathMovementController = null;
        _pathMovementSignature = string.Empty;
        _movementOffset = Vector2.Zero;
        Position = _basePosition + _movementOffset;
    }
}
