using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System;
using System.Collections.Generic;
using System.Linq;
using Selvador.Audio;
using Selvador.Data;
using Selvador.Input;
using Selvador.World;

namespace Selvador.Player;

/// <summary>
/// Position is the sprite center in room pixels. The 29x20 collision box is placed from it, 14
/// columns each side of the rounded center column and HitboxOffsetY rows down, and every collision
/// probe reads rows and columns of that box rather than the drawn sprite.
/// </summary>
public sealed class Player
{
    // North American HTL values for red01.htl:
    // HTScroll::speedWalk = 2.0, speedFall = 0, speedJump = 4.0, speedSwim = 0.75, speedClimb = 1.5
    // HTScroll::powerJump = 10, powerSwim = 3, powerClimb = 1

    private enum MoveState
    {
        /// <summary>
        /// Idle and Walk are the only states that take fresh jump or walk input, and the only ones
        /// Update's final step reports as OnGround.
        /// </summary>
        Idle,
        Walk,
        /// <summary>
        /// Jump rises by _pow pixels per tick and decrements it; Fall drops by _pow per tick and
        /// increments it; both cap a single tick at StepYMax.
        /// </summary>
        Jump,
        Fall,
        Swim,
        /// <summary>
        /// Climb keeps going as long as a climbable stays in contact, even with no Up held.
        /// </summary>
        Climb,
        /// <summary>
        /// Death is left only through ResetToIdle (called on respawn or a new game) or through a
        /// snapshot restore.
        /// </summary>
        Death
    }

    /// <summary>
    /// Every sprite, face overlays included, is a source rectangle inside this one texture.
    /// </summary>
    private readonly Texture2D _texture;
    /// <summary>
    /// Name-keyed sprite table given at construction; the animation lists below are filled from it
    /// by fixed name patterns.
    /// </summary>
    private readonly Dictionary<string, SpriteDefinition> _spriteLookup;
    /// <summary>
    /// Id-keyed sprite table used in Draw to resolve the sprite of each sad or idle face frame.
    /// </summary>
    private readonly Dictionary<int, SpriteDefinition> _spriteLookupById;
    /// <summary>
    /// May be null; jumps are then silent.
    /// </summary>
    private readonly SoundManager _soundManager;

    // Color replacement for costume colors
    private readonly PlayerColorRenderer _colorRenderer;

    /// <summary>
    /// Holds the idle face overlay timing; Update reports movement and advances it, Draw asks it
    /// for the current frame.
    /// </summary>
    private readonly IdleFaceAnimationSystem _idleFaceAnimSystem;

    // Weather exposure tracking
    private CharacterCustomizationData _customization;
    /// <summary>
    /// Seconds of weather hits accumulated while idle on the ground; reset to zero on any frame
    /// without a hit.
    /// </summary>
    private float _weatherExposureTime;
    /// <summary>
    /// Set once exposure reaches 10 seconds and the customization has a sad animation; cleared
    /// together with the exposure timer.
    /// </summary>
    private bool _isSadFromWeather;

    /// <summary>
    /// Milliseconds already spent in the current sad face frame.
    /// </summary>
    private float _sadAnimationElapsed;
    /// <summary>
    /// Index into the customization's sad animation frames; clamped before use because the frame
    /// list can change.
    /// </summary>
    private int _sadAnimationFrameIndex;

    /// <summary>
    /// Walking frames in numeric order; the walk animation index is taken modulo this count.
    /// </summary>
    private readonly List<SpriteDefinition> _walkingSprites;
    private readonly SpriteDefinition _idleSprite;
    private readonly SpriteDefinition _jumpUpSprite;
    private readonly SpriteDefinition _jumpFallSprite;
    /// <summary>
    /// Side jump frames, indexed through the 0,1,2,3,3 cycle in GetSideJumpFrameIndex.
    /// </summary>
    private readonly List<SpriteDefinition> _sideJumpSprites;
    /// <summary>
    /// Side fall frames, indexed through a 10-entry back-and-forth cycle in GetSideFallFrameIndex.
    /// </summary>
    private readonly List<SpriteDefinition> _sideFallSprites;
    private readonly List<SpriteDefinition> _sideLandSprites;
    private readonly List<SpriteDefinition> _climbBackSprites;
    private readonly List<SpriteDefinition> _climbSideSprites;
    private readonly List<SpriteDefinition> _swimIdleSprites;
    private readonly List<SpriteDefinition> _swimHorizontalSprites;
    /// <summary>
    /// Death frames sorted by their numeric suffix; their count sets how long the death animation
    /// lasts.
    /// </summary>
    private readonly List<SpriteDefinition> _deathSprites;

    // Death animation
    private float _deathAnimationTime;
    /// <summary>
    /// Seconds gathered toward the next death frame; only the first update after each Draw adds to
    /// it.
    /// </summary>
    private float _deathFrameTimer;
    /// <summary>
    /// Incremented at the start of every Draw; the death animation compares it with the value it
    /// last saw so frames advance in step with rendering.
    /// </summary>
    private int _renderFrameId;
    /// <summary>
    /// Reset to -1 in EnterDeath so the first death update always counts as following a new Draw.
    /// </summary>
    private int _lastDeathAnimRenderFrameId = -1;
    /// <summary>
    /// Set once the last death frame has been held for its full time; respawn input is ignored
    /// before that.
    /// </summary>
    private bool _isDeadAnimationFinished;
    /// <summary>
    /// Raised by jump or interact after the death animation ends; cleared by ResetToIdle and
    /// RespawnToLastSafePosition.
    /// </summary>
    private bool _respawnRequested;
    private float _deathGroundY;
    /// <summary>
    /// Distance from Position.Y down to the bottom edge of the sprite shown at the moment of death;
    /// Draw bottom-aligns every death frame to that edge.
    /// </summary>
    private float _deathBottomY;
    /// <summary>
    /// True while a player who died in the air keeps falling; cleared on landing.
    /// </summary>
    private bool _wasAirborneAtDeath;
    /// <summary>
    /// Per-tick fall speed of the dead player, growing by 1 each tick like a live fall.
    /// </summary>
    private int _deathFallPow;
    /// <summary>
    /// Fractional death fall ticks owed; spent in whole units, several per update if dt is large.
    /// </summary>
    private float _deathFallTickCarry;

    // Respawn tracking
    private Vector2 _lastSafePosition;
    /// <summary>
    /// -1 until SetSafePosition or ResetForNewGame stores a room.
    /// </summary>
    private int _lastSafeRoomId = -1;

    /// <summary>
    /// Walk animation clock in frames (14 per second); reset to 0 whenever the player is not
    /// walking on the ground.
    /// </summary>
    private float _animationTime;
    private int _currentFrame;
    /// <summary>
    /// True on frames with horizontal input on the ground; selects walking frames in Draw and
    /// EnterDeath.
    /// </summary>
    private bool _wasMoving;

    /// <summary>
    /// These defaults are replaced in InitializeDimensions by the largest loaded sprite size, never
    /// below 20 wide and 22 tall.
    /// </summary>
    private int _baseSpriteWidth = 20;
    private int _baseSpriteHeight = 22;

    /// <summary>
    /// Vertical shift used only by the sprite-shaped water probe; drawing uses RenderYOffset
    /// instead.
    /// </summary>
    private const float VisualYOffset = 3f;
    /// <summary>
    /// Drawn sprites sit this many pixels lower than their centered position; death alignment adds
    /// it as well.
    /// </summary>
    private const float RenderYOffset = 5f;
    /// <summary>
    /// CheckWalkX rounds this up to a 2-pixel probe column, and the blocked-side fallback step
    /// rounds it to 2 pixels.
    /// </summary>
    private const float WalkStepX = 1.5f; // 2.0 px/tick * 0.75 NTSC HTL scale
    /// <summary>
    /// Horizontal pixels per 60 Hz step while jumping or falling, applied on every step where the
    /// 2-pixel side column is free.
    /// </summary>
    private const float JumpStepX = 2f;
    /// <summary>
    /// Largest gap, in pixels, that snapping and step-down logic absorb without a fall; also the
    /// depth of the swim-exit ground search.
    /// </summary>
    private const int StepY = 4;
    /// <summary>
    /// Per-tick cap for jump rise and fall drop; CheckJumpY and CheckFallY also clamp their
    /// requested step to it.
    /// </summary>
    private const int StepYMax = 9;
    /// <summary>
    /// Highest ledge a walking step can climb, either by lifting out of floor penetration after a
    /// move or by the lifted fallback step when the side is blocked.
    /// </summary>
    private const int WalkStepUpMax = 8;
    /// <summary>
    /// Pixels per 60 Hz frame by which the visual step offset decays; a 6-pixel step is caught up
    /// over three frames.
    /// </summary>
    private const float WalkStepVisualRecoverSpeed = 2f;
    /// <summary>
    /// Most pixels TryApplyWalkStepPull lifts in one call from the pending pull budget.
    /// </summary>
    private const int WalkStepPullPerTick = 2;
    /// <summary>
    /// Starting _pow of every jump: the rise is 8,7,...,1,0 pixels on successive ticks, 36 pixels
    /// in all unless a ceiling cuts ticks short.
    /// </summary>
    private const int JumpPower = 8;
    /// <summary>
    /// Bottom hitbox rows ignored by the walk side probe, so bumps up to four rows high do not stop
    /// a walk; the lift after the move handles them.
    /// </summary>
    private const int WalkSideIgnoreBottom = 4;
    /// <summary>
    /// The box is 29 columns wide: the rounded center column plus 14 on each side.
    /// </summary>
    private const int CollisionBoxWidth = 29;
    private const int CollisionBoxHeight = 20;
    /// <summary>
    /// Jump and fall ticks per second; at 60 frames per second the carry grows by 0.5 per frame, so
    /// one tick happens every second frame.
    /// </summary>
    private const float JumpFallTickRate = 30f;
    /// <summary>
    /// One-pixel sinks per second while standing on a cloud.
    /// </summary>
    private const float CloudFallTickRate = 8f;

    /// <summary>
    /// Set by walk and jump entry and by horizontal swim input; Draw flips the sprite from it
    /// except while climbing or swimming horizontally.
    /// </summary>
    private bool _facingLeft;
    /// <summary>
    /// Cached HitboxOffsetY: signed rows from the center Y to the hitbox top, fixed once from the
    /// tallest sprite.
    /// </summary>
    private int _hitboxOffsetYInt;
    /// <summary>
    /// True for a jump started with horizontal input; selects side jump and fall sprites and
    /// disables the frozen jump center.
    /// </summary>
    private bool _jumpedSide;
    /// <summary>
    /// Set when a step-up lift moved the player in the current frame; cleared at the start of each
    /// Update.
    /// </summary>
    private bool _steppedUpThisFrame;
    /// <summary>
    /// OnGround as it was when the current Update began; a landing is a frame where it was false
    /// and OnGround ends true.
    /// </summary>
    private bool _wasOnGround;
    /// <summary>
    /// Pixels added to the draw Y after a step-up, so the sprite trails the collision box and then
    /// catches up; it decays in Update.
    /// </summary>
    private float _walkStepVisualOffsetY;
    /// <summary>
    /// Pixels of pending step lift left for TryApplyWalkStepPull, valid only for
    /// _walkStepPullDirection.
    /// </summary>
    private int _walkStepPullRemaining;
    private int _walkStepPullDirection;
    /// <summary>
    /// Position.X at the start of a vertical jump; Draw and the water probe place the sprite there
    /// while _hasAirborneCenterX is set.
    /// </summary>
    private float _airborneCenterX;
    // This mirror tracks whether _airborneCenterX still belongs to the current jump.
    private bool _hasAirborneCenterX;
    /// <summary>
    /// True when a walking player left a ledge with a nonzero direction; like _jumpedSide it
    /// selects the side fall animation.
    /// </summary>
    private bool _fellOffEdge;
    private float _fallAnimationTime;
    private float _sideJumpAnimationTime;
    private float _sideLandAnimationTime;
    private int _sideLandFrameIndex;
    /// <summary>
    /// True while the five-entry side landing animation plays after a side jump or side fall lands.
    /// </summary>
    private bool _playingSideLand;
    private float _climbAnimationTime;
    private int _climbFrameIndex;
    /// <summary>
    /// Kind and rectangle of the climbable last touched, refreshed on every climb update; they
    /// bound the horizontal position and choose sprites and flips.
    /// </summary>
    private ClimbableKind _climbKind;
    private Rectangle _climbRect;
    /// <summary>
    /// Fractional jump/fall ticks owed; each movement step spends at most one whole unit.
    /// </summary>
    private float _jumpFallTickCarry;

    private MoveState _state;
    /// <summary>
    /// -1, 0 or 1; set on entering walk or jump and kept through a following fall, so air travel
    /// ignores later input.
    /// </summary>
    private int _dir;
    /// <summary>
    /// Vertical strength: pixels still to rise per tick in Jump, pixels dropped per tick in Fall.
    /// </summary>
    private int _pow;
    private float _swimAnimationTime;
    private int _swimFrameIndex;
    private bool _swimHorizontal;
    /// <summary>
    /// True if the previous Update ran the swim handler; lets the sprite probe keep a swimmer in
    /// water and triggers the swim exit when water is gone.
    /// </summary>
    private bool _wasInWater;
    /// <summary>
    /// Set when leaving water by walking or jumping out; water is ignored until a frame with no
    /// water contact, so the player is not pulled straight back in.
    /// </summary>
    private bool _ignoreWaterUntilClear;
    /// <summary>
    /// Set when leaving a climbable; grabbing is disabled until a frame with no climbable contact.
    /// </summary>
    private bool _ignoreClimbUntilClear;
    private bool _swimFacingLeft;

    /// <summary>
    /// When set, it answers every platform solidity and surface query and the rectangle list is not
    /// consulted.
    /// </summary>
    private Core.IPlatformCollisionProvider _platformCollisionProvider;
    /// <summary>
    /// Fallback platform rectangles, read only while no provider is set; their top edge counts as
    /// the platform surface.
    /// </summary>
    private List<Rectangle> _platformColliders = new List<Rectangle>();
    /// <summary>
    /// Side output of IsHorizontalLineFree: the topmost platform surface that blocked its most
    /// recent probe row, or -1; every later call overwrites it.
    /// </summary>
    private int _platformGroundY = -1;

    // Cloud falling
    private float _cloudFallTickCarry;

