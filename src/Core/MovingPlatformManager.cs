using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Microsoft.Xna.Framework;
using Selvador.Data;
using Selvador.Entities;

namespace Selvador.Core;

/// <summary>
/// Manages entities that move along paths, intercepting physics interactions.
/// Entities can be registered here and will be tracked for collision detection.
/// </summary>
public sealed class MovingPlatformManager : IPlatformCollisionProvider
{
    private readonly IReadOnlyDictionary<string, CheckpointData> _checkpoints;
    private readonly Action<string>? _onTriggerFire;
    private readonly float _roomWidth;
    private readonly float _roomHeight;
    private readonly int _roomGridWidth;

    private readonly List<AnimatedEntity> _platforms = new();
    private readonly Dictionary<string, PathMovementController> _pathControllers = new();
    private readonly Dictionary<string, PlatformCollisionCache> _collisionCaches = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<Microsoft.Xna.Framework.Graphics.Texture2D, AlphaMask> _alphaMasks = new();
    private readonly List<AnimatedEntity.SpriteDrawInfo> _tmpDrawInfos = new();

    /// <summary>
    /// The platform the player is currently standing on (if any).
    /// PhysicsManager can check this to apply platform delta.
    /// </summary>
    public AnimatedEntity? PlayerGroundedPlatform => _playerGroundedPlatform;

    private AnimatedEntity? _playerGroundedPlatform;
    /// <summary>Cached position of grounded platform when player landed on it.</summary>
    private Vector2 _groundedPlatformPosition;

    private AnimatedEntity? _crossRoomRidingPlatform;

    /// <summary>
    /// Whether the player is currently on a platform with cross-room movement:
    /// a platform tracked across a room change, a platform whose data declares
    /// cross-room movement, or a platform driven by a path controller.
    /// </summary>
    public bool IsPlayerOnCrossRoomPlatform => 
        _crossRoomRidingPlatform != null ||
        (_playerGroundedPlatform?.Data.HasCrossRoomMovement == true) ||
        (_pathControllers.ContainsKey(_playerGroundedPlatform?.Id ?? "") );

    /// <summary>
    /// Gets the position delta of the platform the player is currently standing on.
    /// Used by PhysicsManager for cross-room platforms when UpdatePlayerGrounded returns zero.
    /// </summary>
    public Vector2 PlatformDelta
    {
        get
        {
            if (_playerGroundedPlatform == null)
                return Vector2.Zero;
                
            var id = _playerGroundedPlatform.Id;
            if (_pathControllers.TryGetValue(id, out var controller))
                return controller.Delta;
                
            // Fallback for non-path platforms
            return Vector2.Zero;
        }
    }
    private int _collisionStamp;

    /// <summary>
    /// Event raised when a moving entity's roomId changes. Arguments: (oldRoomId, newRoomId, entity).
    /// Used by SpriteManager to re-categorize sprites between room buckets.
    /// </summary>
    public Action<int, int, AnimatedEntity>? OnEntityRoomChanged { get; set; }

    private sealed class PlatformCollisionCache
    {
        public int RoomId;
        public Rectangle BroadphaseAabb;
        public int Stamp;
        public int[] SurfaceYByX = Array.Empty<int>();
        public List<AnimatedEntity.SpriteDrawInfo> DrawInfos = new();
    }

    private sealed class AlphaMask
    {
        public int Width;
        public int Height;
        public byte[] Alpha = Array.Empty<byte>();
    }

    public MovingPlatformManager(
        IReadOnlyDictionary<string, CheckpointData> checkpoints,
        float roomWidth = 454f,
        float roomHeight = 190f,
        int roomGridWidth = 256,
        Action<string>? onTransferCompleted = null)
    {
        _checkpoints = checkpoints;
        _roomWidth = roomWidth;
        _roomHeight = roomHeight;
        _roomGridWidth = roomGridWidth;
        _onTriggerFire = onTransferCompleted;
    }

    private static void Log(string message)
    {
        Console.WriteLine(message);
        try { System.IO.File.AppendAllText("platform_debug.log", message + Environment.NewLine); } catch { }
    }