    /// <summary>
    /// Setting this during a vertical jump also needs SyncJumpToPosition, or the sprite stays drawn
    /// at the old jump center.
    /// </summary>
    public Vector2 Position { get; set; }
    /// <summary>
    /// Pixels per second over the last update (displacement divided by dt), zero when dt is zero.
    /// </summary>
    public Vector2 Velocity { get; private set; }
    public bool OnGround { get; private set; }
    public int CurrentRoomId { get; set; } = -1;
    /// <summary>
    /// Recomputed from Position on every read, so any Position change moves it immediately.
    /// </summary>
    public Rectangle Hitbox => GetHitbox(Position);
    public int SpriteWidth => _baseSpriteWidth;
    public int SpriteHeight => _baseSpriteHeight;
    /// <summary>
    /// Reaching 0 sends the next Update into Death unless DeferZeroEnergyDeath is set.
    /// </summary>
    public float Energy { get; private set; } = 100f;
    public int Lives { get; private set; } = 3;
    public float MaxEnergy { get; private set; } = 100f;
    /// <summary>
    /// Default cap; SetCustomization replaces it and ResetForNewGame caps start lives with it.
    /// </summary>
    public int MaxLives { get; private set; } = 100;
    /// <summary>
    /// True only after the death animation has finished; the game can then wait for
    /// RespawnRequested.
    /// </summary>
    public bool IsDeadAndWaitingForRespawn => _state == MoveState.Death && _isDeadAnimationFinished;
    public bool RespawnRequested => _respawnRequested;
    /// <summary>While true, energy at zero does not kill the player (the energy refill sets it).</summary>
    public bool DeferZeroEnergyDeath { get; set; }
    public void SetEnergy(float energy)
    {
        // SetEnergy(150) with MaxEnergy 100 stores 100; negative values store 0.
        Energy = Math.Clamp(energy, 0f, MaxEnergy);
    }
    public void ApplyDamage(float amount)
    {
        // Energy stops at 0; the death check runs at the start of the next Update.
        Energy = Math.Max(0f, Energy - amount);
    }
    public void SetLives(int lives)
    {
        // Negative values are stored as 0; there is no upper cap here.
        Lives = Math.Max(0, lives);
    }

    /// <summary>
    /// Update the safe respawn position (called when entering rooms from safe spots)
    /// </summary>
    public void SetSafePosition(Vector2 position, int roomId)
    {
        // The room id stored here is what RespawnToLastSafePosition returns and assigns to
        // CurrentRoomId.
        _lastSafePosition = position;
        _lastSafeRoomId = roomId;
    }

    /// <summary>
    /// Keep jump travel aligned with an externally changed airborne position.
    /// Debug teleport and room-transition snapping rely on this after they set <see cref="Position"/>.
    /// </summary>
    public void SyncJumpToPosition()
    {
        // Only a vertical jump sets the flag, so side jumps and grounded states are left
        // untouched.
        if (_hasAirborneCenterX)
        {
            _airborneCenterX = Position.X; // This keeps jump travel aligned with the teleported or snapped position.
        }
    }

    /// <summary>
    /// Get the safe respawn position
    /// </summary>
    public Vector2 GetLastSafePosition()
    {
        return _lastSafePosition;
    }

    /// <summary>
    /// Get the safe respawn room ID
    /// </summary>
    public int GetLastSafeRoomId()
    {
        return _lastSafeRoomId;
    }

    /// <summary>
    /// Consume a life, refill energy and move back to the last safe position.
    /// Returns the room ID to respawn in.
    /// </summary>
    public int RespawnToLastSafePosition()
    {
        // Lives stop at 0, so a respawn with no lives left still refills energy and moves the
        // player here.
        Lives = Math.Max(0, Lives - 1);
        Energy = MaxEnergy;
        Position = _lastSafePosition;
        CurrentRoomId = _lastSafeRoomId;
        // ResetToIdle leaves Death and clears every animation timer, the water and climb ignore
        // flags and the death fall data.
        ResetToIdle();
        _respawnRequested = false;
        return _lastSafeRoomId;
    }

    /// <summary>
    /// graphicsDevice is optional: without it costume color replacement is off and Draw uses the
    /// plain sprite; without a sound manager jumps are silent.
    /// </summary>
    public Player(Texture2D texture, Dictionary<string, SpriteDefinition> spriteLookup, Dictionary<int, SpriteDefinition> spriteLookupById, SoundManager soundManager = null, GraphicsDevice graphicsDevice = null)
    {
        _texture = texture;
        _spriteLookup = spriteLookup;
        _spriteLookupById = spriteLookupById;
        _soundManager = soundManager;

        _colorRenderer = graphicsDevice != null ? new PlayerColorRenderer(graphicsDevice) : null;

        _idleFaceAnimSystem = new IdleFaceAnimationSystem();

        // A missing entry leaves the sprite null; Draw, EnterDeath and the size calculation then
        // fall back to other frames.
        _idleSprite = spriteLookup.TryGetValue("seymour_jump_tile_0", out var idle) ? idle : null;
        _jumpUpSprite = spriteLookup.TryGetValue("seymour_jump_tile_1", out var jumpUp) ? jumpUp : null;
        _jumpFallSprite = spriteLookup.TryGetValue("seymour_jump_tile_2", out var jumpFall) ? jumpFall : null;

        _walkingSprites = new List<SpriteDefinition>();
        // Up to 20 walking frames are looked up; missing keys or empty or negative source
        // rectangles are skipped, so list positions stay contiguous when a number is absent.
        for (int i = 0; i < 20; i++)
        {
            string key = $"seymour_walking_tile_{i}";
            if (spriteLookup.TryGetValue(key, out var sprite) && sprite.Width > 0 && sprite.Height > 0 && sprite.X >= 0 && sprite.Y >= 0)
                _walkingSprites.Add(sprite);
        }

        // Ordered by the number after the last underscore of each sprite's own Name; a name
        // without a numeric suffix sorts last. The lists below are filled and ordered the same
        // way.
        _walkingSprites = _walkingSprites
            .OrderBy(s => { var p = s.Name.Split('_'); return p.Length > 0 && int.TryParse(p[p.Length - 1], out int idx) ? idx : int.MaxValue; })
            .ToList();

        _sideJumpSprites = new List<SpriteDefinition>();
        for (int i = 0; i < 6; i++)
        {
            string key = $"seymour_side_jump_tile_{i}";
            if (spriteLookup.TryGetValue(key, out var sprite) && sprite.Width > 0 && sprite.Height > 0 && sprite.X >= 0 && sprite.Y >= 0)
                _sideJumpSprites.Add(sprite);
        }

        _sideJumpSprites = _sideJumpSprites
            .OrderBy(s => { var p = s.Name.Split('_'); return p.Length > 0 && int.TryParse(p[p.Length - 1], out int idx) ? idx : int.MaxValue; })
            .ToList();

        _sideFallSprites = new List<SpriteDefinition>();
        for (int i = 0; i < 6; i++)
        {
            string key = $"seymour_side_fall_tile_{i}";
            if (spriteLookup.TryGetValue(key, out var sprite) && sprite.Width > 0 && sprite.Height > 0 && sprite.X >= 0 && sprite.Y >= 0)
                _sideFallSprites.Add(sprite);
        }

        _sideFallSprites = _sideFallSprites
            .OrderBy(s => { var p = s.Name.Split('_'); return p.Length > 0 && int.TryParse(p[p.Length - 1], out int idx) ? idx : int.MaxValue; })
            .ToList();

        _climbBackSprites = new List<SpriteDefinition>();
        // Climb frames 0 to 3; the climb cycle produces indexes 0 to 3 and Draw clamps them to the
        // list size.
        for (int i = 0; i <= 3; i++)
        {
            string key = $"seymour_ladder_climb_back_tile_{i}";
            if (spriteLookup.TryGetValue(key, out var sprite) && sprite.Width > 0 && sprite.Height > 0 && sprite.X >= 0 && sprite.Y >= 0)
                _climbBackSprites.Add(sprite);
        }

        _climbBackSprites = _climbBackSprites
            .OrderBy(s => { var p = s.Name.Split('_'); return p.Length > 0 && int.TryParse(p[p.Length - 1], out int idx) ? idx : int.MaxValue; })
            .ToList();

        _climbSideSprites = new List<SpriteDefinition>();
        for (int i = 0; i <= 3; i++)
        {
            string key = $"seymour_ladder_climb_side_tile_{i}";
            if (spriteLookup.TryGetValue(key, out var sprite) && sprite.Width > 0 && sprite.Height > 0 && sprite.X >= 0 && sprite.Y >= 0)
                _climbSideSprites.Add(sprite);
        }

        _climbSideSprites = _climbSideSprites
            .OrderBy(s => { var p = s.Name.Split('_'); return p.Length > 0 && int.TryParse(p[p.Length - 1], out int idx) ? idx : int.MaxValue; })
            .ToList();

        _sideLandSprites = new List<SpriteDefinition>();
        for (int i = 0; i < 6; i++)
        {
            string key = $"seymour_side_land_tile_{i}";
            if (spriteLookup.TryGetValue(key, out var sprite) && sprite.Width > 0 && sprite.Height > 0 && sprite.X >= 0 && sprite.Y >= 0)
                _sideLandSprites.Add(sprite);
        }

        _sideLandSprites = _sideLandSprites
            .OrderBy(s => { var p = s.Name.Split('_'); return p.Length > 0 && int.TryParse(p[p.Length - 1], out int idx) ? idx : int.MaxValue; })
            .ToList();

        _swimIdleSprites = new List<SpriteDefinition>();
        // Three swim idle frames, matching the 0,1,2,1 cycle in GetSwimIdleFrameIndex.
        for (int i = 0; i <= 2; i++)
        {
            string key = $"seymour_swim_idle_tile_{i}";
            if (spriteLookup.TryGetValue(key, out var sprite) && sprite.Width > 0 && sprite.Height > 0 && sprite.X >= 0 && sprite.Y >= 0)
                _swimIdleSprites.Add(sprite);
        }

        _swimIdleSprites = _swimIdleSprites
            .OrderBy(s => { var p = s.Name.Split('_'); return p.Length > 0 && int.TryParse(p[p.Length - 1], out int idx) ? idx : int.MaxValue; })
            .ToList();

        _swimHorizontalSprites = new List<SpriteDefinition>();
        // Four horizontal swim frames; GetSwimHorizontalFrameIndex cycles through however many are
        // loaded.
        for (int i = 0; i <= 3; i++)
        {
            string key = $"seymour_swim_horizontel_tile_{i}";
            if (spriteLookup.TryGetValue(key, out var sprite) && sprite.Width > 0 && sprite.Height > 0 && sprite.X >= 0 && sprite.Y >= 0)
                _swimHorizontalSprites.Add(sprite);
        }

        _swimHorizontalSprites = _swimHorizontalSprites
            .OrderBy(s => { var p = s.Name.Split('_'); return p.Length > 0 && int.TryParse(p[p.Length - 1], out int idx) ? idx : int.MaxValue; })
            .ToList();

        // Death frames are gathered from every sprite whose name starts with the prefix in any
        // letter case, so their count has no fixed limit; the numeric suffix sets their order.
        _deathSprites = spriteLookup.Values
            .Where(s => s.Name.StartsWith("seymour_death_tile_", StringComparison.OrdinalIgnoreCase))
            .Where(s => s.Width > 0 && s.Height > 0 && s.X >= 0 && s.Y >= 0)
            .OrderBy(s => { var p = s.Name.Split('_'); return p.Length > 0 && int.TryParse(p[p.Length - 1], out int idx) ? idx : int.MaxValue; })
            .ToList();

        // Must run after all lists are filled, because it sizes the player from them.
        InitializeDimensions();
    }

    /// <summary>
    /// Null clears costume colors and face overlays but keeps the current energy and lives maxima.
    /// </summary>
    public void SetCustomization(CharacterCustomizationData customization)
    {
        _customization = customization;
        if (customization != null)
        {
            MaxEnergy = customization.MaxEnergy;
            MaxLives = customization.MaxLives;
            // Current energy and lives are only lowered to fit new maxima, never raised.
            Energy = Math.Min(Energy, MaxEnergy);
            Lives = Math.Min(Lives, MaxLives);
        }
    }

    /// <summary>
    /// Takes the largest width and height over every loaded frame; the hitbox size itself stays
    /// fixed, only its vertical offset depends on the result.
    /// </summary>
    private void InitializeDimensions()
    {
        int maxWidth = 0;
        int maxHeight = 0;

        if (_idleSprite != null)
        {
            maxWidth = Math.Max(maxWidth, _idleSprite.Width);
            maxHeight = Math.Max(maxHeight, _idleSprite.Height);
        }
        if (_jumpUpSprite != null)
        {
            maxWidth = Math.Max(maxWidth, _jumpUpSprite.Width);
            maxHeight = Math.Max(maxHeight, _jumpUpSprite.Height);
        }
        if (_jumpFallSprite != null)
        {
            maxWidth = Math.Max(maxWidth, _jumpFallSprite.Width);
            maxHeight = Math.Max(maxHeight, _jumpFallSprite.Height);
        }
        if (_walkingSprites.Count > 0)
        {
            maxWidth = Math.Max(maxWidth, _walkingSprites.Max(s => s.Width));
            maxHeight = Math.Max(maxHeight, _walkingSprites.Max(s => s.Height));
        }
        if (_sideJumpSprites.Count > 0)
        {
            maxWidth = Math.Max(maxWidth, _sideJumpSprites.Max(s => s.Width));
            maxHeight = Math.Max(maxHeight, _sideJumpSprites.Max(s => s.Height));
        }
        if (_sideFallSprites.Count > 0)
        {
            maxWidth = Math.Max(maxWidth, _sideFallSprites.Max(s => s.Width));
            maxHeight = Math.Max(maxHeight, _sideFallSprites.Max(s => s.Height));
        }
        if (_sideLandSprites.Count > 0)
        {
            maxWidth = Math.Max(maxWidth, _sideLandSprites.Max(s => s.Width));
            maxHeight = Math.Max(maxHeight, _sideLandSprites.Max(s => s.Height));
        }
        if (_climbBackSprites.Count > 0)
        {
            maxWidth = Math.Max(maxWidth, _climbBackSprites.Max(s => s.Width));
            maxHeight = Math.Max(maxHeight, _climbBackSprites.Max(s => s.Height));
        }
        if (_climbSideSprites.Count > 0)
        {
            maxWidth = Math.Max(maxWidth, _climbSideSprites.Max(s => s.Width));
            maxHeight = Math.Max(maxHeight, _climbSideSprites.Max(s => s.Height));
        }
        if (_swimIdleSprites.Count > 0)
        {
            maxWidth = Math.Max(maxWidth, _swimIdleSprites.Max(s => s.Width));
            maxHeight = Math.Max(maxHeight, _swimIdleSprites.Max(s => s.Height));
        }
        if (_swimHorizontalSprites.Count > 0)
        {
            maxWidth = Math.Max(maxWidth, _swimHorizontalSprites.Max(s => s.Width));
            maxHeight = Math.Max(maxHeight, _swimHorizontalSprites.Max(s => s.Height));
        }
        if (_deathSprites.Count > 0)
        {
            maxWidth = Math.Max(maxWidth, _deathSprites.Max(s => s.Width));
            maxHeight = Math.Max(maxHeight, _deathSprites.Max(s => s.Height));
        }

        // Width has the 20-pixel constant as its floor and height has 22.
        _baseSpriteWidth = Math.Max(CollisionBoxHeight, maxWidth);
        _baseSpriteHeight = Math.Max(22, maxHeight);
        // A tallest frame of 22 gives round(11 - 20) = -9, so the box spans rows Y - 9 to Y + 10;
        // a height of 32 gives -4.
        _hitboxOffsetYInt = (int)Math.Round(_baseSpriteHeight * 0.5f - 20f);
    }

    public void SetPlatformColliders(IEnumerable<Rectangle> colliders)
    {
        // The given sequence is enumerated once here; later changes to it are not seen until the
        // next call.
        _platformColliders.Clear();
        _platformColliders.AddRange(colliders);
    }

    public void SetPlatformCollisionProvider(Core.IPlatformCollisionProvider provider)
    {
        _platformCollisionProvider = provider;
    }

    public void ClearPlatformColliders()
    {
        _platformColliders.Clear();
    }

    /// <summary>
    /// Expects to be called once per frame with the frame time; Draw should follow it, since the
    /// death animation only advances after a Draw.
    /// </summary>
    public void Update(float dt, InputManager input, Room room, CollisionWorld collision, bool isPlayerHitByWeather = false)
    {
        // Captured before any state change so landing detection later in this frame compares
        // against the previous frame.
        _wasOnGround = OnGround;
        _steppedUpThisFrame = false;
        // Example: a 6-pixel step offset at dt 1/60 falls by 2 per frame and is gone after three
        // frames.
        if (_walkStepVisualOffsetY > 0f)
        {
            float recover = WalkStepVisualRecoverSpeed * dt * 60f;
            _walkStepVisualOffsetY = Math.Max(0f, _walkStepVisualOffsetY - recover);
        }
        // Sampled before movement: a landing this frame plays the side landing only if the frame
        // began in a side jump or side fall.
        bool wasSideAirborneState = (_state == MoveState.Jump || _state == MoveState.Fall) && (_jumpedSide || _fellOffEdge);

        // -1 for left, +1 for right; holding both cancels to 0.
        int dirInput = 0;
        if (input.IsDown(InputAction.MoveLeft)) dirInput -= 1;
        if (input.IsDown(InputAction.MoveRight)) dirInput += 1;
        bool jumpPressed = input.JustPressed(InputAction.Jump);
        bool jumpHeld = input.IsDown(InputAction.Jump);
        bool actionPressed = input.JustPressed(InputAction.Interact);

        // A pending walk step pull only survives consecutive walking frames with input held.
        if (_state != MoveState.Walk || dirInput == 0)
            ClearWalkStepPull();

        // While dead, only the death fall, death animation and respawn request run; no input moves
        // the player.
        if (_state == MoveState.Death)
        {
            HandleDeathUpdate(dt, input, jumpPressed, actionPressed, room);
            return;
        }

        // Checked after the death branch, so EnterDeath runs once; DeferZeroEnergyDeath postpones
        // it for as long as it stays set.
        if (Energy <= 0f && !DeferZeroEnergyDeath && _state != MoveState.Death)
        {
            EnterDeath();
            return;
        }

        // 10-second weather exposure tracking
        if (isPlayerHitByWeather && OnGround && _state == MoveState.Idle)
        {
            // Exposure only grows while idle on the ground; a hit while moving or airborne neither
            // adds to it nor resets it.
            _weatherExposureTime += dt;
            // The sad state starts only when the customization supplies a sad animation; otherwise
            // exposure keeps growing with no effect.
            if (_weatherExposureTime >= 10f && !_isSadFromWeather)
            {
                // Start sad face animation when weather exposure reaches 10 seconds
                if (_customization?.SadFaceAnimation != null)
                {
                    _isSadFromWeather = true;
                    _sadAnimationFrameIndex = 0;
                    _sadAnimationElapsed = 0f;
                }
            }
        }

        if (!isPlayerHitByWeather)
        {
            // Reset weather exposure when not hit
            _weatherExposureTime = 0f;
            _isSadFromWeather = false;
        }

        // Advance sad animation if playing
        if (_isSadFromWeather && _customization?.SadFaceAnimation != null)
        {
            // Empty frame lists leave the index untouched, and Draw then shows no sad face.
            var sadAnim = _customization.SadFaceAnimation;
            if (sadAnim.Frames.Count > 0)
            {
                // The clamp keeps the index valid if the frame list is now shorter than when the
                // index was set.
                _sadAnimationFrameIndex = Math.Clamp(_sadAnimationFrameIndex, 0, sadAnim.Frames.Count - 1);
                var sadFrame = sadAnim.Frames[_sadAnimationFrameIndex];
                // A frame with TimeMs of zero or less never advances, holding the animation on
                // that frame.
                if (sadFrame.TimeMs > 0)
                {
                    _sadAnimationElapsed += dt * 1000f;
                    // Elapsed time is drained in steps of the TimeMs of the frame current when the
                    // loop begins, so a long dt can pass several frames; TimeMs 100 with 250 ms
                    // elapsed advances two frames and keeps 50 ms.
                    while (_sadAnimationElapsed >= sadFrame.TimeMs)
                    {
                        _sadAnimationElapsed -= sadFrame.TimeMs;
                        _sadAnimationFrameIndex++;
                        if (_sadAnimationFrameIndex >= sadAnim.Frames.Count)
                            _sadAnimationFrameIndex = 0; // Loop sad animation
                    }
                }
            }
        }

        // Update idle face animation; it is hidden while the weather sad face is active.
        bool playerMoved = dirInput != 0 || !OnGround || _state != MoveState.Idle;
        // The sad state is reported as movement, and the idle face timer is not advanced while it
        // lasts.
        _idleFaceAnimSystem.NotifyPlayerMovement(playerMoved || _isSadFromWeather);
        if (_customization != null && !_isSadFromWeather)
        {
            _idleFaceAnimSystem.Update(dt, _customization.IdleFaceAnimations);
        }

        // Water is sought first with the hitbox; the sprite-shaped probe only extends contact for
        // a player off the ground who is swimming or was in water last frame, so a swimmer whose
        // hitbox leaves the water while the drawn sprite still touches it stays in swim.
        Rectangle waterProbe = GetWaterProbe();
        bool waterDetected = TryGetWaterSurface(room, Hitbox, out int detectedWaterSurface);
        if (!waterDetected && TryGetWaterSurface(room, waterProbe, out int detectedProbeWaterSurface))
        {
            bool hasActiveWaterControl = _state == MoveState.Swim || _wasInWater;
            if (hasActiveWaterControl && !OnGround)
            {
                waterDetected = true;
                detectedWaterSurface = detectedProbeWaterSurface;
            }
        }
        // Standing with the feet row inside something solid overrides any water contact.
        if (OnGround && !IsHorizontalLineFree(room, FeetY(Hitbox)))
            waterDetected = false;

        // The ignore flag is released on the first frame with no water contact.
        if (_ignoreWaterUntilClear && !waterDetected)
            _ignoreWaterUntilClear = false;

        // Entry from above needs water found, no water last frame, no ignore flag, and the hitbox
        // top at or above the surface line; the swim handler then snaps straight to the float
        // height.
        bool waterEntryFromAbove = !waterDetected || _wasInWater || _ignoreWaterUntilClear ? false : Hitbox.Top <= detectedWaterSurface;

        // Water wins over climbing and ground movement; the swim handler sets Velocity and
        // OnGround itself.
        if (waterDetected && !_ignoreWaterUntilClear)
        {
            HandleSwimUpdate(dt, input, room, detectedWaterSurface, dirInput, jumpPressed, waterEntryFromAbove);
            _wasInWater = true;
            _cloudFallTickCarry = 0f;
            return;
        }

        // Climbable handling mirrors the NTSC HTScrollManager::KeyUp/KeyDown phase order.
        if (!waterDetected)
        {
            // Contact is looked up every dry frame, even while the ignore flag is set, because
            // clearing the flag needs a frame without contact.
            bool hasClimbable = TryGetClimbable(room, Hitbox, out Rectangle climbRect, out ClimbableKind climbKind);
            if (_ignoreClimbUntilClear)
            {
                if (!hasClimbable)
                    _ignoreClimbUntilClear = false;
            }
            else
            {
                // Holding Up is needed to grab a climbable; once climbing, contact alone keeps the
                // state.
                bool forceUp = input.IsDown(InputAction.Up);
                if (_state == MoveState.Climb || (hasClimbable && forceUp))
                {
                    if (hasClimbable)
                        HandleClimbUpdate(dt, input, room, climbRect, climbKind, dirInput, jumpPressed && !forceUp);
                    else if (!IsHorizontalLineFree(room, FeetY(Hitbox) + 1))
                        EnterKeyState(dirInput);
                    else
                        EnterFall(false);
                    _wasInWater = false;
                    _cloudFallTickCarry = 0f;
                    return;
                }
            }
        }

        // Leaving water this frame: a swimmer stands if the row under the feet is solid, otherwise
        // starts falling.
        if (_wasInWater)
        {
            _wasInWater = false;
            if (_state == MoveState.Swim)
            {
                if (!IsHorizontalLineFree(room, FeetY(Hitbox) + 1))
                    EnterKeyState(dirInput);
                else
                    EnterFall(true);
            }
        }

        // Only Idle and Walk take new input; jump and fall keep their locked _dir. Holding Jump
        // (not just pressing it) starts a new jump on the first frame back on the ground.
        bool canControl = _state == MoveState.Idle || _state == MoveState.Walk;
        if (canControl)
        {
            if (jumpHeld)
                EnterJump(dirInput, JumpPower, false);
            else if (dirInput != 0)
                EnterWalk(dirInput);
            else
                EnterIdle();
        }

        // Process one movement step per 60 Hz frame elapsed.
        int frameSteps = Math.Max(1, (int)Math.Round(dt * 60f));

        // The carry is dropped whenever the player is not airborne, so a jump or fall never starts
        // with ticks owed from earlier.
        if (_state != MoveState.Jump && _state != MoveState.Fall)
            _jumpFallTickCarry = 0f;

        // The carry grows once per frame, not per step, so tick count follows real time: dt 1/30
        // gives two steps and a carry of 1.0, hence one tick.
        _jumpFallTickCarry += dt * JumpFallTickRate;

        Vector2 prevPosition = Position;
        // One step per 60 Hz frame elapsed: dt 1/60 gives one, dt 1/30 gives two, and a very small
        // dt still gives one.
        for (int step = 0; step < frameSteps; step++)
        {
            // State can change mid-loop, so later steps of the same frame already run under the
            // new state.
            bool fallTick = (_state == MoveState.Jump || _state == MoveState.Fall) && _jumpFallTickCarry >= 1f;
            if (fallTick)
                _jumpFallTickCarry -= 1f;

            switch (_state)
            {
                case MoveState.Idle:
                    break;

                case MoveState.Walk:
                    // ScrollFxWalkLeft/Right do the horizontal step before vertical gravity.
                    if (_dir != 0)
                    {
                        // The side probe passes only if the 2-pixel column beside the upper 16
                        // hitbox rows is free; lower obstacles are handled by the lift after the
                        // move.
                        Vector2 walkStepStart = Position;
                        if (CheckWalkX(room, _dir, WalkStepX))
                        {
                            Position += new Vector2(_dir * WalkStepX, 0f);
                            // If the move left the feet row inside ground, lift up to 8 pixels;
                            // deeper penetration restores the position from before the step.
                            ResolveWalkPenetrationOrRevert(room, walkStepStart, _dir, WalkStepUpMax);
                        }
                        else
                        {
                            // A blocked side still tries moving 2 pixels while lifted 1 to 8
                            // pixels, which climbs a taller step in one go; otherwise the player
                            // stays put.
                            TryWalkStepUp(room, _dir, WalkStepUpMax);
                        }
                    }
                    break;

                case MoveState.Jump:
                    // Horizontal travel happens on every step; vertical travel only on fall ticks.
                    if (CheckJumpX(room, _dir))
                        Position += new Vector2(_dir * JumpStepX, 0f);

                    if (fallTick)
                    {
                        // The rise is cut to the free rows above the head, yet _pow still drops by
                        // one, so hitting a ceiling shortens the jump without ending it early.
                        int jumpMove = Math.Min(_pow, StepYMax);
                        jumpMove = CheckJumpY(room, jumpMove);
                        Position += new Vector2(0f, -jumpMove);
                        _pow--;
                        // The tick after _pow reaches 0 ends the rise: solid or cloud directly
                        // under the feet returns to idle or walk with current input, otherwise a
                        // fall starts with _pow raised from -1 to 1.
                        if (_pow < 0)
                        {
                            if (CheckFallYWithCloud(room, 1, out _) == 0)
                                EnterKeyState(dirInput);
                            else
                                EnterFall(false);
                        }
                    }
                    break;

                case MoveState.Fall:
                    if (CheckFallX(room, _dir))
                        Position += new Vector2(_dir * JumpStepX, 0f);

                    if (fallTick)
                    {
                        // Fall speed grows by 1 pixel per tick up to 9. Moving fewer rows than
                        // asked means ground or a cloud line was hit: with _pow 5 and ground 3
                        // rows below, the player moves 3 and lands.
                        int fallMove = Math.Min(_pow, StepYMax);
                        int moved = CheckFallYWithCloud(room, fallMove, out _);
                        Position += new Vector2(0f, moved);
                        if (moved < fallMove)
                            EnterKeyState(dirInput);
                        else
                            _pow++;
                    }
                    break;
            }
        }

        bool didSnap = false;
        // Reached only in Jump or Fall, since swim, climb and death returned earlier. TrySnap
        // pulls the feet out of ground by up to 4 pixels or drops them by up to 4 onto ground
        // below; a snap while falling ends the fall.
        if (_state != MoveState.Idle && _state != MoveState.Walk)
        {
            didSnap = TrySnap(room);
            if (didSnap && _state == MoveState.Fall)
                EnterKeyState(dirInput);
        }

        // Grounded with nothing under the feet row (a cloud counts as support): first try a step
        // down of up to 4 pixels, otherwise start falling.
        if (!didSnap && (_state == MoveState.Idle || _state == MoveState.Walk))
        {
            if (CheckFallYWithCloud(room, 1, out _) > 0)
            {
                if (TryStepDown(room, Hitbox, StepY, out float newY))
                    Position = new Vector2(Position.X, newY);
                else
                {
                    EnterFall(true);
                    // The fall starts with an immediate 1-pixel drop, and _pow becomes 2
                    // (EnterFall makes it 1, then +1), so the first fall tick drops 2 pixels.
                    Position += new Vector2(0f, 1f);
                    _pow = Math.Max(1, _pow + 1);
                }
            }
        }

        Velocity = dt > 0f ? (Position - prevPosition) / dt : Vector2.Zero;
        // Reached only by frames that did not swim or climb, so OnGround here means Idle or Walk
        // after movement.
        OnGround = _state == MoveState.Idle || _state == MoveState.Walk;
        bool standingOnCloud = OnGround && IsStandingOnCloud(room);

        if (!OnGround)
        {
            _playingSideLand = false;
        }
        else if (!_wasOnGround && wasSideAirborneState && _sideLandSprites.Count > 0)
        {
            _playingSideLand = true;
            _sideLandAnimationTime = 0f;
            _sideLandFrameIndex = 0;
        }

        // Keep Seymour floor-aligned after horizontal movement.
        // A position-only probe can need a second step on flat floors, so prefer the current/up tile line.
        if (OnGround)
        {
            // The probe below rewrites this with the platform surface found on the feet row, if
            // any.
            _platformGroundY = -1;
            // Feet row at the rounded center: Y + HitboxOffsetY + 19, the last row of the 20-row
            // box.
            int feetY = (int)Math.Round(Position.Y) + HitboxOffsetY + CollisionBoxHeight - 1;
            bool foundGround = false;

            if (!IsHorizontalLineFree(room, feetY))
            {
                // A platform blocks the feet row and the feet are within 20 rows under its
                // surface: stand on the row just above it, so a surface at row 200 puts the feet
                // on 199.
                if (_platformGroundY >= 0 && feetY >= _platformGroundY && feetY < _platformGroundY + CollisionBoxHeight)
                {
                    // The player view is prone to slightly-above-floor bounces on narrow ledge texels.
                    // For platform probes, prefer snapping to the explicit belt top when we are shallowly overlapping it.
                    int platformTop = _platformGroundY - 1;
                    // Inverts the feet row formula: a hitbox top of platformTop - 19 puts the last
                    // row on platformTop.
                    float platformStandY = platformTop - CollisionBoxHeight + 1 - HitboxOffsetY;
                    Position = new Vector2(Position.X, platformStandY);
                    foundGround = true;
                }
                else
                {
                    // Otherwise search up to 4 rows upward for a free row and put the feet there;
                    // deeper penetration leaves Y unchanged.
                    for (int depth = 1; depth <= StepY; depth++)
                    {
                        if (IsHorizontalLineFree(room, feetY - depth))
                        {
                            int groundTop = feetY - depth;
                            float snapFallback = groundTop - CollisionBoxHeight + 1 - HitboxOffsetY;
                            Position = new Vector2(Position.X, snapFallback);
                            foundGround = true;
                            break;
                        }
                    }
                }
            }

            // Feet row free: look up to 9 rows down for the first blocked row and rest the feet on
            // the row above it. Cloud standing skips this because clouds sink on their own timer.
            if (!foundGround && !standingOnCloud)
            {
                int firstBlocked = feetY + 1;
                int maxProbe = feetY + 10;
                while (firstBlocked < maxProbe && IsHorizontalLineFree(room, firstBlocked))
                    firstBlocked++;

                if (firstBlocked < maxProbe && !IsHorizontalLineFree(room, firstBlocked))
                {
                    int groundTop = firstBlocked - 1;
                    // _platformGroundY here comes from the probe of firstBlocked; a platform
                    // surface above that row takes over as the feet line.
                    if (_platformGroundY >= 0 && _platformGroundY < firstBlocked)
                    {
                        // The platform's logical top line is the collision owner.
                        // Any deeper flat floor below it must not become the rendered feet reference.
                        groundTop = _platformGroundY - 1;
                    }

                    float snapFallback = groundTop - CollisionBoxHeight + 1 - HitboxOffsetY;
                    // Writes only when the integer target differs from the rounded Y, so a
                    // fractional Y already on the right line is kept.
                    if (snapFallback != Math.Round(Position.Y))
                        Position = new Vector2(Position.X, snapFallback);
                }
                else
                {
                    // When no platform/floor tile is found below, still snap to an integer Y.
                    // The original 8-bit integer sprite math never stores fractional floor positions.
                    float floorSnapY = (float)Math.Round(Position.Y);
                    if (Math.Abs(floorSnapY - Position.Y) > 0.001f)
                        Position = new Vector2(Position.X, floorSnapY);
                }
            }
        }

        // Sinking uses CheckFallY, which ignores clouds, so the player sinks 1 pixel at a time
        // through the cloud at eight per second until the row below the feet holds no cloud pixel;
        // the ground check then starts a fall.
        if (standingOnCloud)
        {
            _cloudFallTickCarry += dt * CloudFallTickRate;
            if (_cloudFallTickCarry >= 1f)
            {
                _cloudFallTickCarry -= 1f;
                int cloudFall = CheckFallY(room, 1);
                // Solid directly below stops the sinking and drops the owed carry.
                if (cloudFall <= 0)
                    _cloudFallTickCarry = 0f;
                else
                    Position += new Vector2(0f, cloudFall);
            }
        }
        else
        {
            _cloudFallTickCarry = 0f;
        }

        // Walk frames advance at 14 per second: after 0.5 seconds the clock reads 7, which on an
        // 8-frame list shows frame 7.
        if (OnGround && dirInput != 0)
        {
            _wasMoving = true;
            _animationTime += dt * 14f;
            if (_walkingSprites.Count > 0)
                _currentFrame = (int)_animationTime % _walkingSprites.Count;
        }
        else
        {
            _wasMoving = false;
            _animationTime = 0f;
            _currentFrame = 0;
        }

        // 使用现在的空中侧跳/下落动画
        if (!OnGround && (_jumpedSide || _fellOffEdge))
        {
            // Side jump frames advance at 10 per second and side fall frames at 12; EnterJump and
            // EnterFall reset the matching clock.
            if (_state == MoveState.Jump && _sideJumpSprites.Count > 0)
                _sideJumpAnimationTime += dt * 10f;
            else if (_state == MoveState.Fall && _sideFallSprites.Count > 0)
                _fallAnimationTime += dt * 12f;
        }

        // 计算并播放落地动画 (sdl_frontsideland)
        if (_playingSideLand && _sideLandSprites.Count > 0)
        {
            // The landing runs at 12 entries per second through five entries and stops once the
            // clock reaches 5, about 0.42 seconds; entries are clamped to the loaded frame count.
            _sideLandAnimationTime += dt * 12f;
            var t = _sideLandAnimationTime;
            int[] landIdx = { 0, 1, 2, 3, 4 };
            int landFrameIdx = (int)t;
            if (landFrameIdx >= landIdx.Length)
            {
                _playingSideLand = false;
                _sideLandAnimationTime = 0f;
                _sideLandFrameIndex = 0;
            }
            else
            {
                _sideLandFrameIndex = Math.Clamp(landIdx[landFrameIdx], 0, _sideLandSprites.Count - 1);
            }
        }

        // The final clamp keeps the center at most 32 pixels (horizontal) and 64 pixels (vertical)
        // beyond the room, less half the sprite size; width 20 in a 320-wide room allows X from
        // -22 to 342.
        float halfW = _baseSpriteWidth * 0.5f;
        float halfH = _baseSpriteHeight * 0.5f;

        float clampedY = Math.Clamp(Position.Y, -64 + halfH, room.PixelHeight + 64 - halfH);

        Position = new Vector2(
            Math.Clamp(Position.X, -32 + halfW, room.PixelWidth + 32 - halfW),
            clampedY);
    }