    /// <summary>
    /// Register an entity to be tracked for possible movement.
    /// Call this for all entities in the room, then Update() will handle movement.
    /// </summary>
    public void RegisterPlatform(AnimatedEntity entity)
    {
        // Skip entities with no solid sprites (eggs, crystals, props, etc.)
        if (!entity.HasAnySolidSprite())
        {
            Log($"[MovingPlatformManager] Skipping {entity.Id} - no solid sprites");
            return;
        }
        
        if (_platforms.Contains(entity))
        {
            return;
        }
        
        _platforms.Add(entity);
        Log($"[MovingPlatformManager] Registered platform: {entity.Id} in room {entity.RoomId} at ({entity.Position.X}, {entity.Position.Y})");
        
        // Try to create path controller from entity's movements
        TryCreatePathController(entity);
    }

    public void UnregisterPlatform(AnimatedEntity entity)
    {
        _platforms.Remove(entity);
        _pathControllers.Remove(entity.Id);
        entity.MovementManagedExternally = false;
        if (_playerGroundedPlatform == entity)
        {
            _playerGroundedPlatform = null;
        }
        if (_crossRoomRidingPlatform == entity)
        {
            _crossRoomRidingPlatform = null;
        }
    }

    public void Clear()
    {
        _platforms.Clear();
        _pathControllers.Clear();
        _playerGroundedPlatform = null;
        _crossRoomRidingPlatform = null;
    }

    /// <summary>
    /// Advance simulation time. Must be called every frame before UpdatePlayerGrounded.
    /// </summary>
    public void Update(float deltaMs, int currentRoomId)
    {
        foreach (var platform in _platforms)
        {
            if (_pathControllers.TryGetValue(platform.Id, out var controller))
            {
                controller.Update(deltaMs);
                // Use SetBasePosition so that the absolute target is not overwritten
                // by the stale tracker.MovementPrevX/Y which still record where the platform
                // was before path movement — causing huge apparent jumps at segment boundaries.
                platform.SetBasePosition(controller.Position);

                // Update entity's roomId if it moved to a new room
                if (controller.RoomId != platform.RoomId)
                {
                    platform.RoomId = controller.RoomId;
                    platform.Data.RoomId = controller.RoomId;
                }
            }
        }

        RebuildCollisionCaches(currentRoomId);
    }

    /// <summary>
    /// Check if the player's bounding box is standing on a platform.
    /// Also tracks the platform for delta application while grounded.
    /// </summary>
    public Vector2 UpdatePlayerGrounded(Rectangle playerBounds, int currentRoomId)
    {
        // Preserve the previously ridden platform before resetting
        var previousCrossRoomPlatform = _crossRoomRidingPlatform ?? _playerGroundedPlatform;
        
        _playerGroundedPlatform = null;
        _crossRoomRidingPlatform = null;

        int playerBottom = playerBounds.Bottom;
        int groundedTolerance = 1;

        // Check current room platforms first
        foreach (var platform in _platforms)
        {
            if (platform.RoomId != currentRoomId)
            {
                continue;
            }

            if (!TryGetCollisionCache(platform, out PlatformCollisionCache cache))
            {
                continue;
            }

            if (playerBounds.Right <= cache.BroadphaseAabb.Left || playerBounds.Left >= cache.BroadphaseAabb.Right)
            {
                continue;
            }

            int overlapLeft = Math.Max(playerBounds.Left, cache.BroadphaseAabb.Left);
            int overlapRight = Math.Min(playerBounds.Right - 1, cache.BroadphaseAabb.Right - 1);
            if (overlapLeft > overlapRight)
            {
                continue;
            }

            bool standingOnSurface = false;

            for (int x = overlapLeft; x <= overlapRight; x++)
            {
                int localX = x - cache.BroadphaseAabb.Left;
                if (localX < 0 || localX >= cache.SurfaceYByX.Length)
                {
                    continue;
                }

                int surfaceY = cache.SurfaceYByX[localX];
                if (surfaceY == int.MaxValue)
                {
                    continue;
                }

                if (playerBottom >= surfaceY - groundedTolerance && playerBottom <= surfaceY + groundedTolerance)
                {
                    standingOnSurface = true;
                    break;
                }
            }

            if (standingOnSurface)
            {
                _playerGroundedPlatform = platform;
                _groundedPlatformPosition = platform.Position; // Cache position for cross-room carry
                                                                // Return the delta so player can ride the platform
                if (_pathControllers.TryGetValue(platform.Id, out var pc))
                {
                    return pc.Delta;
                }
                return platform.MovementDelta;
            }
        }

        // Player has no current-room platform.
        // If the previously ridden platform moved to another room, keep tracking it.
        // The room transition engine will carry them.
        if (previousCrossRoomPlatform != null && previousCrossRoomPlatform.RoomId != currentRoomId)
        {
            _crossRoomRidingPlatform = previousCrossRoomPlatform;
            _groundedPlatformPosition = previousCrossRoomPlatform.Position;
            // Return delta so physics system can apply it during cross-room transition
            if (_pathControllers.TryGetValue(previousCrossRoomPlatform.Id, out var controller))
            {
                return controller.Delta;
            }
            return previousCrossRoomPlatform.MovementDelta;
        }

        return Vector2.Zero;
    }