    /// <summary>
    /// Clears direction, power and the airborne flags; animation clocks are left alone.
    /// </summary>
    private void EnterIdle()
    {
        _state = MoveState.Idle;
        _dir = 0;
        _pow = 0;
        _jumpedSide = false;
        _fellOffEdge = false;
        _hasAirborneCenterX = false;
    }

    public void ResetForNewGame(Vector2 startPosition, int startRoomId)
    {
        // Start lives come from the customization, 3 without one, capped at MaxLives; energy is
        // refilled to MaxEnergy.
        int totalLives = _customization?.StartLives ?? 3;
        RestoreEnergyAndLives(MaxEnergy, Math.Min(totalLives, MaxLives));
        Position = startPosition;
        CurrentRoomId = startRoomId;
        SetSafePosition(Position, startRoomId); // Reset safe position
        SyncJumpToPosition();
        ResetToIdle();
    }
    public void ResetToIdle()
    {
        // _wasOnGround is set true so the next Update does not treat its first grounded frame as a
        // landing.
        EnterIdle();
        _wasMoving = false;
        _steppedUpThisFrame = false;
        _wasOnGround = true;

        _playingSideLand = false;
        _sideLandAnimationTime = 0f;
        _sideLandFrameIndex = 0;
        _fallAnimationTime = 0f;
        _sideJumpAnimationTime = 0f;
        _climbAnimationTime = 0f;
        _climbFrameIndex = 0;
        _swimAnimationTime = 0f;
        _swimFrameIndex = 0;
        _swimHorizontal = false;

        _wasInWater = false;
        _ignoreWaterUntilClear = false;
        _ignoreClimbUntilClear = false;
        _swimFacingLeft = false;
        _walkStepVisualOffsetY = 0f;

        // 清除死亡动画状态
        _animationTime = 0f;
        _currentFrame = 0;
        _deathAnimationTime = 0f;
        _deathFrameTimer = 0f;
        _deathBottomY = 0f;
        _isDeadAnimationFinished = false;
        _respawnRequested = false;
        _wasAirborneAtDeath = false;
        _deathFallPow = 0;
        _deathFallTickCarry = 0f;
    }

    /// <summary>
    /// Captures the current player state for rollback purposes
    /// </summary>
    public Core.PlayerStateSnapshot GetStateSnapshot()
    {
        // The move state travels as its enum name. Fields missing from this list, such as the
        // climb rectangle and kind, the ignore flags, the walk step offset, the death fall data
        // and the weather timers, are not captured.
        return new Core.PlayerStateSnapshot
        {
            Position = Position,
            Velocity = Velocity,
            OnGround = OnGround,
            CurrentRoomId = CurrentRoomId,
            Direction = _dir,
            Pow = _pow,
            FacingLeft = _facingLeft,
            Energy = Energy,
            Lives = Lives,
            AnimationTime = _animationTime,
            CurrentFrame = _currentFrame,
            WasMoving = _wasMoving,
            JumpedSide = _jumpedSide,
            FellOffEdge = _fellOffEdge,
            SideJumpAnimationTime = _sideJumpAnimationTime,
            FallAnimationTime = _fallAnimationTime,
            SideLandAnimationTime = _sideLandAnimationTime,
            SideLandFrameIndex = _sideLandFrameIndex,
            PlayingSideLand = _playingSideLand,
            ClimbAnimationTime = _climbAnimationTime,
            ClimbFrameIndex = _climbFrameIndex,
            SwimAnimationTime = _swimAnimationTime,
            SwimFrameIndex = _swimFrameIndex,
            SwimHorizontal = _swimHorizontal,
            SwimFacingLeft = _swimFacingLeft,
            WasInWater = _wasInWater,
            DeathAnimationTime = _deathAnimationTime,
            DeathFrameTimer = _deathFrameTimer,
            DeathBottomY = _deathBottomY,
            IsDeadAnimationFinished = _isDeadAnimationFinished,
            LastSafePosition = _lastSafePosition,
            LastSafeRoomId = _lastSafeRoomId,
            SteppedUpThisFrame = _steppedUpThisFrame,
            WasOnGround = _wasOnGround,
            AirborneCenterX = _airborneCenterX,
            HasAirborneCenterX = _hasAirborneCenterX,
            JumpFallTickCarry = _jumpFallTickCarry,
            CloudFallTickCarry = _cloudFallTickCarry,
            MoveState = _state.ToString()
        };
    }

    /// <summary>
    /// Restores player state from a snapshot (used during rollback)
    /// </summary>
    public void RestoreStateSnapshot(Core.PlayerStateSnapshot snapshot)
    {
        // Every captured field is overwritten; the move state is parsed from its name, and an
        // unknown name keeps the current state.
        Position = snapshot.Position;
        CurrentRoomId = snapshot.CurrentRoomId;
        _dir = snapshot.Direction;
        _pow = snapshot.Pow;
        _facingLeft = snapshot.FacingLeft;
        _animationTime = snapshot.AnimationTime;
        _currentFrame = snapshot.CurrentFrame;
        _wasMoving = snapshot.WasMoving;
        _jumpedSide = snapshot.JumpedSide;
        _fellOffEdge = snapshot.FellOffEdge;
        _sideJumpAnimationTime = snapshot.SideJumpAnimationTime;
        _fallAnimationTime = snapshot.FallAnimationTime;
        _sideLandAnimationTime = snapshot.SideLandAnimationTime;
        _sideLandFrameIndex = snapshot.SideLandFrameIndex;
        _playingSideLand = snapshot.PlayingSideLand;
        _climbAnimationTime = snapshot.ClimbAnimationTime;
        _climbFrameIndex = snapshot.ClimbFrameIndex;
        _swimAnimationTime = snapshot.SwimAnimationTime;
        _swimFrameIndex = snapshot.SwimFrameIndex;
        _swimHorizontal = snapshot.SwimHorizontal;
        _swimFacingLeft = snapshot.SwimFacingLeft;
        _wasInWater = snapshot.WasInWater;
        _deathAnimationTime = snapshot.DeathAnimationTime;
        _deathFrameTimer = snapshot.DeathFrameTimer;
        _deathBottomY = snapshot.DeathBottomY;
        _isDeadAnimationFinished = snapshot.IsDeadAnimationFinished;
        _lastSafePosition = snapshot.LastSafePosition;
        _lastSafeRoomId = snapshot.LastSafeRoomId;
        _steppedUpThisFrame = snapshot.SteppedUpThisFrame;
        _wasOnGround = snapshot.WasOnGround;
        _airborneCenterX = snapshot.AirborneCenterX;
        _hasAirborneCenterX = snapshot.HasAirborneCenterX;
        _jumpFallTickCarry = snapshot.JumpFallTickCarry;
        _cloudFallTickCarry = snapshot.CloudFallTickCarry;

        // Restore the move state
        if (Enum.TryParse<MoveState>(snapshot.MoveState, out var moveState))
            _state = moveState;

        RestoreVelocityAndOnGround(snapshot.Velocity, snapshot.OnGround);
        // Energy and lives are restored exactly as stored, with no clamp to the current maxima.
        RestoreEnergyAndLives(snapshot.Energy, snapshot.Lives);
    }
    private void RestoreVelocityAndOnGround(Vector2 velocity, bool onGround)
    {
        Velocity = velocity;
        OnGround = onGround;
    }
    /// <summary>
    /// Writes both directly, without the clamps in SetEnergy and SetLives.
    /// </summary>
    private void RestoreEnergyAndLives(float energy, int lives)
    {
        Energy = energy;
        Lives = lives;
    }

    /// <summary>
    /// Facing changes only for a nonzero direction, so EnterWalk(0) keeps the old facing.
    /// </summary>
    private void EnterWalk(int dir)
    {
        _state = MoveState.Walk;
        _dir = dir;
        _pow = 0;
        _jumpedSide = false;
        _fellOffEdge = false;

        if (dir != 0)
            _facingLeft = dir < 0;
    }

    private void EnterJump(int dir, int pow, bool fromWater = false)
    {
        // With a sound manager present, ground and climb jumps play the jump sound; a jump started
        // while still in Swim plays it only when fromWater is true.
        if ((_state != MoveState.Swim || fromWater) && _soundManager != null)
        {
            _soundManager.PlaySound("Seymour_jump.wav", 1f, 0f, 0f);
        }
        _state = MoveState.Jump;
        _dir = dir;
        // Power is at least 1; every caller passes JumpPower.
        _pow = Math.Max(1, pow);
        _jumpedSide = dir != 0;
        _fellOffEdge = false;
        _jumpFallTickCarry = 0f;
        _playingSideLand = false;

        if (_jumpedSide)
        {
            _sideJumpAnimationTime = 0f;
        }

        if (dir != 0)
            _facingLeft = dir < 0;

        // A vertical jump freezes its drawn X so the sprite stays where it left the ground.
        if (dir == 0)
        {
            _airborneCenterX = Position.X; // Freeze the original vertical jump center while the input is otherwise idle.
            _hasAirborneCenterX = true;
        }
        else
        {
            _hasAirborneCenterX = false; // Let ordinary side jumps derive their sprite position from the player position during travel.
        }
    }

    /// <summary>
    /// Keeps the current _dir, so drift continues from the jump or walk; _pow is raised to at least
    /// 1, which turns the -1 left by a finished jump into 1.
    /// </summary>
    private void EnterFall(bool fromWalk)
    {
        _state = MoveState.Fall;
        _pow = Math.Max(1, _pow);
        // Only a walk or ground exit with a direction counts as leaving an edge; climb and water
        // exits with no direction fall plainly.
        _fellOffEdge = fromWalk && _dir != 0;
        _jumpFallTickCarry = 0f;

        // 重置下落动画
        if (_jumpedSide || _fellOffEdge)
        {
            _fallAnimationTime = 0f;
        }
    }

    /// <summary>
    /// Swimming resets direction and power, so a later fall out of water starts from the default
    /// speed of 1.
    /// </summary>
    private void EnterSwim()
    {
        _state = MoveState.Swim;
        _dir = 0;
        _pow = 0;
        _jumpedSide = false;
        _fellOffEdge = false;
        _hasAirborneCenterX = false;
        _swimAnimationTime = 0f;
        _swimFrameIndex = 0;
        _swimHorizontal = false;
        _playingSideLand = false;
    }

    /// <summary>
    /// Grabbing clears the climb ignore flag; climb exits set it again.
    /// </summary>
    private void EnterClimb(Rectangle climbRect, ClimbableKind climbKind)
    {
        _state = MoveState.Climb;
        _dir = 0;
        _pow = 0;
        _jumpedSide = false;
        _fellOffEdge = false;
        _hasAirborneCenterX = false;
        _playingSideLand = false;

        _climbRect = climbRect;
        _climbKind = climbKind;
        _climbAnimationTime = 0f;
        _climbFrameIndex = 0;
        _ignoreClimbUntilClear = false;
    }

    /// <summary>
    /// Chooses the sprite visible at the moment of death by the same rules Draw uses, to fix where
    /// the bottom of the death frames stands.
    /// </summary>
    private void EnterDeath()
    {
        // 计算原始精灵顶部位置
        // 原始引擎记录 BYD12 / SprYD 作为死亡基线。简化引擎使用底部对齐代表该 Y。
        SpriteDefinition currentSprite = null;

        if (_state == MoveState.Climb)
        {
            if (_climbKind == ClimbableKind.Back && _climbBackSprites.Count > 0)
                currentSprite = _climbBackSprites[Math.Clamp(_climbFrameIndex, 0, _climbBackSprites.Count - 1)];
            else if (_climbSideSprites.Count > 0)
                currentSprite = _climbSideSprites[Math.Clamp(_climbFrameIndex, 0, _climbSideSprites.Count - 1)];
        }
        else if (_state == MoveState.Swim)
        {
            if (_swimHorizontal && _swimHorizontalSprites.Count > 0)
                currentSprite = _swimHorizontalSprites[_swimFrameIndex];
            else if (_swimIdleSprites.Count > 0)
                currentSprite = _swimIdleSprites[_swimFrameIndex];
        }
        else if (!OnGround)
        {
            if (_jumpedSide && _sideJumpSprites.Count > 0 && _state == MoveState.Jump)
            {
                int idx = GetSideJumpFrameIndex(Velocity.Y);
                currentSprite = _sideJumpSprites[idx];
            }
            else if ((_jumpedSide || _fellOffEdge) && _sideFallSprites.Count > 0 && _state == MoveState.Fall)
            {
                int idx = GetSideFallFrameIndex();
                currentSprite = _sideFallSprites[idx];
            }
            else
            {
                currentSprite = _state == MoveState.Jump
                    ? (_jumpUpSprite ?? _idleSprite)
                    : (_jumpFallSprite ?? _idleSprite);
            }
        }
        else if (_playingSideLand && _sideLandSprites.Count > 0)
        {
            currentSprite = _sideLandSprites[_sideLandFrameIndex];
        }
        else if (_wasMoving && _walkingSprites.Count > 0)
        {
            currentSprite = _walkingSprites[_currentFrame];
        }
        else
        {
            currentSprite = _idleSprite ?? (_walkingSprites.Count > 0 ? _walkingSprites[0] : null);
        }

        float spriteHeight = currentSprite?.Height ?? _baseSpriteHeight;
        // A 22-pixel live sprite gives 11 + 5 = 16 pixels from the center down to its drawn bottom
        // edge.
        _deathBottomY = spriteHeight * 0.5f + RenderYOffset;

        // Read before the state is replaced, since it decides whether the body keeps falling.
        bool wasAirborne = _state == MoveState.Jump || _state == MoveState.Fall;
        // Dying in Fall keeps the current fall speed; dying in Jump restarts the fall at 1 pixel
        // per tick.
        int powAtDeath = _state == MoveState.Fall ? _pow : 1;
        _state = MoveState.Death;
        _dir = 0;
        _pow = 0;
        _jumpedSide = false;
        _fellOffEdge = false;
        _hasAirborneCenterX = false;
        _playingSideLand = false;

        // 重置死亡状态
        _deathAnimationTime = 0f;
        _deathFrameTimer = 0f;
        _lastDeathAnimRenderFrameId = -1;
        _isDeadAnimationFinished = false;
        _deathGroundY = Position.Y;
        _wasAirborneAtDeath = wasAirborne;
        _deathFallPow = wasAirborne ? Math.Max(1, powAtDeath) : 0;

        _deathFallTickCarry = 0f;
    }

    /// <summary>
    /// Runs instead of all movement while dead: a body that died in the air keeps falling at 30
    /// ticks per second with growing speed until it lands, then the frame animation advances in
    /// step with Draw calls, and finally jump or interact requests a respawn.
    /// </summary>
    private void HandleDeathUpdate(float dt, InputManager input, bool jumpPressed, bool actionPressed, Room room)
    {
        if (_wasAirborneAtDeath)
        {
            _deathFallTickCarry += dt * JumpFallTickRate;
            // Uses a loop, unlike the live fall, so a long dt spends every owed tick in one
            // update.
            while (_deathFallTickCarry >= 1f)
            {
                _deathFallTickCarry -= 1f;
                int fallMove = Math.Min(_deathFallPow, StepYMax);
                int moved = CheckFallYWithCloud(room, fallMove, out _);
                Position += new Vector2(0f, moved);
                if (moved < fallMove)
                {
                    _wasAirborneAtDeath = false;
                    // Settles the landed body onto the floor line by the same snap used for live
                    // jumps.
                    TrySnap(room);
                    break;
                }
                _deathFallPow++;
            }
        }

        // 播放死亡动画
        if (!_isDeadAnimationFinished)
        {
            if (_deathSprites.Count > 0)
            {
                // The death animation advances at most once per rendered frame.
                const float deathFrameTime = 0.125f;
                // The frame index is stored as a whole number in _deathAnimationTime.
                int maxIndex = _deathSprites.Count - 1;
                int currentIndex = (int)_deathAnimationTime;
                currentIndex = Math.Clamp(currentIndex, 0, maxIndex);

                // Only the first update after each Draw adds dt; further updates without a Draw
                // leave the timer and frame unchanged.
                bool drewThisRenderFrame = _renderFrameId == _lastDeathAnimRenderFrameId;
                if (!drewThisRenderFrame)
                {
                    _lastDeathAnimRenderFrameId = _renderFrameId;
                    _deathFrameTimer += dt;
                    // Each advance resets the timer, so every frame including the last is held for
                    // 0.125 seconds; five death frames take about 0.625 seconds before respawn
                    // input is accepted.
                    if (_deathFrameTimer >= deathFrameTime && currentIndex < maxIndex)
                    {
                        _deathFrameTimer = 0f;
                        currentIndex++;
                        _deathAnimationTime = currentIndex;
                    }
                }

                // Finish only after the final frame has been held for one full tick.
                if (currentIndex >= maxIndex && _deathFrameTimer >= deathFrameTime)
                {
                    _deathAnimationTime = maxIndex;
                    _isDeadAnimationFinished = true;
                }
            }
            else
            {
                // 如果没有死亡精灵，立即完成
                _deathAnimationTime = 0f;
                // With no death frames the body is invisible in Draw and respawn input is accepted
                // at once.
                _isDeadAnimationFinished = true;
            }
        }

        // 死亡动画完成后按键处理
        if (_isDeadAnimationFinished && (jumpPressed || actionPressed))
        {
            // Stays set until RespawnToLastSafePosition or ResetToIdle clears it.
            _respawnRequested = true;
        }
    }

    /// <summary>
    /// Moves a swimmer by input 1 pixel per 60 Hz step in each axis, keeps the center no higher
    /// than 3 pixels above the surface line, and at the surface can hand over to Walk (climbing out
    /// onto ground) or to Jump (leaving upward).
    /// </summary>
    private void HandleSwimUpdate(float dt, InputManager input, Room room, int surfaceY, int dirInput, bool jumpPressed, bool enteredFromAbove)
    {
        if (_state != MoveState.Swim)
            EnterSwim();

        bool moveDown = input.IsDown(InputAction.Down);
        // Holding Jump also swims upward.
        bool moveUp = input.IsDown(InputAction.Up) || input.IsDown(InputAction.Jump);
        bool hasHorizontalInput = dirInput != 0;

        // The horizontal swim step works out to 1 pixel per 60 Hz step.
        float swimStepX = Math.Max(1f, 0.75f); // At least 1 px per tick
        const int swimStepY = 1;

        if (hasHorizontalInput)
        {
            _swimFacingLeft = dirInput < 0;
            // Horizontal swim input updates both facings, so the ground sprite faces the same way
            // after leaving the water.
            _facingLeft = dirInput < 0; // The original sprite stores handedness in SprLeft, not SprFlags.
        }

        Vector2 prevPosition = Position;

        int frameSteps = Math.Max(1, (int)Math.Round(dt * 60f));
        for (int step = 0; step < frameSteps; step++)
        {
            if (hasHorizontalInput && CheckWalkX(room, dirInput, swimStepX))
                Position += new Vector2(dirInput * swimStepX, 0f);

            if (moveDown)
            {
                int moved = CheckFallY(room, swimStepY);
                Position += new Vector2(0f, moved);
            }
            else if (moveUp)
            {
                int moved = CheckJumpY(room, swimStepY);
                Position += new Vector2(0f, -moved);
            }
        }

        // Water gameplay exposes a visible 3px band; keep the 29x20 player hitbox at that band.
        int swimFloatY = (int)Math.Round(surfaceY - 3f);
        // Entry from above snaps to the float line; otherwise the center may sit below it but
        // never above, so with the surface at row 160 swimming up stops at Y 157.
        if (enteredFromAbove)
            Position = new Vector2(Position.X, swimFloatY);
        else if (Position.Y < swimFloatY)
            Position = new Vector2(Position.X, swimFloatY);

        // Within 1 pixel of the float line counts as at the surface; only there can the player
        // climb or jump out.
        bool atFloatSurface = Position.Y <= swimFloatY + 1f;

        // Climbing out needs horizontal input at the surface and Down not held.
        if (atFloatSurface && hasHorizontalInput && !moveDown)
        {
            // Center Y that puts the feet row on surfaceY - 1, just above the water line: with
            // HitboxOffsetY -9 and the surface at 160, 160 - 1 - 10 = 149.
            int floorFloatY = surfaceY - 1 - (HitboxOffsetY + CollisionBoxHeight - 1);
            Rectangle hb = Hitbox;
            Rectangle waterRectAtProbe = GetWaterProbe();
            // The side check uses the sprite-shaped probe rather than the hitbox.
            bool swimSideBlocked = IsSideBlocked(room, waterRectAtProbe, dirInput > 0);
            // Both ground tests run at the current swim position, before the float adjustment
            // below.
            bool swimGroundAhead = DistanceToGround(room, StepY) is > 0 and <= StepY;
            bool swimGroundBelow = !IsHorizontalLineFree(room, FeetY(hb) + 1);
            if (swimGroundAhead || swimGroundBelow)
            {
                // ScrollSeymourToFloat bounded down/up finds and exits swim, restoring walk.
                Position = new Vector2(Position.X, floorFloatY);
                // After rising to the floor float height, ground up to 4 rows below pulls the feet
                // down onto it.
                int surfaceDownOffset = DistanceToGround(room, StepY);
                if (surfaceDownOffset > 0 && surfaceDownOffset <= StepY)
                    Position = new Vector2(Position.X, Position.Y + surfaceDownOffset);
                _ignoreWaterUntilClear = true;
                EnterWalk(dirInput);
                Velocity = dt > 0f ? (Position - prevPosition) / dt : Vector2.Zero;
                OnGround = true;
                return;
            }
            // A blocked side with room to lift up to 4 pixels also exits, landing the player that
            // much above the floor float height.
            if (swimSideBlocked && TryStepUp(room, hb, StepY, out int stepUp))
            {
                Position = new Vector2(Position.X, floorFloatY - stepUp);
                _ignoreWaterUntilClear = true;
                EnterWalk(dirInput);
                Velocity = dt > 0f ? (Position - prevPosition) / dt : Vector2.Zero;
                OnGround = true;
                return;
            }
        }

        // Up or Jump held, or a fresh Jump press, at the surface leaves the water with a full
        // JumpPower jump in the current input direction.
        if (atFloatSurface && !moveDown && (jumpPressed || input.IsDown(InputAction.Up) || input.IsDown(InputAction.Jump)))
        {
            Position = new Vector2(Position.X, swimFloatY);
            _ignoreWaterUntilClear = true;
            EnterJump(dirInput, JumpPower, true);
            Velocity = dt > 0f ? (Position - prevPosition) / dt : Vector2.Zero;
            OnGround = false;
            return;
        }

        // Swim clocks run at 8 frames per second; horizontal input switches between the horizontal
        // and idle swim cycles.
        _swimAnimationTime += dt * 8f;
        _swimHorizontal = hasHorizontalInput;
        if (_swimHorizontal)
            _swimFrameIndex = GetSwimHorizontalFrameIndex();
        else
            _swimFrameIndex = GetSwimIdleFrameIndex();
        Velocity = dt > 0f ? (Position - prevPosition) / dt : Vector2.Zero;
        OnGround = false;
    }