    /// <summary>
    /// Check if a ledge (pixel column range) overlaps with a platform at a specific Y level.
    /// </summary>
    public bool IsOnPlatform(int left, int right, int y, int roomId, out int platformTop)
    {
        platformTop = -1;
        int tolerance = 1;
        int bestTop = int.MaxValue;
        bool hit = false;

        if (right < left)
        {
            (left, right) = (right, left);
        }

        for (int x = left; x < right; x++)
        {
            if (!TryGetSurfaceYAt(x, roomId, out int surfaceY))
            {
                continue;
            }

            if (y >= surfaceY - tolerance && y <= surfaceY + tolerance)
            {
                hit = true;
                bestTop = Math.Min(bestTop, surfaceY);
            }
        }

        if (!hit)
        {
            return false;
        }

        platformTop = bestTop;
        return true;
    }

    /// <summary>
    /// Check if a pixel is solid on any platform (ground check).
    /// </summary>
    public bool IsSolidAtPoint(int x, int y, int roomId)
    {
        return IsSolidAtPoint(x, y, roomId, includeOneWayPlatforms: true);
    }

    /// <summary>
    /// Check if a pixel is solid on any platform.
    /// </summary>
    public bool IsSolidAtPoint(int x, int y, int roomId, bool includeOneWayPlatforms)
    {
        foreach (var platform in _platforms)
        {
            if (platform.RoomId != roomId || !TryGetCollisionCache(platform, out PlatformCollisionCache cache))
            {
                continue;
            }

            if (!cache.BroadphaseAabb.Contains(x, y))
            {
                continue;
            }

            if (IsPointSolidInPlatform(platform, cache, x, y))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Try to get the surface Y coordinate at a given X position.
    /// Returns false and sets surfaceY to int.MaxValue if no platform surface found.
    /// </summary>
    public bool TryGetSurfaceYAt(int x, int roomId, out int surfaceY)
    {
        surfaceY = int.MaxValue;
        bool found = false;

        foreach (var platform in _platforms)
        {
            if (platform.RoomId != roomId)
            {
                continue;
            }

            if (!TryGetCollisionCache(platform, out PlatformCollisionCache cache))
            {
                continue;
            }

            if (x < cache.BroadphaseAabb.Left || x >= cache.BroadphaseAabb.Right)
            {
                continue;
            }

            int localX = x - cache.BroadphaseAabb.Left;
            if (localX < 0 || localX >= cache.SurfaceYByX.Length)
            {
                continue;
            }

            int candidateY = cache.SurfaceYByX[localX];
            if (candidateY == int.MaxValue)
            {
                continue;
            }

            if (!found || candidateY < surfaceY)
            {
                surfaceY = candidateY;
                found = true;
            }
        }

        return found;
    }

    /// <summary>
    /// Get a platform's collision bounds as a rectangle.
    /// </summary>
    public Rectangle GetPlatformCollider(AnimatedEntity platform)
    {
        return platform.GetCollisionBounds();
    }

    /// <summary>
    /// Get all registered colliders for current room.
    /// </summary>
    public IEnumerable<(AnimatedEntity entity, Rectangle collider)> GetPlatformColliders(int roomId)
    {
        foreach (var platform in _platforms)
        {
            if (platform.RoomId != roomId)
            {
                continue;
            }
            yield return (platform, platform.GetCollisionBounds());
        }
    }

    private void RebuildCollisionCaches(int roomId)
    {
        _collisionStamp++;
        foreach (var platform in _platforms)
        {
            if (platform.RoomId != roomId)
            {
                continue;
            }

            if (!_collisionCaches.TryGetValue(platform.Id, out PlatformCollisionCache? cache))
            {
                cache = new PlatformCollisionCache();
                _collisionCaches[platform.Id] = cache;
            }

            UpdateCollisionCache(platform, cache);
            cache.RoomId = roomId;
            cache.Stamp = _collisionStamp;
        }
    }

    private PlatformCollisionCache GetOrCreateCollisionCache(AnimatedEntity platform)
    {
        if (!_collisionCaches.TryGetValue(platform.Id, out PlatformCollisionCache? cache))
        {
            cache = new PlatformCollisionCache();
            _collisionCaches[platform.Id] = cache;
        }

        return cache;
    }

    private bool TryGetCollisionCache(AnimatedEntity platform, out PlatformCollisionCache cache)
    {
        cache = GetOrCreateCollisionCache(platform);

        if (cache.Stamp != _collisionStamp)
        {
            UpdateCollisionCache(platform, cache);
            cache.RoomId = platform.RoomId;
            cache.Stamp = _collisionStamp;
        }

        return cache.BroadphaseAabb.Width > 0 && cache.BroadphaseAabb.Height > 0;
    }

    private void UpdateCollisionCache(AnimatedEntity platform, PlatformCollisionCache cache)
    {
        _tmpDrawInfos.Clear();
        platform.TryGetSolidFrameDrawInfos(_tmpDrawInfos);

        cache.DrawInfos.Clear();
        cache.DrawInfos.AddRange(_tmpDrawInfos);

        Rectangle aabb = ComputeDrawInfosAabb(cache.DrawInfos);
        if (aabb.Width <= 0 || aabb.Height <= 0)
        {
            aabb = platform.GetCollisionBounds();
        }

        if (aabb.Width <= 0)
        {
            aabb.Width = 1;
        }

        if (aabb.Height <= 0)
        {
            aabb.Height = 1;
        }

        cache.BroadphaseAabb = aabb;

        int width = Math.Max(1, aabb.Width);

        if (cache.SurfaceYByX.Length != width)
        {
            cache.SurfaceYByX = new int[width];
        }

        for (int i = 0; i < cache.SurfaceYByX.Length; i++)
        {
            cache.SurfaceYByX[i] = int.MaxValue;
        }

        if (cache.DrawInfos.Count == 0)
        {
            for (int i = 0; i < cache.SurfaceYByX.Length; i++)
            {
                cache.SurfaceYByX[i] = aabb.Top;
            }

            return;
        }

        for (int worldX = aabb.Left; worldX < aabb.Right; worldX++)
        {
            int localX = worldX - aabb.Left;
            for (int worldY = aabb.Top; worldY < aabb.Bottom; worldY++)
            {
                if (!IsPointSolidInPlatform(platform, cache, worldX, worldY))
                {
                    continue;
                }

                cache.SurfaceYByX[localX] = worldY;
                break;
            }
        }
    }

    private Rectangle ComputeDrawInfosAabb(List<AnimatedEntity.SpriteDrawInfo> infos)
    {
        if (infos == null || infos.Count == 0)
        {
            return Rectangle.Empty;
        }

        float minX = float.PositiveInfinity;
        float minY = float.PositiveInfinity;
        float maxX = float.NegativeInfinity;
        float maxY = float.NegativeInfinity;

        foreach (var info in infos)
        {
            GetSpriteAabb(info, out float aMinX, out float aMinY, out float aMaxX, out float aMaxY);
            minX = MathF.Min(minX, aMinX);
            minY = MathF.Min(minY, aMinY);
            maxX = MathF.Max(maxX, aMaxX);
            maxY = MathF.Max(maxY, aMaxY);
        }

        if (!float.IsFinite(minX) || !float.IsFinite(minY) || !float.IsFinite(maxX) || !float.IsFinite(maxY))
        {
            return Rectangle.Empty;
        }

        int left = (int)MathF.Floor(minX);
        int top = (int)MathF.Floor(minY);
        int right = (int)MathF.Ceiling(maxX);
        int bottom = (int)MathF.Ceiling(maxY);
        int width = Math.Max(1, right - left);
        int height = Math.Max(1, bottom - top);

        return new Rectangle(left, top, width, height);
    }

    private static void GetSpriteAabb(AnimatedEntity.SpriteDrawInfo info, out float minX, out float minY, out float maxX, out float maxY)
    {
        float scaleX = MathF.Abs(info.Scale.X) <= 0.0001f ? 1f : MathF.Abs(info.Scale.X);
        float scaleY = MathF.Abs(info.Scale.Y) <= 0.0001f ? 1f : MathF.Abs(info.Scale.Y);

        float width = info.Width * scaleX;
        float height = info.Height * scaleY;

        float originX = info.Origin.X * scaleX;
        float originY = info.Origin.Y * scaleY;

        // Match SimpleRenderer rotation semantics (offset-based quad in screen space).
        Vector2 p1 = new(-originX, -originY);
        Vector2 p2 = new(width - originX, -originY);
        Vector2 p3 = new(-originX, height - originY);
        Vector2 p4 = new(width - originX, height - originY);

        bool hasRotation = MathF.Abs(info.RotationRad) > 0.001f;
        if (hasRotation)
        {
            float cos = MathF.Cos(info.RotationRad);
            float sin = MathF.Sin(info.RotationRad);

            p1 = new Vector2((p1.X * cos) - (p1.Y * sin), (p1.X * sin) + (p1.Y * cos));
            p2 = new Vector2((p2.X * cos) - (p2.Y * sin), (p2.X * sin) + (p2.Y * cos));
            p3 = new Vector2((p3.X * cos) - (p3.Y * sin), (p3.X * sin) + (p3.Y * cos));
            p4 = new Vector2((p4.X * cos) - (p4.Y * sin), (p4.X * sin) + (p4.Y * cos));
        }

        p1 += info.DrawPos;
        p2 += info.DrawPos;
        p3 += info.DrawPos;
        p4 += info.DrawPos;

        minX = MathF.Min(MathF.Min(p1.X, p2.X), MathF.Min(p3.X, p4.X));
        minY = MathF.Min(MathF.Min(p1.Y, p2.Y), MathF.Min(p3.Y, p4.Y));
        maxX = MathF.Max(MathF.Max(p1.X, p2.X), MathF.Max(p3.X, p4.X));
        maxY = MathF.Max(MathF.Max(p1.Y, p2.Y), MathF.Max(p3.Y, p4.Y));
    }

    private AlphaMask GetAlphaMask(Microsoft.Xna.Framework.Graphics.Texture2D texture)
    {
        if (_alphaMasks.TryGetValue(texture, out AlphaMask? mask)
            && mask.Width == texture.Width
            && mask.Height == texture.Height)
        {
            return mask;
        }

        Color[] data = new Color[texture.Width * texture.Height];
        texture.GetData(data);

        mask = new AlphaMask
        {
            Width = texture.Width,
            Height = texture.Height,
            Alpha = new byte[data.Length]
        };

        for (int i = 0; i < data.Length; i++)
        {
            mask.Alpha[i] = data[i].A;
        }

        _alphaMasks[texture] = mask;
        return mask;
    }

    private bool IsPointSolidInPlatform(AnimatedEntity platform, PlatformCollisionCache cache, int worldX, int worldY)
    {
        // Fallback for platforms without cached sprite info.
        if (cache.DrawInfos.Count == 0)
        {
            return cache.BroadphaseAabb.Contains(worldX, worldY);
        }

        AlphaMask mask = GetAlphaMask(platform.Texture);

        float px = worldX;
        float py = worldY;

        foreach (var info in cache.DrawInfos)
        {
            float localX = px - info.DrawPos.X;
            float localY = py - info.DrawPos.Y;

            if (MathF.Abs(info.RotationRad) > 0.001f)
            {
                float cos = MathF.Cos(info.RotationRad);
                float sin = MathF.Sin(info.RotationRad);
                float rx = (localX * cos) + (localY * sin);
                float ry = (-localX * sin) + (localY * cos);
                localX = rx;
                localY = ry;
            }

            float scaleX = MathF.Abs(info.Scale.X) <= 0.0001f ? 1f : MathF.Abs(info.Scale.X);
            float scaleY = MathF.Abs(info.Scale.Y) <= 0.0001f ? 1f : MathF.Abs(info.Scale.Y);

            float sampleU = (localX / scaleX) + info.Origin.X;
            float sampleV = (localY / scaleY) + info.Origin.Y;

            if ((info.Effects & Microsoft.Xna.Framework.Graphics.SpriteEffects.FlipHorizontally) != 0)
            {
                sampleU = info.Width - 1 - sampleU;
            }

            if ((info.Effects & Microsoft.Xna.Framework.Graphics.SpriteEffects.FlipVertically) != 0)
            {
                sampleV = info.Height - 1 - sampleV;
            }

            int texX = (int)MathF.Floor(sampleU);
            int texY = (int)MathF.Floor(sampleV);

            if (texX < 0 || texY < 0 || texX >= info.Width || texY >= info.Height)
            {
                continue;
            }

            int atlasX = info.SourceRect.X + texX;
            int atlasY = info.SourceRect.Y + texY;

            if (atlasX < 0 || atlasY < 0 || atlasX >= mask.Width || atlasY >= mask.Height)
            {
                continue;
            }

            int atlasIndex = (atlasY * mask.Width) + atlasX;
            if (atlasIndex < 0 || atlasIndex >= mask.Alpha.Length)
            {
                continue;
            }

            if (mask.Alpha[atlasIndex] > 0)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Start movement for an entity by ID and movement name.
    /// </summary>
    public void StartMovement(string entityId, string? movementId = null)
    {
        if (_pathControllers.TryGetValue(entityId, out var controller))
        {
            controller.Start();
        }
    }

    /// <summary>
    /// Stop movement for an entity.
    /// </summary>
    public void StopMovement(string entityId)
    {
        if (_pathControllers.TryGetValue(entityId, out var controller))
        {
            controller.Stop();
        }
    }

    /// <summary>
    /// Pause movement for an entity (can be resumed).
    /// </summary>
    public void PauseMovement(string entityId)
    {
        if (_pathControllers.TryGetValue(entityId, out var controller))
        {
            controller.Pause();
        }
    }

    /// <summary>
    /// Resume a paused entity at its current position.
    /// </summary>
    public void ResumeMovement(string entityId)
    {
        if (_pathControllers.TryGetValue(entityId, out var controller))
        {
            controller.Resume();
        }
    }

    /// <summary>
    /// Set the target checkpoint for an entity's path movement.
    /// </summary>
    public void SetTargetCheckpoint(string entityId, string checkpointId)
    {
        if (_pathControllers.TryGetValue(entityId, out var controller))
        {
            controller.SetTargetCheckpoint(checkpointId);
        }
    }

    /// <summary>
    /// Check if the player needs to cross rooms and carry their platform.
    /// Called after room transitions in GameApp.
    /// Also handles path platforms that have moved to a new room (cross-room path movement).
    /// </summary>
    /// <returns>CrossRoomCarryResult if teleport is needed, CrossRoomCarryResult.None otherwise</returns>
    public CrossRoomCarryResult CheckCrossRoomCarry(Vector2 playerPosition, int currentRoomId)
    {
        // If player isn't on any platform, no carry needed
        if (_playerGroundedPlatform == null)
        {
            return CrossRoomCarryResult.None;
        }

        // If platform is in the same room, no carry needed
        if (_playerGroundedPlatform.RoomId == currentRoomId)
        {
            return CrossRoomCarryResult.None;
        }

        var platform = _playerGroundedPlatform;
        var offsetFromPlatform = playerPosition - _groundedPlatformPosition;

        // For path platforms (PathMovementController), the controller's position is
        // authoritative: place the player at the same offset from it in the platform's room.
        if (_pathControllers.TryGetValue(platform.Id, out var controller))
        {
            var newPlayerPosition = controller.Position + offsetFromPlatform;
            // Sync PreviousPosition so the controller reports no movement
            // at the instant of the cross-room carry, instead of the full segment delta.
            controller.SyncPreviousPosition();
            Log($"[CrossRoomCarry] Path carry from room {currentRoomId} to {platform.RoomId} " +
                $"(offset {offsetFromPlatform}, newPos {newPlayerPosition})");
            return new CrossRoomCarryResult(platform.RoomId, newPlayerPosition);
        }

        // Non-path platform (e.g. travel teleport) — AnimatedEntity.RoomId is the authoritative source
        var newPlayerPositionSimple = platform.Position + offsetFromPlatform;
        Log($"[CrossRoomCarry] Travel carry from room {currentRoomId} to {platform.RoomId} " +
            $"(offset {offsetFromPlatform}, platformPos {platform.Position}, newPos {newPlayerPositionSimple})");
        return new CrossRoomCarryResult(platform.RoomId, newPlayerPositionSimple);
    }

    /// <summary>
    /// Force rebuild collision caches after a room teleport/synthetic move.
    /// </summary>
    public void ForceRebuildCollisionCaches(int roomId)
    {
        RebuildCollisionCaches(roomId);
    }

    /// <summary>
    /// Get path movement state for an entity.
    /// </summary>
    public PathMovementState? GetMovementState(string entityId)
    {
        return _pathControllers.TryGetValue(entityId, out var controller) ? controller.State : null;
    }

    private void TryCreatePathController(AnimatedEntity entity)
    {
        if (entity.Data.Movements == null || entity.Data.Movements.Count == 0)
        {
            Log($"[MovingPlatformManager] {entity.Id} has no movements");
            return;
        }

        Log($"[MovingPlatformManager] {entity.Id} has {entity.Data.Movements.Count} movements");

        // Look for a movement with a movement frame that has supported movement path data.
        foreach (var movement in entity.Data.Movements)
        {
            Log($"[MovingPlatformManager] Checking movement '{movement.Id}' with {movement.MovementFrames.Count} frames");
            
            foreach (var frame in movement.MovementFrames)
            {
                Log($"[MovingPlatformManager] Frame type: '{frame.Type}'");
                
                var controller = PathMovementController.TryCreateFromMovementFrame(
                    frame,
                    _checkpoints,
                    entity.Position,
                    entity.RoomId,
                    _roomWidth,
                    _roomHeight,
                    _roomGridWidth,
                    _onTriggerFire,
                    (int newRoomId) =>
                    {
                        // Update entity's roomId when it moves to a new room
                        int oldRoomId = entity.RoomId;
                        entity.RoomId = newRoomId;
                        entity.Data.RoomId = newRoomId;
                        OnEntityRoomChanged?.Invoke(oldRoomId, newRoomId, entity);
                    });

                if (controller != null)
                {
                    _pathControllers[entity.Id] = controller;
                    entity.MovementManagedExternally = true;
                    Log($"[MovingPlatformManager] Created path controller for {entity.Id}, state: {controller.State}");
                    return; // Use first valid path
                }
                else
                {
                    Log($"[MovingPlatformManager] Failed to create controller for frame type '{frame.Type}'");
                }
            }
        }
    }
}

public struct ResolvedPathPoint
{
    public int RoomId;
    public float X;
    public float Y;
    public Vector2 Position => new Vector2(X, Y);
}