    /// <summary>
    /// Moves a climber 2 pixels per 60 Hz step vertically, keeps the horizontal position bound to
    /// the climbable's edges by kind, and leaves the climb when Jump is pressed or the direction
    /// pushes off an edge.
    /// </summary>
    private void HandleClimbUpdate(float dt, InputManager input, Room room, Rectangle climbRect, ClimbableKind climbKind, int dirInput, bool jumpPressed)
    {
        if (_state != MoveState.Climb)
            EnterClimb(climbRect, climbKind);

        _climbRect = climbRect;
        _climbKind = climbKind;

        // Jumping off sets the ignore flag so the same climbable is not grabbed again until
        // contact is lost.
        if (jumpPressed)
        {
            EnterJump(dirInput, JumpPower, false);
            Velocity = Vector2.Zero;
            OnGround = false;
            _ignoreClimbUntilClear = true;
            return;
        }

        bool moveDown = input.IsDown(InputAction.Down);
        bool moveUp = input.IsDown(InputAction.Up) || input.IsDown(InputAction.Jump);

        // The horizontal climb step works out to 1 pixel per step, and only Back climbables take
        // it.
        float climbStepX = Math.Max(1f, 0.75f); // At least 1 px per tick
        const int climbStepY = 2;

        Vector2 prevPosition = Position;
        bool climbedThisMove = false;

        int frameSteps = Math.Max(1, (int)Math.Round(dt * 60f));
        for (int step = 0; step < frameSteps; step++)
        {
            if (_climbKind == ClimbableKind.Back && dirInput != 0 && CheckWalkX(room, dirInput, climbStepX))
                Position += new Vector2(dirInput * climbStepX, 0f);

            if (moveDown)
            {
                int moved = CheckFallY(room, climbStepY);
                Position += new Vector2(0f, moved);
                // Frames only advance on steps that actually moved, so pushing into a ceiling or
                // floor freezes the animation.
                climbedThisMove |= moved > 0;
            }
            else if (moveUp)
            {
                int moved = CheckJumpY(room, climbStepY);
                Position += new Vector2(0f, -moved);
                climbedThisMove |= moved > 0;
            }
        }

        // 14 is the distance from the center column to the hitbox's left edge, so X = rect.Left +
        // 14 puts that edge on rect.Left.
        const int climbSideOffset = 14;
        if (_climbKind == ClimbableKind.Back)
        {
            // A Back climbable from 100 to 132 allows X 114 to 118; one narrower than 28 pixels,
            // such as 100 to 120 (114 above 106), pins X to the middle, 110.
            float climbMinX = _climbRect.Left + climbSideOffset;
            float climbMaxX = _climbRect.Right - climbSideOffset;

            bool hitLeft = dirInput < 0 && Position.X <= climbMinX;
            bool hitRight = dirInput > 0 && Position.X >= climbMaxX;
            // Pushing past a bound in that direction leaves the climb 1 pixel beyond it, walking
            // if the row under the feet is solid, falling otherwise.
            if ((hitLeft || hitRight) && dirInput != 0)
            {
                float edgeX = hitLeft ? climbMinX - 1f : climbMaxX + 1f;
                Position = new Vector2(edgeX, Position.Y);
                _ignoreClimbUntilClear = true;
                if (!IsHorizontalLineFree(room, FeetY(Hitbox) + 1))
                    EnterWalk(dirInput);
                else
                    EnterFall(true);
                Velocity = dt > 0f ? (Position - prevPosition) / dt : Vector2.Zero;
                OnGround = _state == MoveState.Walk;
                return;
            }

            if (climbMinX > climbMaxX)
                Position = new Vector2((climbMinX + climbMaxX) * 0.5f, Position.Y);
            else
                Position = new Vector2(Math.Clamp(Position.X, climbMinX, climbMaxX), Position.Y);
        }
        else if (_climbKind == ClimbableKind.SideR)
        {
            // ScrollFxClimbingSiteR just clamps on the right and does NOT exit when pressing left.
            // Only pressing right exits the climb.
            float leftBoundary = _climbRect.Right; // Use the actual right edge of the generated Side-R tile.

            // Only right input leaves a right-side climb; otherwise X is pinned at rect.Right +
            // 14, which puts the hitbox's left edge on rect.Right and keeps the contact test true.
            if (dirInput > 0)
            {
                // Right input exits climb
                Position = new Vector2(Position.X + climbStepX, Position.Y);
                _ignoreClimbUntilClear = true;
                if (!IsHorizontalLineFree(room, FeetY(Hitbox) + 1))
                    EnterWalk(dirInput);
                else
                    EnterFall(true);
                Velocity = dt > 0f ? (Position - prevPosition) / dt : Vector2.Zero;
                OnGround = _state == MoveState.Walk;
                return;
            }

            // No left-side exit; always clamp at climb rectangle right edge
            Position = new Vector2(leftBoundary + climbSideOffset, Position.Y);
        }
        else if (_climbKind == ClimbableKind.SideL)
        {
            // Mirror for Side-L: clamp on left, exit when pressing left
            float rightBoundary = _climbRect.Left; // Use the actual left edge of the generated Side-L tile.

            // Only left input leaves a left-side climb; otherwise X is pinned at rect.Left - 14,
            // which puts the hitbox's exclusive right edge at rect.Left + 1, inside the 2-pixel
            // contact window.
            if (dirInput < 0)
            {
                // Left input exits climb
                Position = new Vector2(Position.X - climbStepX, Position.Y);
                _ignoreClimbUntilClear = true;
                if (!IsHorizontalLineFree(room, FeetY(Hitbox) + 1))
                    EnterWalk(dirInput);
                else
                    EnterFall(true);
                Velocity = dt > 0f ? (Position - prevPosition) / dt : Vector2.Zero;
                OnGround = _state == MoveState.Walk;
                return;
            }

            // No right-side exit; always clamp at climb rectangle left edge
            Position = new Vector2(rightBoundary - climbSideOffset, Position.Y);
        }

        // Frames cycle 0 to 3 at 8 per second; climbing down plays them in reverse as 3 minus the
        // frame.
        if (climbedThisMove)
        {
            _climbAnimationTime += dt * 8f;
            int climbFrame = (int)_climbAnimationTime % 4;
            if (moveDown)
                climbFrame = 3 - climbFrame;
            _climbFrameIndex = climbFrame;
        }

        Velocity = dt > 0f ? (Position - prevPosition) / dt : Vector2.Zero;
        OnGround = false;
    }

    /// <summary>
    /// Lands into Walk if a direction is held, otherwise Idle.
    /// </summary>
    private void EnterKeyState(int dirInput)
    {
        if (dirInput != 0)
        {
            EnterWalk(dirInput);
            return;
        }

        EnterIdle();
    }

    /// <summary>
    /// Tests the strip just beyond the leading hitbox edge, ceil(stepX) columns wide over every row
    /// except the bottom four; a hitbox spanning columns 86 to 114 moving right by 1.5 checks
    /// columns 115 and 116 over rows top to top + 15.
    /// </summary>
    private bool CheckWalkX(Room room, int dir, float stepX)
    {
        if (dir == 0)
            return false;

        Rectangle hb = Hitbox;

        int sliceHeight = Math.Max(1, hb.Height - WalkSideIgnoreBottom); // ScrollFxOpaqueWalkLeft/Right ignore SpriteDelta-4 rows.
        int checkWidth = Math.Max(1, (int)Math.Ceiling(stepX));
        // Hitbox Right is exclusive, so the right-hand strip begins at the first column outside
        // the box.
        int x = dir > 0 ? hb.Right : hb.Left - checkWidth;
        Rectangle checkRect = new Rectangle(x, hb.Top, checkWidth, sliceHeight);

        return IsRectFree(room, checkRect);
    }

    private bool CheckWalkX(Room room, int dir)
    {
        return CheckWalkX(room, dir, WalkStepX);
    }

    private bool CheckJumpX(Room room, int dir)
    {
        // 使用跳跃速度的水平步进
        return CheckWalkX(room, dir, JumpStepX);
    }

    private bool CheckFallX(Room room, int dir)
    {
        // 使用跳跃速度的水平步进
        return CheckWalkX(room, dir, JumpStepX);
    }

    /// <summary>
    /// Returns how many rows above the head are free, up to the step; with the head on row 40, row
    /// 36 solid and a step of 8, it returns 3.
    /// </summary>
    private int CheckJumpY(Room room, int step)
    {
        if (step <= 0) return 0;
        Rectangle hb = Hitbox;
        return GetFreeDistVerticalLine(room, HeadY(hb), -1, Math.Min(step, StepYMax));
    }

    /// <summary>
    /// Counts free rows below the feet row; clouds are ignored, so a player can sink into them.
    /// </summary>
    private int CheckFallY(Room room, int step)
    {
        if (step <= 0) return 0;
        Rectangle hb = Hitbox;
        return GetFreeDistVerticalLine(room, FeetY(hb), 1, Math.Min(step, StepYMax));
    }

    /// <summary>
    /// Like CheckFallY but a cloud row also stops the count, which is what lets clouds hold up
    /// walking and falling players.
    /// </summary>
    private int CheckFallYWithCloud(Room room, int step, out bool landedOnCloud)
    {
        landedOnCloud = false;
        if (step <= 0) return 0;
        Rectangle hb = Hitbox;
        return GetFreeDistVerticalLineWithCloud(room, FeetY(hb), Math.Min(step, StepYMax), out landedOnCloud);
    }

    /// <summary>
    /// Steps from row y in direction dir, stopping before the first blocked row; returns step when
    /// every row is free.
    /// </summary>
    private int GetFreeDistVerticalLine(Room room, int y, int dir, int step)
    {
        for (int i = 1; i <= step; i++)
        {
            int checkY = y + dir * i;
            if (!IsHorizontalLineFree(room, checkY))
                return i - 1;
        }
        return step;
    }

    /// <summary>
    /// A row with any cloud pixel stops the count just like a solid row, and reports the cloud
    /// through landedOnCloud.
    /// </summary>
    private int GetFreeDistVerticalLineWithCloud(Room room, int y, int step, out bool landedOnCloud)
    {
        landedOnCloud = false;
        for (int i = 1; i <= step; i++)
        {
            int checkY = y + i;
            // 检查是否碰到地面
            if (!IsHorizontalLineFree(room, checkY))
            {
                return i - 1;
            }
            // 检查是否碰到云
            if (IsCloudLine(room, checkY))
            {
                landedOnCloud = true;
                return i - 1;
            }
        }
        return step;
    }

    /// <summary>
    /// Returns true when it moved the player, which the caller uses to end a fall.
    /// </summary>
    private bool TrySnap(Room room)
    {
        int upBlocked = ResolvePenetrationUp(room, StepY);
        if (upBlocked > 0)
        {
            // Built from the rounded Y, which also drops any fractional part.
            float candidate = (int)Math.Round(Position.Y) - upBlocked;
            Position = new Vector2(Position.X, candidate);
            return true;
        }

        // Searches 5 rows but only accepts 1 to 4, so ground exactly 5 rows below leaves the
        // player airborne.
        int downDist = DistanceToGround(room, StepY + 1);
        if (downDist > 0 && downDist <= StepY)
        {
            float candidate = (int)Math.Round(Position.Y) + downDist;
            Position = new Vector2(Position.X, candidate);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Returns 0 when the feet row is free, otherwise the smallest lift 1..maxStep whose row feet -
    /// lift is free, or maxStep when none is; only single rows above the feet are tested, not the
    /// whole lifted box.
    /// </summary>
    private int ResolvePenetrationUp(Room room, int maxStep)
    {
        Rectangle hb = Hitbox;
        int feet = FeetY(hb);

        if (IsHorizontalLineFree(room, feet))
            return 0;

        for (int pull = 1; pull <= maxStep; pull++)
        {
            if (IsHorizontalLineFree(room, feet - pull))
                return pull;
        }

        return maxStep;
    }

    /// <summary>
    /// Returns the offset 1..maxDist of the first blocked row below the feet, or 0 when all are
    /// free.
    /// </summary>
    private int DistanceToGround(Room room, int maxDist)
    {
        Rectangle hb = Hitbox;
        int feet = FeetY(hb);

        for (int d = 1; d <= maxDist; d++)
        {
            int checkY = feet + d;
            if (!IsHorizontalLineFree(room, checkY))
                return d;
        }

        return 0;
    }
    /// <summary>
    /// A row is free only if every hitbox column is clear of layer-2 solid pixels and of platforms,
    /// one-way platforms included, so one-way platforms support from above.
    /// </summary>
    private bool IsHorizontalLineFree(Room room, int y)
    {
        Rectangle hb = Hitbox;
        _platformGroundY = -1;
        bool foundBlock = false;
        int groundY = int.MaxValue;

        // Platform checks only run on columns the room layer left open, so _platformGroundY
        // reflects platforms alone.
        for (int x = hb.Left; x < hb.Right; x++)
        {
            bool isBlocked = room.IsLayer2SolidPixel(x, y);
            if (!isBlocked && _platformCollisionProvider != null)
            {
                if (_platformCollisionProvider.IsSolidAtPoint(x, y, CurrentRoomId, true))
                {
                    isBlocked = true;
                    if (_platformCollisionProvider.TryGetSurfaceYAt(x, CurrentRoomId, out int surfY))
                        groundY = Math.Min(groundY, surfY);
                }
            }
            else if (!isBlocked && _platformColliders.Count > 0)
            {
                foreach (var rect in _platformColliders)
                {
                    if (x >= rect.Left && x < rect.Right && y >= rect.Top && y < rect.Bottom)
                    {
                        isBlocked = true;
                        groundY = Math.Min(groundY, rect.Top);
                        break;
                    }
                }
            }

            if (isBlocked)
                foundBlock = true;
        }

        if (groundY != int.MaxValue)
            _platformGroundY = groundY;

        return !foundBlock;
    }

    /// <summary>
    /// True when the row under the feet lies from one row above to two rows below a platform
    /// surface at any hitbox column; with a provider set, the rectangle list is not checked.
    /// </summary>
    private bool IsOnPlatform()
    {
        Rectangle hb = Hitbox;
        int probeY = FeetY(hb) + 1;
        int tolerance = 2;

        if (_platformCollisionProvider != null)
        {
            for (int x = hb.Left; x < hb.Right; x++)
            {
                if (_platformCollisionProvider.TryGetSurfaceYAt(x, CurrentRoomId, out int surfY) && probeY >= surfY - 1 && probeY <= surfY + tolerance)
                    return true;
            }
            return false;
        }

        // Check if the feet rest on the top edge of any platform collider
        foreach (var collider in _platformColliders)
        {
            if (hb.Right > collider.Left && hb.Left < collider.Right && probeY >= collider.Top && probeY <= collider.Top + tolerance)
                return true;
        }
        return false;
    }

    private bool IsCloudLine(Room room, int y)
    {
        Rectangle hb = Hitbox;
        for (int x = hb.Left; x < hb.Right; x++)
        {
            if (room.IsCloudPixel(x, y))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Standing on a cloud means the row under the feet has no solid pixel and at least one cloud
    /// pixel.
    /// </summary>
    private bool IsStandingOnCloud(Room room)
    {
        Rectangle hb = Hitbox;
        int feetY = FeetY(hb) + 1;
        // 检查脚部是否正好在云上面（云的边缘）
        if (!IsHorizontalLineFree(room, feetY)) return false;
        return IsCloudLine(room, feetY);
    }

    /// <summary>
    /// One-way platforms do not count here, so they never block horizontal movement.
    /// </summary>
    private bool IsRectFree(Room room, Rectangle rect)
    {
        for (int y = rect.Top; y < rect.Bottom; y++)
        {
            for (int x = rect.Left; x < rect.Right; x++)
            {
                if (room.IsLayer2SolidPixel(x, y))
                    return false;
                if (_platformCollisionProvider != null)
                {
                    if (_platformCollisionProvider.IsSolidAtPoint(x, y, CurrentRoomId, false))
                        return false;
                }
                else if (_platformColliders.Count > 0)
                {
                    foreach (var collider in _platformColliders)
                    {
                        if (x >= collider.Left && x < collider.Right && y >= collider.Top && y < collider.Bottom)
                            return false;
                    }
                }
            }
        }

        return true;
    }

    /// <summary>
    /// Rectangle of the sprite currently chosen, centered as Draw would place it but shifted by
    /// VisualYOffset instead of RenderYOffset and without the walk step offset.
    /// </summary>
    private Rectangle GetWaterProbe()
    {
        var s = GetCurrentSpriteForProbe();
        if (s == null) return Hitbox;

        float setSprX = Position.X - s.Width * 0.5f;
        float setSprY = Position.Y - s.Height * 0.5f + VisualYOffset;
        // During a vertical jump the probe follows the frozen jump center, matching the drawn
        // sprite.
        if (_state != MoveState.Swim && !OnGround && !_jumpedSide && !_fellOffEdge && _hasAirborneCenterX)
            setSprX = _airborneCenterX - s.Width * 0.5f; // Use the original jump center during a vertical jump.

        int drawX = (int)Math.Round(setSprX);
        int drawY = (int)Math.Round(setSprY);
        return new Rectangle(drawX, drawY, Math.Max(1, s.Width), Math.Max(1, s.Height));
    }

    /// <summary>
    /// Follows Draw's sprite choice, except that death and side landing frames are not considered.
    /// </summary>
    private SpriteDefinition GetCurrentSpriteForProbe()
    {
        if (_state == MoveState.Climb)
        {
            if (_climbKind == ClimbableKind.Back && _climbBackSprites.Count > 0)
                return _climbBackSprites[Math.Clamp(_climbFrameIndex, 0, _climbBackSprites.Count - 1)];
            if (_climbSideSprites.Count > 0)
                return _climbSideSprites[Math.Clamp(_climbFrameIndex, 0, _climbSideSprites.Count - 1)];
        }

        if (_state == MoveState.Swim)
        {
            if (_swimHorizontal && _swimHorizontalSprites.Count > 0)
                return _swimHorizontalSprites[_swimFrameIndex];
            if (_swimIdleSprites.Count > 0)
                return _swimIdleSprites[_swimFrameIndex];
        }

        if (!OnGround)
        {
            if (_jumpedSide && _sideJumpSprites.Count > 0 && _state == MoveState.Jump)
                return _sideJumpSprites[GetSideJumpFrameIndex(Velocity.Y)];
            if ((_jumpedSide || _fellOffEdge) && _sideFallSprites.Count > 0 && _state == MoveState.Fall)
                return _sideFallSprites[GetSideFallFrameIndex()];

            return _state == MoveState.Jump ? (_jumpUpSprite ?? _idleSprite) : (_jumpFallSprite ?? _idleSprite);
        }

        if (_wasMoving && _walkingSprites.Count > 0)
            return _walkingSprites[_currentFrame];

        return _idleSprite ?? (_walkingSprites.Count > 0 ? _walkingSprites[0] : null);
    }

    /// <summary>
    /// Finds the highest water surface line intersecting the player's hitbox.
    /// Water whose surface line is covered by solid pixels is ignored.
    /// </summary>
    private bool TryGetWaterSurface(Room room, Rectangle probe, out int surfaceY)
    {
        // Starts at int.MaxValue so any matching tile's top is lower; the value is meaningless
        // when false is returned.
        surfaceY = int.MaxValue;
        bool found = false;

        // Each water tile can expand to several destination rectangles; every one is tested, and
        // rotated tiles are judged by their axis-aligned bounds.
        foreach (var tile in room.Map.Tiles)
        {
            if (tile.Kind != TileKind.Water)
                continue;

            Point bw = TileRenderUtils.GetBaseSize(tile, null);
            foreach (var destRect in TileRenderUtils.EnumerateTileDestinations(tile, bw))
            {
                Rectangle tileAabb = TileRenderUtils.GetRotatedAABB(destRect, tile.RotationDeg);
                if (IsWaterSurfaceBlocked(room, tileAabb, probe))
                    continue;

                if (tileAabb.Intersects(probe))
                {
                    if (tileAabb.Top < surfaceY)
                        surfaceY = tileAabb.Top;
                    found = true;
                }
            }
        }

        return found;
    }
    /// <summary>
    /// The first matching tile in map order wins; climbKind defaults to Back when nothing matches.
    /// </summary>
    private bool TryGetClimbable(Room room, Rectangle hb, out Rectangle climbRect, out ClimbableKind climbKind)
    {
        climbRect = default;
        climbKind = ClimbableKind.Back;

        foreach (var tile in room.Map.Tiles)
        {
            if (tile.Kind != TileKind.Climbable)
                continue;

            Point bw = TileRenderUtils.GetBaseSize(tile, null);
            foreach (var destRect in TileRenderUtils.EnumerateTileDestinations(tile, bw))
            {
                Rectangle tileAabb = TileRenderUtils.GetRotatedAABB(destRect, tile.RotationDeg);
                if (HasClimbContact(hb, tileAabb, tile.ClimbKind))
                {
                    climbRect = tileAabb;
                    climbKind = tile.ClimbKind;
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Back climbables need any overlap. Side ones need the hitbox's near edge inside a 3-column
    /// window at the climbable's outer edge: for a right-side one the box's left edge must be
    /// between rect.Right - 2 and rect.Right.
    /// </summary>
    private bool HasClimbContact(Rectangle hb, Rectangle rect, ClimbableKind kind)
    {
        // The hitbox must overlap the climbable vertically.
        // Side climbs additionally require the hitbox edge within 2px of the climbable's edge.
        const int verticalContactSlack = 0;
        if (hb.Bottom <= rect.Top || hb.Top >= rect.Bottom + verticalContactSlack)
            return false;

        if (kind == ClimbableKind.Back)
            return hb.Intersects(rect);

        if (kind == ClimbableKind.SideR)
            return hb.Left <= rect.Right && hb.Left >= rect.Right - 2;

        if (kind == ClimbableKind.SideL)
            return hb.Right >= rect.Left && hb.Right <= rect.Left + 2;

        return false;
    }

    /// <summary>
    /// Looks only at the surface row over the columns shared by the water rectangle and the probe;
    /// no shared columns means not blocked, and one solid pixel in the span is enough.
    /// </summary>
    private bool IsWaterSurfaceBlocked(Room room, Rectangle waterRect, Rectangle hb)
    {
        int surfaceY = waterRect.Top;

        int overlapLeft = Math.Max(waterRect.Left, hb.Left);
        int overlapRightEx = Math.Min(waterRect.Right, hb.Right);
        if (overlapRightEx <= overlapLeft)
            return false;

        for (int x = overlapLeft; x < overlapRightEx; x++)
        {
            if (room.IsLayer2SolidPixel(x, surfaceY))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Acts on the sign of Velocity.X: a blocked leading edge column first tries a lift of up to 4
    /// pixels when grounded, otherwise the player is slid back to the last free column via
    /// ResolveHorizontalBlock.
    /// </summary>
    private void ResolveLayer2CollisionsX(Room room, float dx, float prevX)
    {
        const int maxStep = 4;
        var hb = Hitbox;

        if (Velocity.X > 0f)
        {
            if (IsSideBlocked(room, hb, rightSide: true))
            {
                if (OnGround && TryStepUp(room, hb, maxStep, out int popUp))
                {
                    Position = new Vector2(Position.X, Position.Y - popUp);
                    Velocity = new Vector2(Velocity.X, 0f);
                    OnGround = true;
                    _steppedUpThisFrame = true;
                    return;
                }

                ResolveHorizontalBlock(room, hb, 1, prevX, dx);
            }
        }
        else if (Velocity.X < 0f)
        {
            if (IsSideBlocked(room, hb, rightSide: false))
            {
                if (OnGround && TryStepUp(room, hb, maxStep, out int popUp))
                {
                    Position = new Vector2(Position.X, Position.Y - popUp);
                    Velocity = new Vector2(Velocity.X, 0f);
                    OnGround = true;
                    _steppedUpThisFrame = true;
                    return;
                }

                ResolveHorizontalBlock(room, hb, -1, prevX, dx);
            }
        }
    }

    /// <summary>
    /// Pushes the player out of solids opposite to the vertical velocity (one-way platforms only
    /// stop downward motion), then, if the player was grounded last frame and is not moving up,
    /// steps down by up to 4 pixels to stay on the floor.
    /// </summary>
    private void ResolveLayer2CollisionsY(Room room, float dy)
    {
        // Starts from _steppedUpThisFrame, so a step-up earlier in the frame keeps the player
        // grounded.
        OnGround = _steppedUpThisFrame;

        const int maxStep = 4;

        var hb = Hitbox;
        if (Velocity.Y > 0f)
        {
            if (IsColliding(room, hb, includeOneWayPlatforms: true))
            {
                ResolveVerticalBlock(room, direction: -1, dy, includeOneWayPlatforms: true);
                OnGround = true;
                Velocity = new Vector2(Velocity.X, 0f);
            }
        }
        else if (Velocity.Y < 0f)
        {
            if (IsColliding(room, hb, includeOneWayPlatforms: false))
            {
                ResolveVerticalBlock(room, direction: 1, dy, includeOneWayPlatforms: false);
                Velocity = new Vector2(Velocity.X, 0f);
            }
        }

        if (!OnGround && _wasOnGround && Velocity.Y >= 0f && TryStepDown(room, hb, maxStep, out float newY))
        {
            Position = new Vector2(Position.X, newY);
            Velocity = new Vector2(Velocity.X, 0f);
            OnGround = true;
        }
    }

    /// <summary>
    /// Tests the box's own outermost column on that side over all 20 rows; one-way platforms do not
    /// block.
    /// </summary>
    private bool IsSideBlocked(Room room, Rectangle hb, bool rightSide)
    {
        int sideX = rightSide ? hb.Right - 1 : hb.Left;

        for (int y = hb.Top; y <= hb.Bottom - 1; y++)
        {
            if (room.IsLayer2SolidPixel(sideX, y))
                return true;
            if (_platformCollisionProvider != null)
            {
                if (_platformCollisionProvider.IsSolidAtPoint(sideX, y, CurrentRoomId, false))
                    return true;
            }
            else
            {
                foreach (var collider in _platformColliders)
                {
                    if (sideX >= collider.Left && sideX < collider.Right && y >= collider.Top && y < collider.Bottom)
                        return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Tests every pixel of the rectangle; includeOneWayPlatforms only matters with a provider,
    /// since the rectangle list is always solid.
    /// </summary>
    private bool IsColliding(Room room, Rectangle hb, bool includeOneWayPlatforms)
    {
        for (int y = hb.Top; y <= hb.Bottom - 1; y++)
        {
            for (int x = hb.Left; x <= hb.Right - 1; x++)
            {
                if (room.IsLayer2SolidPixel(x, y))
                    return true;
                if (_platformCollisionProvider != null)
                {
                    if (_platformCollisionProvider.IsSolidAtPoint(x, y, CurrentRoomId, includeOneWayPlatforms))
                        return true;
                }
                else
                {
                    foreach (var collider in _platformColliders)
                    {
                        if (x >= collider.Left && x < collider.Right && y >= collider.Top && y < collider.Bottom)
                            return true;
                    }
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Finds the smallest lift 1..maxStep at which the whole box is clear of solids, one-way
    /// platforms ignored.
    /// </summary>
    private bool TryStepUp(Room room, Rectangle hb, int maxStep, out int stepUp)
    {
        stepUp = 0;

        for (int test = 1; test <= maxStep; test++)
        {
            var lifted = new Rectangle(hb.X, hb.Y - test, hb.Width, hb.Height);
            if (!IsColliding(room, lifted, includeOneWayPlatforms: false))
            {
                stepUp = test;
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Used when the side probe blocks a walk: tries a diagonal move forward and up by 1 to maxStep
    /// pixels, taking the first clear one.
    /// </summary>
    private bool TryWalkStepUp(Room room, int dir, int maxStep)
    {
        if (dir == 0)
            return false;

        var hb = Hitbox;
        // Math.Round(±1.5) is ±2 under the default round-half-to-even rule, so the fallback step
        // is 2 pixels.
        int fallbackStepX = (int)Math.Round((dir * WalkStepX));
        for (int test = 1; test <= maxStep; test++)
        {
            var lifted = new Rectangle(hb.X + fallbackStepX, hb.Y - test, hb.Width, hb.Height);
            if (!IsColliding(room, lifted, includeOneWayPlatforms: false))
            {
                Position += new Vector2(fallbackStepX, -test);
                _steppedUpThisFrame = true;
                ClearWalkStepPull();
                // The sprite keeps its old height and catches up through the visual offset.
                BeginWalkStepVisualSmoothing(test);
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Returns true when the feet were already free or a lift of up to maxStep freed the whole box;
    /// otherwise the step is undone and false is returned.
    /// </summary>
    private bool ResolveWalkPenetrationOrRevert(Room room, Vector2 previousPos, int dir, int maxStep)
    {
        Rectangle hb = Hitbox;
        if (IsHorizontalLineFree(room, FeetY(hb)))
            return true;

        for (int pull = 1; pull <= maxStep; pull++)
        {
            var lifted = new Rectangle(hb.X, hb.Y - pull, hb.Width, hb.Height);
            if (!IsColliding(room, lifted, includeOneWayPlatforms: false))
            {
                Position = new Vector2(Position.X, Position.Y - pull);
                _steppedUpThisFrame = true;
                ClearWalkStepPull();
                BeginWalkStepVisualSmoothing(pull);
                return true;
            }
        }

        Position = previousPos;
        ClearWalkStepPull();
        return false;
    }

    /// <summary>
    /// Keeps the larger of the pending and new offsets, so two quick steps do not stack.
    /// </summary>
    private void BeginWalkStepVisualSmoothing(int stepUp)
    {
        if (stepUp <= 0)
            return;

        // The collision Y changes immediately. Keep the visual feet on the old line briefly,
        // then recover at WalkStepVisualRecoverSpeed to avoid a single-frame pop on floor/platform steps.
        _walkStepVisualOffsetY = Math.Max(_walkStepVisualOffsetY, stepUp);
    }

    /// <summary>
    /// Spends the pending lift budget at up to 2 pixels per call, cancelling on a direction change
    /// or when the lifted box would collide; a budget of 5 lifts 2, 2, then 1.
    /// </summary>
    private bool TryApplyWalkStepPull(Room room, int dir)
    {
        if (_walkStepPullRemaining <= 0)
            return false;

        if (dir == 0 || dir != _walkStepPullDirection)
        {
            ClearWalkStepPull();
            return false;
        }

        // The lifted box is tested before moving, so a ceiling ends the pull instead of pushing
        // into it.
        int pull = Math.Min(_walkStepPullRemaining, WalkStepPullPerTick);
        Rectangle hb = Hitbox;
        var lifted = new Rectangle(hb.X, hb.Y - pull, hb.Width, hb.Height);
        if (IsColliding(room, lifted, includeOneWayPlatforms: false))
        {
            ClearWalkStepPull();
            return false;
        }

        Position = new Vector2(Position.X, Position.Y - pull);
        _walkStepPullRemaining -= pull;
        _steppedUpThisFrame = true;
        if (_walkStepPullRemaining <= 0)
            ClearWalkStepPull();

        return true;
    }

    /// <summary>
    /// Budgets above 8 are cut to 8 and negative ones to 0.
    /// </summary>
    private void BeginWalkStepPull(int dir, int stepUp)
    {
        _walkStepPullDirection = dir;
        _walkStepPullRemaining = Math.Clamp(stepUp, 0, WalkStepUpMax);
    }

    private void ClearWalkStepPull()
    {
        _walkStepPullRemaining = 0;
        _walkStepPullDirection = 0;
    }

    /// <summary>
    /// Scans rows hb.Bottom + 1 to hb.Bottom + maxStep; hb.Bottom, the row right under the feet, is
    /// skipped, and the Update caller has already found it free. The result rests the feet on the
    /// row above the first solid hit: feet on 60 and solid on 63 moves the feet to 62.
    /// </summary>
    private bool TryStepDown(Room room, Rectangle hb, int maxStep, out float newY)
    {
        newY = Position.Y;

        for (int drop = 1; drop <= maxStep; drop++)
        {
            int feetY = hb.Bottom + drop;
            for (int x = hb.Left; x <= hb.Right - 1; x++)
            {
                if (room.IsLayer2SolidPixel(x, feetY))
                {
                    // A hitbox top of feetY - height makes the box's last row feetY - 1.
                    newY = CenterYFromHitboxTop(feetY - hb.Height);
                    return true;
                }
                if (_platformCollisionProvider != null)
                {
                    if (_platformCollisionProvider.IsSolidAtPoint(x, feetY, CurrentRoomId, true))
                    {
                        newY = CenterYFromHitboxTop(feetY - hb.Height);
                        return true;
                    }
                }
                else
                {
                    foreach (var collider in _platformColliders)
                    {
                        if (x >= collider.Left && x < collider.Right && feetY >= collider.Top && feetY < collider.Bottom)
                        {
                            newY = CenterYFromHitboxTop(feetY - hb.Height);
                            return true;
                        }
                    }
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Returns to prevX, then walks 1 pixel at a time toward the blocked side until the box
    /// collides and steps back one, leaving the player flush against the wall; horizontal velocity
    /// is zeroed.
    /// </summary>
    private void ResolveHorizontalBlock(Room room, Rectangle hb, int direction, float prevX, float dx)
    {
        Position = new Vector2(prevX, Position.Y);
        hb = Hitbox;

        // At least 2; a move of 2.3 pixels allows 5, giving up to 6 probes.
        int maxSteps = Math.Max(2, (int)Math.Ceiling(Math.Abs(dx)) + 2);
        for (int i = 0; i <= maxSteps; i++)
        {
            if (IsColliding(room, hb, includeOneWayPlatforms: false))
            {
                Position = new Vector2(Position.X - direction, Position.Y);
                break;
            }

            Position = new Vector2(Position.X + direction, Position.Y);
            hb = Hitbox;
        }

        Velocity = new Vector2(0f, Velocity.Y);
    }

    private void ResolveVerticalBlock(Room room, int direction, float dy, bool includeOneWayPlatforms)
    {
        // At least 2; dy of 3 allows 11 one-pixel pushes before giving up.
        int maxSteps = Math.Max(2, (int)Math.Ceiling(Math.Abs(dy)) + 8);
        for (int i = 0; i < maxSteps; i++)
        {
            if (!IsColliding(room, Hitbox, includeOneWayPlatforms))
                return;

            Position = new Vector2(Position.X, Position.Y + direction);
        }
    }

    private int HitboxOffsetY => _hitboxOffsetYInt;

    /// <summary>
    /// Center (100, 50) with HitboxOffsetY -9 gives columns 86 to 114 and rows 41 to 60.
    /// </summary>
    private Rectangle GetHitbox(Vector2 centerPos)
    {
        int x = (int)Math.Round(centerPos.X);
        int y = (int)Math.Round(centerPos.Y);
        int left = x - 14;
        int top = y + HitboxOffsetY;
        return new Rectangle(left, top, CollisionBoxWidth, CollisionBoxHeight);
    }

    /// <summary>
    /// Inverse of the hitbox top formula, ignoring the rounding in GetHitbox.
    /// </summary>
    private float CenterYFromHitboxTop(float hbTop)
    {
        return hbTop - HitboxOffsetY;
    }

    private int GetSideJumpFrameIndex(float vy)
    {
        if (_sideJumpSprites.Count == 0) return 0;
        // Side jump frames cycle 0,1,2,3,3.
        int[] frames = { 0, 1, 2, 3, 3 };
        // The clock runs at 10 per second, so after 0.74 seconds it reads 7.4, entry 7 mod 5 = 2,
        // frame 2.
        int frameIndex = (int)_sideJumpAnimationTime % frames.Length;
        return Math.Clamp(frames[frameIndex], 0, _sideJumpSprites.Count - 1);
    }

    /// <summary>
    /// Plays frames 0 to 4 and back, clamped to the loaded count.
    /// </summary>
    private int GetSideFallFrameIndex()
    {
        if (_sideFallSprites.Count == 0) return 0;
        int[] frames = { 0, 1, 2, 3, 4, 3, 2, 1, 0, 1 };
        int frameIndex = (int)_fallAnimationTime % frames.Length;
        return Math.Clamp(frames[frameIndex], 0, _sideFallSprites.Count - 1);
    }

    /// <summary>
    /// Swims 0,1,2,1 at 8 entries per second.
    /// </summary>
    private int GetSwimIdleFrameIndex()
    {
        if (_swimIdleSprites.Count == 0) return 0;
        int[] frames = { 0, 1, 2, 1 };
        int frameIndex = (int)_swimAnimationTime % frames.Length;
        return Math.Clamp(frames[frameIndex], 0, _swimIdleSprites.Count - 1);
    }

    /// <summary>
    /// Plain loop over all loaded horizontal swim frames.
    /// </summary>
    private int GetSwimHorizontalFrameIndex()
    {
        if (_swimHorizontalSprites.Count == 0) return 0;
        return Math.Clamp((int)_swimAnimationTime % _swimHorizontalSprites.Count, 0, _swimHorizontalSprites.Count - 1);
    }
    /// <summary>
    /// Picks the sprite for the current state, flips it by facing or climb kind, places it around
    /// Position and draws at most one face overlay on top.
    /// </summary>
    public void Draw(SpriteBatch spriteBatch)
    {
        // Counted first so every Draw call, the fallback one included, lets the death animation
        // advance once more.
        ++_renderFrameId;

        SpriteDefinition sprite = null;
        Rectangle source;
        SpriteEffects flip;
        float drawX, drawY;
        Vector2 renderPos;

        if (_state == MoveState.Death)
        {
            // 使用死亡精灵渲染：按帧渲染原始 seymour_death_tile_K 精灵
            if (_deathSprites.Count > 0)
            {
                int currentIndex = (int)_deathAnimationTime;
                currentIndex = Math.Clamp(currentIndex, 0, _deathSprites.Count - 1);
                sprite = _deathSprites[currentIndex];
            }
        }
        else if (_state == MoveState.Climb)
        {
            if (_climbKind == ClimbableKind.Back && _climbBackSprites.Count > 0)
                sprite = _climbBackSprites[Math.Clamp(_climbFrameIndex, 0, _climbBackSprites.Count - 1)];
            else if (_climbSideSprites.Count > 0)
                sprite = _climbSideSprites[Math.Clamp(_climbFrameIndex, 0, _climbSideSprites.Count - 1)];
        }
        else if (_state == MoveState.Swim)
        {
            if (_swimHorizontal && _swimHorizontalSprites.Count > 0)
                sprite = _swimHorizontalSprites[_swimFrameIndex];
            else if (_swimIdleSprites.Count > 0)
                sprite = _swimIdleSprites[_swimFrameIndex];
        }
        else if (!OnGround)
        {
            if (_jumpedSide && _sideJumpSprites.Count > 0 && _state == MoveState.Jump)
            {
                // 跳跃上升阶段（SDL_SEYMOURSIDEJUMP）
                int idx = GetSideJumpFrameIndex(Velocity.Y);
                sprite = _sideJumpSprites[idx];
            }
            else if ((_jumpedSide || _fellOffEdge) && _sideFallSprites.Count > 0 && _state == MoveState.Fall)
            {
                // 下落过程中（SDL_SEYMOURSIDEFALL）
                int idx = GetSideFallFrameIndex();
                sprite = _sideFallSprites[idx];
            }
            else
            {
                sprite = _state == MoveState.Jump
                    ? (_jumpUpSprite ?? _idleSprite)
                    : (_jumpFallSprite ?? _idleSprite);
            }
        }
        else if (_playingSideLand && _sideLandSprites.Count > 0)
        {
            sprite = _sideLandSprites[_sideLandFrameIndex];
        }
        else if (_wasMoving && _walkingSprites.Count > 0)
        {
            sprite = _walkingSprites[_currentFrame];
        }
        else
        {
            sprite = _idleSprite ?? (_walkingSprites.Count > 0 ? _walkingSprites[0] : null);
        }

        // With no sprite at all, a 20x22 region from the texture origin is drawn around the
        // center.
        if (sprite == null)
        {
            Vector2 fallbackDrawPos = new Vector2(Position.X - 10, Position.Y - 11 + RenderYOffset);
            spriteBatch.Draw(_texture, fallbackDrawPos, new Rectangle(0, 0, CollisionBoxHeight, 22), Color.White);
            return;
        }

        source = new Rectangle(sprite.X, sprite.Y, sprite.Width, sprite.Height);
        flip = _facingLeft ? SpriteEffects.FlipHorizontally : SpriteEffects.None;
        // Horizontal swimming inverts the usual flip: facing right is drawn flipped. Climbing
        // ignores facing: left-side climbables are flipped, all others are not.
        if (_state == MoveState.Swim && _swimHorizontal)
            flip = _swimFacingLeft ? SpriteEffects.None : SpriteEffects.FlipHorizontally;
        else if (_state == MoveState.Climb)
        {
            if (_climbKind == ClimbableKind.SideL)
                flip = SpriteEffects.FlipHorizontally;
            else
                flip = SpriteEffects.None;
        }

        drawX = Position.X - sprite.Width * 0.5f;
        // Death frames are bottom-aligned to the sprite shown at death: _deathBottomY 16 and a
        // 30-pixel death frame give drawY = Y - 14. Every other state centers the sprite, then
        // adds RenderYOffset and the walk step offset.
        if (_state == MoveState.Death && _deathBottomY > 0)
            drawY = Position.Y + _deathBottomY - sprite.Height;
        else
            drawY = Position.Y - sprite.Height * 0.5f + RenderYOffset + _walkStepVisualOffsetY;

        // A vertical jump draws at the frozen takeoff X rather than the current Position.X.
        if (!OnGround && !_jumpedSide && !_fellOffEdge && _hasAirborneCenterX)
            drawX = _airborneCenterX - sprite.Width * 0.5f;

        // Both coordinates are rounded to whole pixels, halves away from zero.
        renderPos = new Vector2(RoundToPixel(drawX), RoundToPixel(drawY));

        // Costume colors apply only with a graphics device and a customization; face overlays are
        // drawn without color replacement.
        if (_colorRenderer != null && _customization != null)
        {
            _colorRenderer.DrawWithColorReplacement(spriteBatch, _texture, renderPos, source, Color.White, 0f, Vector2.Zero, 1f, flip, _customization);
        }
        else
        {
            spriteBatch.Draw(_texture, renderPos, source, Color.White, 0f, Vector2.Zero, 1f, flip, 0f);
        }

        // 渲染悲伤表情（来自天气暴露）而不是正常的待机表情
        if (_isSadFromWeather && _customization != null && _customization.SadFaceAnimation != null && 
            _state == MoveState.Idle && OnGround && !_playingSideLand && !_wasMoving)
        {
            // The sad face needs Idle on the ground, no side landing and no walk; it takes the
            // place of the idle face, which needs only Idle on the ground.
            var sadAnim = _customization.SadFaceAnimation;
            if (sadAnim.Frames.Count > 0 && _sadAnimationFrameIndex < sadAnim.Frames.Count)
            {
                var sadFrame = sadAnim.Frames[_sadAnimationFrameIndex];
                if (_spriteLookupById.TryGetValue(sadFrame.SpriteId, out var sadSprite))
                {
                    // Centered on the body sprite's center plus the frame offset and one pixel up;
                    // it takes the body's flip, and the X offset is applied the same way for both
                    // facings.
                    var sadOffset = new Vector2(0, -1) + new Vector2(sadFrame.X, sadFrame.Y);
                    var baseCenterSad = new Vector2(renderPos.X + sprite.Width * 0.5f, renderPos.Y + sprite.Height * 0.5f);
                    var sadDrawPos = baseCenterSad + sadOffset - new Vector2(sadSprite.Width * 0.5f, sadSprite.Height * 0.5f);
                    Rectangle sadFaceSource = new Rectangle(sadSprite.X, sadSprite.Y, sadSprite.Width, sadSprite.Height);
                    spriteBatch.Draw(
                        _texture,
                        new Vector2(RoundToPixel(sadDrawPos.X), RoundToPixel(sadDrawPos.Y)),
                        sadFaceSource,
                        Color.White,
                        0f,
                        Vector2.Zero,
                        1f,
                        flip,
                        0f
                    );
                }
            }
        }
        // 渲染空闲表情动画
        else if (_idleFaceAnimSystem.IsPlayingAnimation && _state == MoveState.Idle && OnGround)
        {
            // A frame whose sprite id is missing from the id table draws nothing.
            var currentFaceFrame = _idleFaceAnimSystem.GetCurrentFrame();
            if (currentFaceFrame != null && _spriteLookupById.TryGetValue(currentFaceFrame.SpriteId, out var faceSprite))
            {
                var faceOffset = new Vector2(0, -1) + new Vector2(currentFaceFrame.X, currentFaceFrame.Y);
                var baseCenter = new Vector2(renderPos.X + sprite.Width * 0.5f, renderPos.Y + sprite.Height * 0.5f);
                var faceDrawPos = baseCenter + faceOffset - new Vector2(faceSprite.Width * 0.5f, faceSprite.Height * 0.5f);
                Rectangle faceSource = new Rectangle(faceSprite.X, faceSprite.Y, faceSprite.Width, faceSprite.Height);
                spriteBatch.Draw(
                    _texture,
                    new Vector2(RoundToPixel(faceDrawPos.X), RoundToPixel(faceDrawPos.Y)),
                    faceSource,
                    Color.White,
                    0f,
                    Vector2.Zero,
                    1f,
                    flip,
                    0f
                );
            }
        }
    }

    /// <summary>
    /// Halves go away from zero: 2.5 becomes 3 and -2.5 becomes -3, unlike the default
    /// round-half-to-even that gives 2.
    /// </summary>
    private static float RoundToPixel(float value)
    {
        return (float)Math.Round(value, MidpointRounding.AwayFromZero);
    }
    /// <summary>
    /// Rectangle.Bottom is exclusive, so the last row inside the box is Bottom - 1.
    /// </summary>
    private int FeetY(Rectangle hb)
    {
        return hb.Bottom - 1;
    }
    /// <summary>
    /// Top is inclusive, so the head row is the box's first row.
    /// </summary>
    private int HeadY(Rectangle hb)
    {
        return hb.Top;
    }
}
