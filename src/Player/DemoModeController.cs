/*
 * Drives an automated player for a demo mode by filling a DemoInput each frame instead of reading
 * real controls. Update runs a fixed pipeline: an active dialogue is handled first and advanced
 * with Interact after a reading delay, then timed demo speech, stuck detection, navigation upkeep,
 * and a periodic weighted random choice of the next action. Each choice comes from pixel probes of
 * the room's layer-2 solid and water masks. The choice is then biased toward the next point of an
 * A* path built over a coarse grid of the current room. All state lives in fields: Toggle resets
 * it on activation, and Update does nothing while inactive.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Selvador.Entities;
using Selvador.World;
using Vector2 = Microsoft.Xna.Framework.Vector2;
using Point = Microsoft.Xna.Framework.Point;

namespace Selvador.Player;

/// <summary>
/// Expects Update to be called once per frame; every timer below is in the same unit as the dt
/// passed to Update.
/// </summary>
public sealed class DemoModeController
{
    /// <summary>
    /// The action GenerateInput turns into button flags; it is set by DecideNextAction and forced
    /// back to Idle while dialogue or demo speech takes over.
    /// </summary>
    private DemoAction _currentAction;
    /// <summary>
    /// Time spent in the current action; when it reaches _actionDuration, Update picks a new
    /// action.
    /// </summary>
    private float _actionTimer;
    private float _actionDuration;
    /// <summary>
    /// Wraps back to zero every DecisionInterval, but a new action is chosen only when _actionTimer
    /// has also run out.
    /// </summary>
    private float _decisionTimer;
    /// <summary>
    /// Time since the last non-idle action was chosen; above 5 it lets a grounded player get an
    /// extra Interact candidate.
    /// </summary>
    private float _idleTimer;
    /// <summary>
    /// Set to 1.5 whenever Interact is chosen and counted down to zero; while positive, no Interact
    /// candidate is offered.
    /// </summary>
    private float _interactCooldown;
    /// <summary>
    /// Makes each jump action press Jump for a single frame only, so the press reads as one edge
    /// rather than a held button.
    /// </summary>
    private bool _wasJumpPressed;
    /// <summary>
    /// Time since the current dialogue text appeared, compared against _dialogueWaitTarget before
    /// Interact is pressed to advance it.
    /// </summary>
    private float _dialogueWaitTimer;
    private float _dialogueWaitTarget;
    /// <summary>
    /// Position at the start of the current one-second stuck-sampling window.
    /// </summary>
    private Vector2 _lastMoveSamplePos;
    private float _stuckSampleTimer;
    /// <summary>
    /// -1 or +1 while a stuck escape is active: the direction whose actions get doubled weight
    /// until _stuckAvoidTimer runs out.
    /// </summary>
    private int _stuckAvoidDir;
    private float _stuckAvoidTimer;
    private float _navRepathTimer;
    /// <summary>
    /// Index of the next unreached node in _navPath; once it equals the path count, the path counts
    /// as finished.
    /// </summary>
    private int _navPathIndex;

    public bool IsActive { get; private set; }
    /// <summary>
    /// Idle durations are drawn uniformly between MinIdleTime and MaxIdleTime seconds.
    /// </summary>
    public float MinIdleTime { get; set; } = 0.05f;
    public float MaxIdleTime { get; set; } = 0.35f;
    public float DecisionInterval { get; set; } = 0.12f;
    public float MaxJumpDistance { get; set; } = 60f;
    /// <summary>
    /// Chance, rolled on each decision, that a grounded player with an item within ScanDistance
    /// gets an Interact candidate of weight 2.0.
    /// </summary>
    public float PickupProbability { get; set; } = 0.7f;
    public float DropProbability { get; set; } = 0.15f;
    public int ScanDistance { get; set; } = 80;
    /// <summary>
    /// Relative weights for the weighted roll. With defaults on open ground where both sides are
    /// walkable, the candidates are Idle 0.05, walks 3.6 each, Jump 5.6, and side jumps 4.48 each,
    /// before the later adjustments.
    /// </summary>
    public float IdleWeight { get; set; } = 0.05f;
    public float WalkWeight { get; set; } = 3.6f;
    public float JumpWeight { get; set; } = 5.6f;
    /// <summary>
    /// Seconds between automatic demo speech lines, drawn uniformly from this range after each
    /// line.
    /// </summary>
    public float MinDemoSpeechDelay { get; set; } = 8f;
    public float MaxDemoSpeechDelay { get; set; } = 18f;
    public float NavRepathInterval { get; set; } = 0.2f;
    /// <summary>
    /// Grid cell size in pixels for path finding; BuildNavPath never uses less than 6.
    /// </summary>
    public int NavCellSize { get; set; } = 12;
    /// <summary>
    /// Distance in pixels at which a path node or the navigation target counts as reached.
    /// </summary>
    public float NavArrivalRadius { get; set; } = 8f;

    /// <summary>
    /// Last dialogue text seen, compared ordinally so that a changed line restarts the reading
    /// delay.
    /// </summary>
    private string _lastDialogueText = string.Empty;
    private Vector2 _navTargetPos = Vector2.Zero;
    /// <summary>
    /// Room the navigation target belongs to; -1 means none. A neighbour room's id here means the
    /// target is an exit point on the edge of the current room.
    /// </summary>
    private int _navTargetRoomId = -1;
    private readonly List<Vector2> _navPath = new();
    /// <summary>
    /// Starts at -1 so the first UpdateNavigation after activation sees a room change and resets
    /// the path.
    /// </summary>
    private int _lastNavRoomId = -1;
    private readonly Random _random = new Random();

    /// <summary>
    /// Deactivation leaves all state as it was; everything is reset on the next activation instead.
    /// The first idle is drawn from MinIdleTime to half of MaxIdleTime (0.05 to 0.175 s with
    /// defaults), so movement begins almost at once.
    /// </summary>
    public void Toggle()
    {
        IsActive = !IsActive;
        if (IsActive)
        {
            _currentAction = DemoAction.Idle;
            _actionTimer = 0;
            _actionDuration = RandomFloat(MinIdleTime, MaxIdleTime * 0.5f);
            _decisionTimer = 0;
            _idleTimer = 0;
            _interactCooldown = 0;
            _wasJumpPressed = false;
            _dialogueWaitTimer = 0f;
            _dialogueWaitTarget = 0f;
            _lastDialogueText = string.Empty;
            _lastMoveSamplePos = Vector2.Zero;
            _stuckSampleTimer = 0f;
            _stuckAvoidDir = 0;
            _stuckAvoidTimer = 0f;
            _demoSpeechTimer = 0f;
            _nextDemoSpeechTime = RandomFloat(MinDemoSpeechDelay, MaxDemoSpeechDelay);
            _navRepathTimer = 0f;
            _navTargetPos = Vector2.Zero;
            _navTargetRoomId = -1;
            _navPath.Clear();
            _navPathIndex = 0;
            _lastNavRoomId = -1;
        }
    }

    /// <summary>
    /// demoDialogueId is cleared every frame and is non-empty only on the frame a speech line
    /// fires. input is rebuilt by GenerateInput on the normal path. The dialogue path clears only
    /// the movement flags and may set Interact.
    /// </summary>
    public void Update(
        float dt,
        Player player,
        Room room,
        WorldManager world,
        CollisionWorld collision,
        bool dialogueActive,
        string dialogueText,
        bool bubbleDialogueActive,
        string bubbleDialogueText,
        List<string> demoDialogueIds,
        ref string demoDialogueId,
        ref DemoInput input)
    {
        if (!IsActive) return;

        demoDialogueId = string.Empty;

        // A zero sample timer marks the start of a new stuck-sampling window, so the position is
        // captured here before HandleStuckMovement measures progress against it.
        if (_stuckSampleTimer <= 0f)
        {
            _lastMoveSamplePos = player.Position;
        }

        if (TryHandleDialogue(dt, dialogueActive, dialogueText, bubbleDialogueActive, bubbleDialogueText, ref input))
        {
            // Do not advance action timers while dialogue is active.
            _actionTimer = 0f;
            _decisionTimer = 0f;
            _currentAction = DemoAction.Idle;
            return;
        }

        // These timers advance only when no dialogue is showing, so cooldowns and idle time freeze
        // during conversations.
        _actionTimer += dt;
        _decisionTimer += dt;
        _idleTimer += dt;
        _interactCooldown = Math.Max(0, _interactCooldown - dt);
        _stuckAvoidTimer = Math.Max(0f, _stuckAvoidTimer - dt);

        if (TryTriggerDemoSpeech(dt, demoDialogueIds, out demoDialogueId))
        {
            // Trigger speech immediately so the line is visible right away.
            _currentAction = DemoAction.Idle;
            _actionTimer = 0f;
            _decisionTimer = 0f;
            // With the action set to Idle, GenerateInput clears every flag, so the player stands
            // still on the frame the speech starts.
            GenerateInput(ref input);
            return;
        }

        // A detected stuck state forces an immediate new decision, which now sees the doubled
        // weights toward _stuckAvoidDir. That decision also resets _actionTimer, so the check
        // below will not decide a second time this frame.
        if (HandleStuckMovement(dt, player))
        {
            DecideNextAction(player, room, collision);
        }

        // Navigation runs before the decision check so that a path rebuilt this frame already
        // steers the choice made below.
        UpdateNavigation(dt, player, room, world);

        bool shouldRedecide = _actionTimer >= _actionDuration || _decisionTimer >= DecisionInterval;
        if (shouldRedecide)
        {
            _decisionTimer = 0;
            if (_actionTimer >= _actionDuration)
            {
                DecideNextAction(player, room, collision);
            }
        }

        GenerateInput(ref input);
    }

    private enum DemoAction
    {
        Idle,
        WalkLeft,
        WalkRight,
        Jump,
        JumpLeft,
        JumpRight,
        Interact,
        // Water movement actions
        SwimIdle,
        SwimLeft,
        SwimRight,
        SwimUp,
        SwimDown,
        SurfaceJump,
        SurfaceJumpLeft,
        SurfaceJumpRight
    }

    /// <summary>
    /// Builds a list of (action, weight) pairs from a fresh environment snapshot, then multiplies
    /// weights for edge position, navigation and stuck escape. It drops idle options when movement
    /// is possible, rolls one action, and sets its duration. The list may hold the same action more
    /// than once; ChooseWeightedAction adds their weights together.
    /// </summary>
    private void DecideNextAction(Player player, Room room, CollisionWorld collision)
    {
        _ = _currentAction;
        _actionTimer = 0;
        // Clearing this lets a newly chosen jump action press Jump on its first frame even if the
        // previous action was also a jump.
        _wasJumpPressed = false;

        var analysis = AnalyzeEnvironment(player, room, collision);

        var candidateActions = new List<(DemoAction action, float weight)>();

        // Small idle penalty keeps demo mode from standing still too often.
        candidateActions.Add((DemoAction.Idle, IdleWeight));

        // Handle water movement separately
        if (analysis.IsInWater)
        {
            // In water, the vertical swim options are always offered. Sideways swimming needs
            // water 8 px from the body centre on that side.
            candidateActions.Add((DemoAction.SwimIdle, IdleWeight * 0.8f));

            if (analysis.CanSwimLeft)
                candidateActions.Add((DemoAction.SwimLeft, WalkWeight * 1.1f));
            if (analysis.CanSwimRight)
                candidateActions.Add((DemoAction.SwimRight, WalkWeight * 1.1f));

            // Water vertical movement
            candidateActions.Add((DemoAction.SwimUp, JumpWeight * 0.7f));
            candidateActions.Add((DemoAction.SwimDown, JumpWeight * 0.6f));

            if (analysis.AtWaterSurface)
            {
                // Surface jumps and walking out are offered only when the head pixel is water and
                // the pixel 2 px above it is not.
                candidateActions.Add((DemoAction.SurfaceJump, JumpWeight * 1.2f));
                if (analysis.CanSwimLeft)
                    candidateActions.Add((DemoAction.SurfaceJumpLeft, JumpWeight * 1.0f));
                if (analysis.CanSwimRight)
                    candidateActions.Add((DemoAction.SurfaceJumpRight, JumpWeight * 1.0f));

                // Water exit options at surface
                if (analysis.CanExitWaterLeft)
                    candidateActions.Add((DemoAction.WalkLeft, WalkWeight * 1.2f));
                if (analysis.CanExitWaterRight)
                    candidateActions.Add((DemoAction.WalkRight, WalkWeight * 1.2f));
            }

            // Allow occasional water swimming to place items
            if (_interactCooldown <= 0 && _random.NextDouble() < DropProbability)
            {
                // This Interact roll uses DropProbability and does not depend on nearby items.
                candidateActions.Add((DemoAction.Interact, 1.2f));
            }
        }
        else if (player.OnGround)
        {
            // This branch runs only on dry ground. A player in the air and out of water gets no
            // movement candidates here, so the list holds only Idle.
            if (analysis.CanWalkLeft)
                candidateActions.Add((DemoAction.WalkLeft, WalkWeight));

            if (analysis.CanWalkRight)
                candidateActions.Add((DemoAction.WalkRight, WalkWeight));

            if (analysis.CanJump)
            {
                candidateActions.Add((DemoAction.Jump, JumpWeight));
                if (analysis.CanWalkLeft)
                    candidateActions.Add((DemoAction.JumpLeft, JumpWeight * 0.8f));
                if (analysis.CanWalkRight)
                    candidateActions.Add((DemoAction.JumpRight, JumpWeight * 0.8f));

                // If both left/right walking are blocked, prioritize pure jumps as an escape hatch.
                if (!analysis.CanWalkLeft && !analysis.CanWalkRight)
                {
                    // These entries add to the ones above. With defaults, Jump totals 5.6 + 7.84 =
                    // 13.44, and each side jump gets 2.52 from this block alone, because the
                    // earlier side-jump entries required a walkable side.
                    candidateActions.Add((DemoAction.Jump, JumpWeight * 1.4f));
                    candidateActions.Add((DemoAction.JumpLeft, JumpWeight * 0.45f));
                    candidateActions.Add((DemoAction.JumpRight, JumpWeight * 0.45f));
                }
            }

            var nearbyItems = analysis.NearbyItems;
            if (nearbyItems.Count > 0 && _interactCooldown <= 0 && _random.NextDouble() < PickupProbability)
                candidateActions.Add((DemoAction.Interact, 2.0f));

            // Idle too long encourages placing an item while grounded.
            if (_idleTimer > 5f && _random.NextDouble() < DropProbability && _interactCooldown <= 0)
                candidateActions.Add((DemoAction.Interact, 1.5f));

            // Prefer escaping water even if one side looks geometrically walkable.
            if (analysis.WaterAheadLeft && analysis.CanWalkLeft)
            {
                // Both sides get extra entries here. With defaults and both sides walkable,
                // WalkRight totals 3.6 + 5.04 = 8.64 against WalkLeft 3.6 + 3.24 = 6.84. The extra
                // Idle entry is removed later because canMove is true.
                candidateActions.Add((DemoAction.Idle, IdleWeight * 0.35f));
                if (analysis.CanWalkRight)
                    candidateActions.Add((DemoAction.WalkRight, WalkWeight * 1.4f));
                candidateActions.Add((DemoAction.WalkLeft, WalkWeight * 0.9f));
            }

            if (analysis.WaterAheadRight && analysis.CanWalkRight)
            {
                candidateActions.Add((DemoAction.Idle, IdleWeight * 0.35f));
                if (analysis.CanWalkLeft)
                    candidateActions.Add((DemoAction.WalkLeft, WalkWeight * 1.4f));
                candidateActions.Add((DemoAction.WalkRight, WalkWeight * 0.9f));
            }
        }

        // Add edge avoidance
        if (player.Position.X > room.PixelWidth - player.Position.X && analysis.CanWalkLeft)
        {
            for (int i = 0; i < candidateActions.Count; i++)
            {
                if (candidateActions[i].action == DemoAction.WalkLeft ||
                    candidateActions[i].action == DemoAction.JumpLeft)
                {
                    candidateActions[i] = (candidateActions[i].action, candidateActions[i].weight * 1.3f);
                }
            }
        }
        else if (analysis.CanWalkRight)
        {
            for (int i = 0; i < candidateActions.Count; i++)
            {
                if (candidateActions[i].action == DemoAction.WalkRight ||
                    candidateActions[i].action == DemoAction.JumpRight)
                {
                    candidateActions[i] = (candidateActions[i].action, candidateActions[i].weight * 1.3f);
                }
            }
        }

        // Navigation target guides demo movement across rooms and through openings.
        if (TryGetNavNextPoint(player.Position) is Vector2 navTarget)
        {
            var navDelta = navTarget - player.Position;

            // Slightly suppress random idle while navigating.
            for (int i = 0; i < candidateActions.Count; i++)
            {
                if (candidateActions[i].action == DemoAction.Idle)
                {
                    candidateActions[i] = (candidateActions[i].action, candidateActions[i].weight * 0.1f);
                }
            }

            if (analysis.IsInWater)
            {
                // A 4 px dead zone prevents jitter around a node. Boost only scales entries
                // already in the list, so a blocked direction gains nothing.
                if (navDelta.X < -4f) Boost(candidateActions, DemoAction.SwimLeft, 2.2f);
                if (navDelta.X > 4f) Boost(candidateActions, DemoAction.SwimRight, 2.2f);
                if (navDelta.Y < -4f) Boost(candidateActions, DemoAction.SwimUp, 1.8f);
                if (navDelta.Y > 4f) Boost(candidateActions, DemoAction.SwimDown, 1.6f);
            }
            else
            {
                if (navDelta.X < -4f) Boost(candidateActions, DemoAction.WalkLeft, 2.2f);
                if (navDelta.X > 4f) Boost(candidateActions, DemoAction.WalkRight, 2.2f);

                // Node pull: jumping up is useful for shafts/ledges/vertical access.
                if (navDelta.Y < -8f)
                {
                    Boost(candidateActions, DemoAction.Jump, 2.2f);
                    if (navDelta.X < -4f) Boost(candidateActions, DemoAction.JumpLeft, 2.2f);
                    if (navDelta.X > 4f) Boost(candidateActions, DemoAction.JumpRight, 2.2f);
                }
            }
        }

        // For example, after WalkRight made under 3 px of progress in a second, _stuckAvoidDir is
        // -1, and every left-moving walk, jump or swim entry is doubled for 1.4 s.
        if (_stuckAvoidTimer > 0f && _stuckAvoidDir != 0)
        {
            for (int i = 0; i < candidateActions.Count; i++)
            {
                if (_stuckAvoidDir < 0 &&
                    (candidateActions[i].action == DemoAction.WalkLeft ||
                     candidateActions[i].action == DemoAction.JumpLeft ||
                     candidateActions[i].action == DemoAction.SwimLeft))
                {
                    candidateActions[i] = (candidateActions[i].action, candidateActions[i].weight * 2.0f);
                }

                if (_stuckAvoidDir > 0 &&
                    (candidateActions[i].action == DemoAction.WalkRight ||
                     candidateActions[i].action == DemoAction.JumpRight ||
                     candidateActions[i].action == DemoAction.SwimRight))
                {
                    candidateActions[i] = (candidateActions[i].action, candidateActions[i].weight * 2.0f);
                }
            }
        }

        // Discourage idle when movement is physically possible.
        bool canMove = analysis.IsInWater || analysis.CanWalkLeft || analysis.CanWalkRight || analysis.CanJump;
        // CanJump equals OnGround, so any grounded or swimming player loses both idle options
        // here.
        if (canMove)
        {
            candidateActions.RemoveAll(a => a.action == DemoAction.Idle || a.action == DemoAction.SwimIdle);
        }

        _currentAction = ChooseWeightedAction(candidateActions);

        // Last-resort guard: if RNG still picks idle despite available move exits,
        // force the highest-weight move action.
        if (_currentAction == DemoAction.Idle && canMove)
        {
            // Re-rolls among entries other than Idle and SwimIdle; if none remain, Idle stands and
            // the navigation fallback below gets a chance.
            var moveOnly = candidateActions
                .Where(a => a.action != DemoAction.Idle && a.action != DemoAction.SwimIdle)
                .ToList();
            if (moveOnly.Count > 0)
            {
                _currentAction = ChooseWeightedAction(moveOnly);
            }
        }

        // Nav-driven fallback: when current action is idle, steer toward nearest path node.
        var navTargetFinal = TryGetNavNextPoint(player.Position);
        if (navTargetFinal.HasValue && _currentAction == DemoAction.Idle)
        {
            var delta = navTargetFinal.Value - player.Position;
            // PickNavDrivenAction can return SwimIdle, which is not Idle and so replaces the idle
            // choice.
            var navAction = PickNavDrivenAction(analysis, delta);
            if (navAction != DemoAction.Idle)
            {
                _currentAction = navAction;
            }
        }

        // Jumps get a fixed 0.6 s, which gives the single-frame press time to play out before the
        // next decision. Interact lasts only 0.2 s.
        _actionDuration = _currentAction switch
        {
            DemoAction.Idle => RandomFloat(MinIdleTime, MaxIdleTime),
            DemoAction.WalkLeft => RandomFloat(0.35f, 1.2f),
            DemoAction.WalkRight => RandomFloat(0.35f, 1.2f),
            DemoAction.Jump => 0.6f,
            DemoAction.JumpLeft => 0.6f,
            DemoAction.JumpRight => 0.6f,
            DemoAction.SwimIdle => RandomFloat(0.25f, 0.9f),
            DemoAction.SwimLeft => RandomFloat(0.4f, 1.1f),
            DemoAction.SwimRight => RandomFloat(0.4f, 1.1f),
            DemoAction.SwimUp => RandomFloat(0.35f, 0.9f),
            DemoAction.SwimDown => RandomFloat(0.35f, 0.9f),
            DemoAction.SurfaceJump => 0.6f,
            DemoAction.SurfaceJumpLeft => 0.6f,
            DemoAction.SurfaceJumpRight => 0.6f,
            DemoAction.Interact => 0.2f,
            _ => 1.0f
        };
        if (_currentAction != DemoAction.Idle) _idleTimer = 0;
        if (_currentAction == DemoAction.Interact) _interactCooldown = 1.5f;
    }

    /// <summary>
    /// Snapshot of probe results, computed once per decision and read only by DecideNextAction and
    /// PickNavDrivenAction.
    /// </summary>
    private class EnvironmentAnalysis
    {
        public bool CanWalkLeft { get; set; }
        public bool CanWalkRight { get; set; }
        public bool CanJump { get; set; }
        public bool IsInWater { get; set; }
        public bool AtWaterSurface { get; set; }
        public bool WaterAheadLeft { get; set; }
        public bool WaterAheadRight { get; set; }
        public bool CanSwimLeft { get; set; }
        public bool CanSwimRight { get; set; }
        public bool CanExitWaterLeft { get; set; }
        public bool CanExitWaterRight { get; set; }
        public List<Entity> NearbyItems { get; } = new List<Entity>();
    }

    /// <summary>
    /// CanWalkInDirection rolls a random number when no ground is found ahead, so two analyses of
    /// the same position can differ. The water flags that depend on IsInWater are false whenever
    /// the player is out of water.
    /// </summary>
    private EnvironmentAnalysis AnalyzeEnvironment(Player player, Room room, CollisionWorld collision)
    {
        var analysis = new EnvironmentAnalysis();
        var playerHitbox = player.Hitbox;

        // Check walkability
        analysis.CanWalkLeft = CanWalkInDirection(player, room, -1);
        analysis.CanWalkRight = CanWalkInDirection(player, room, 1);
        analysis.CanJump = player.OnGround;

        // Water analysis
        analysis.IsInWater = IsInWater(player, room);
        analysis.AtWaterSurface = analysis.IsInWater && IsAtWaterSurface(player, room);
        analysis.WaterAheadLeft = IsWaterAhead(player, room, -1);
        analysis.WaterAheadRight = IsWaterAhead(player, room, 1);
        analysis.CanSwimLeft = analysis.IsInWater && IsSwimDirectionClear(player, room, -1);
        analysis.CanSwimRight = analysis.IsInWater && IsSwimDirectionClear(player, room, 1);
        analysis.CanExitWaterLeft = analysis.AtWaterSurface && CanExitWater(player, room, -1);
        analysis.CanExitWaterRight = analysis.AtWaterSurface && CanExitWater(player, room, 1);

        // Find nearby items
        if (room.Entities != null)
        {
            foreach (var entity in room.Entities)
            {
                // Only items tagged with this room's id count, and distance is measured from
                // player.Position with a strict less-than ScanDistance.
                if (entity.RoomId != room.Id) continue;
                if (entity is not ItemEntity) continue;

                var distance = Vector2.Distance(player.Position, entity.Position);
                if (distance < ScanDistance)
                {
                    analysis.NearbyItems.Add(entity);
                }
            }
        }

        return analysis;
    }

    /// <summary>
    /// Probes one pixel column 8 px beyond the hitbox edge on the given side. It requires a layer-2
    /// solid pixel within 20 rows starting at the feet row, and no solid pixel in the body rows
    /// above the feet. Returns false whenever the player is off the ground.
    /// </summary>
    private bool CanWalkInDirection(Player player, Room room, int direction)
    {
        if (!player.OnGround) return false;

        var playerHitbox = player.Hitbox;
        int feetY = playerHitbox.Bottom - 1;
        // Check further ahead so the demo turns before reaching a wall or hole.
        int checkX = direction > 0 ? playerHitbox.Right + 8 : playerHitbox.Left - 8;

        // Check bounds
        if (checkX < 0 || checkX >= room.PixelWidth) return false;

        // Check solid ground ahead.
        bool groundAhead = false;
        // Depth 0 is the feet row itself, so a solid pixel level with the feet already counts as
        // ground ahead.
        for (int depth = 0; depth < 20; depth++)
        {
            int checkY = feetY + depth;
            if (checkY >= room.PixelHeight) break;

            if (room.IsLayer2SolidPixel(checkX, checkY))
            {
                groundAhead = true;
                break;
            }
        }

        // A 10% chance per call lets the player sometimes walk off a ledge instead of always
        // turning back.
        if (!groundAhead)
        {
            // Allow the actor to walk down a ledge.
            return _random.NextDouble() < 0.1;
        }

        // Check for impassable walls.
        // Scan the 'body' height, skipping the topmost pixels.
        int bodyHeight = playerHitbox.Height;
        // Rows run from feetY-(height-4) to feetY-1. For a 16 px hitbox that is feetY-12 to
        // feetY-1, so the feet row and the rows above feetY-12 are not tested, and a one-pixel
        // step at foot level does not block.
        for (int py = -(bodyHeight - 4); py < 0; py++)
        {
            int checkY = feetY + py;
            if (checkY < 0) continue;

            if (room.IsLayer2SolidPixel(checkX, checkY)) return false;
        }

        return true;
    }

    /// <summary>
    /// Clears every flag and then sets those of _currentAction. Idle and SwimIdle produce no input
    /// at all.
    /// </summary>
    private void GenerateInput(ref DemoInput input)
    {
        input.MoveLeft = false;
        input.MoveRight = false;
        input.Jump = false;
        input.Interact = false;
        input.Up = false;
        input.Down = false;

        switch (_currentAction)
        {
            case DemoAction.Idle:
                break;
            case DemoAction.WalkLeft:
                input.MoveLeft = true;
                break;
            case DemoAction.WalkRight:
                input.MoveRight = true;
                break;
            case DemoAction.Jump:
                // Jump is true only on the first frame of a jump action; later frames of the same
                // action keep any horizontal flag but release Jump.
                if (!_wasJumpPressed)
                {
                    input.Jump = true;
                    _wasJumpPressed = true;
                }
                break;
            case DemoAction.JumpLeft:
                input.MoveLeft = true;
                if (!_wasJumpPressed)
                {
                    input.Jump = true;
                    _wasJumpPressed = true;
                }
                break;
            case DemoAction.JumpRight:
                input.MoveRight = true;
                if (!_wasJumpPressed)
                {
                    input.Jump = true;
                    _wasJumpPressed = true;
                }
                break;
            case DemoAction.SwimLeft:
                input.MoveLeft = true;
                break;
            case DemoAction.SwimRight:
                input.MoveRight = true;
                break;
            case DemoAction.SwimUp:
                input.Up = true;
                break;
            case DemoAction.SwimDown:
                input.Down = true;
                break;
            case DemoAction.SurfaceJump:
                if (!_wasJumpPressed)
                {
                    input.Jump = true;
                    _wasJumpPressed = true;
                }
                break;
            case DemoAction.SurfaceJumpLeft:
                input.MoveLeft = true;
                if (!_wasJumpPressed)
                {
                    input.Jump = true;
                    _wasJumpPressed = true;
                }
                break;
            case DemoAction.SurfaceJumpRight:
                input.MoveRight = true;
                if (!_wasJumpPressed)
                {
                    input.Jump = true;
                    _wasJumpPressed = true;
                }
                break;
            case DemoAction.Interact:
                input.Interact = true;
                break;
        }

        // Reset jump state
        if (_currentAction != DemoAction.Jump && _currentAction != DemoAction.JumpLeft && _currentAction != DemoAction.JumpRight &&
            _currentAction != DemoAction.SurfaceJump && _currentAction != DemoAction.SurfaceJumpLeft && _currentAction != DemoAction.SurfaceJumpRight)
        {
            // Any non-jump action re-arms the press, so the next jump action fires on its first
            // frame.
            _wasJumpPressed = false;
        }
    }

    /// <summary>
    /// Checks progress once per second of a walk or swim action. Jumps, idles and Interact reset
    /// the window instead. Moving less than 3 px in that second counts as stuck: the opposite
    /// direction is then favoured for 1.4 s, and true is returned to ask for an immediate new
    /// decision.
    /// </summary>
    private bool HandleStuckMovement(float dt, Player player)
    {
        if (!IsMovementAction(_currentAction))
        {
            _stuckSampleTimer = 0f;
            return false;
        }

        _stuckSampleTimer += dt;
        if (_stuckSampleTimer < 1.0f)
            return false;

        // _lastMoveSamplePos was captured by Update when the window began, or at the end of the
        // previous window.
        float movedDistance = Vector2.Distance(player.Position, _lastMoveSamplePos);
        _stuckSampleTimer = 0f;
        _lastMoveSamplePos = player.Position;

        if (movedDistance >= 3.0f)
            return false;

        int requestedDirection = GetActionDirection(_currentAction);
        if (requestedDirection == 0)
        {
            // SwimUp and SwimDown have no horizontal direction, so the escape side is picked at
            // random.
            requestedDirection = _random.NextDouble() < 0.5 ? -1 : 1;
        }

        // Bias strongly opposite of the failing direction for a short burst.
        _stuckAvoidDir = -requestedDirection;
        _stuckAvoidTimer = 1.4f;
        return true;
    }

    /// <summary>
    /// Resets the path on a room change and picks a new target when the path is finished or the
    /// target is reached, no more than once per NavRepathInterval. _navPathIndex is advanced
    /// elsewhere, by TryGetNavNextPoint during decisions.
    /// </summary>
    private void UpdateNavigation(float dt, Player player, Room room, WorldManager world)
    {
        if (_lastNavRoomId != room.Id)
        {
            // On entering a room the target becomes the current position and the repath timer is
            // pre-filled. reachedTarget is therefore true at distance 0, and a new target is
            // chosen on this same frame.
            _lastNavRoomId = room.Id;
            _navPath.Clear();
            _navPathIndex = 0;
            _navTargetRoomId = room.Id;
            _navTargetPos = player.Position;
            _navRepathTimer = NavRepathInterval;
        }

        _navRepathTimer += dt;
        // Exit targets carry a neighbour room id, so they never count as reached here; they are
        // replaced only when the path runs out.
        bool reachedTarget =
            _navTargetRoomId == room.Id &&
            Vector2.Distance(player.Position, _navTargetPos) <= NavArrivalRadius;

        if ((_navPathIndex >= _navPath.Count || reachedTarget) && _navRepathTimer >= NavRepathInterval)
        {
            ChooseNavigationTarget(player, room, world);
            _navRepathTimer = 0f;
        }
    }

    /// <summary>
    /// Draws one weighted target: a local point with weight 1.2, or the edge of the current room
    /// facing each existing neighbour. For example, with all four neighbours present the total
    /// weight is 4.6, so the local point wins about 26% of the time. The chosen point is clamped 4
    /// px inside the current room, and the path is built there.
    /// </summary>
    private void ChooseNavigationTarget(Player player, Room room, WorldManager world)
    {
        var candidates = new List<(int roomId, Vector2 target, float weight)>();

        // Slight local wander preference.
        var local = PickLocalTarget(player, room);
        candidates.Add((room.Id, local, 1.2f));

        // Bias toward unexplored neighboring rooms via weighted random targets.
        AddNeighborTarget(candidates, room, world, room.North, new Vector2(player.Position.X, 4f), 0.8f);
        AddNeighborTarget(candidates, room, world, room.South, new Vector2(player.Position.X, room.PixelHeight - 4f), 0.8f);
        AddNeighborTarget(candidates, room, world, room.West, new Vector2(4f, player.Position.Y), 0.9f);
        AddNeighborTarget(candidates, room, world, room.East, new Vector2(room.PixelWidth - 4f, player.Position.Y), 0.9f);

        var chosen = ChooseWeightedTarget(candidates);
        _navTargetRoomId = chosen.roomId;
        _navTargetPos = new Vector2(
            Math.Clamp(chosen.target.X, 4f, room.PixelWidth - 4f),
            Math.Clamp(chosen.target.Y, 4f, room.PixelHeight - 4f));

        BuildNavPath(room, player.Position, _navTargetPos);
    }

    /// <summary>
    /// Skips every node already within NavArrivalRadius of currentPos and returns the next one, or
    /// null once the path is used up. It advances _navPathIndex as a side effect.
    /// </summary>
    private Vector2? TryGetNavNextPoint(Vector2 currentPos)
    {
        while (_navPathIndex < _navPath.Count)
        {
            if (Vector2.Distance(currentPos, _navPath[_navPathIndex]) > NavArrivalRadius)
                break;
            _navPathIndex++;
        }

        if (_navPathIndex >= _navPath.Count)
            return null;

        return _navPath[_navPathIndex];
    }

    /// <summary>
    /// Finds a 4-neighbour unit-cost A* path on a grid of cells of at least 6 px. Cells are tested
    /// only for layer-2 solids, so water is passable. If the target cell is blocked, unreachable,
    /// or not found within 2200 iterations, the path becomes the target point alone.
    /// </summary>
    private void BuildNavPath(Room room, Vector2 start, Vector2 target)
    {
        _navPath.Clear();
        _navPathIndex = 0;

        int cell = Math.Max(6, NavCellSize);
        // Integer division drops a partial last column or row. For example, 320×180 px with 12 px
        // cells gives a 26×15 grid, and positions past the last full cell clamp into it.
        int gridW = Math.Max(1, room.PixelWidth / cell);
        int gridH = Math.Max(1, room.PixelHeight / cell);

        // For example, a start at (100, 50) with 12 px cells maps to cell (8, 4). The start cell
        // is never tested for blocking.
        var startCell = new Point(
            Math.Clamp((int)(start.X / cell), 0, gridW - 1),
            Math.Clamp((int)(start.Y / cell), 0, gridH - 1));
        var targetCell = new Point(
            Math.Clamp((int)(target.X / cell), 0, gridW - 1),
            Math.Clamp((int)(target.Y / cell), 0, gridH - 1));

        if (startCell == targetCell)
        {
            _navPath.Add(target);
            return;
        }

        // A* over coarse room grid.
        var open = new List<Point> { startCell };
        var cameFrom = new Dictionary<Point, Point>();
        var gScore = new Dictionary<Point, float> { [startCell] = 0f };
        var fScore = new Dictionary<Point, float> { [startCell] = Heuristic(startCell, targetCell) };

        int maxIterations = 2200;
        while (open.Count > 0 && maxIterations-- > 0)
        {
            // The open set is a plain list searched linearly, which is acceptable on these small
            // grids.
            var current = GetLowestF(open, fScore);
            if (current == targetCell)
            {
                ReconstructPath(room, cameFrom, current, cell);
                return;
            }

            open.Remove(current);

            foreach (var neighbor in EnumerateNeighbors(current, gridW, gridH))
            {
                if (IsCellBlocked(room, neighbor, cell))
                    continue;

                // Every step costs 1, matching the Manhattan heuristic, which never overestimates
                // on a 4-neighbour grid.
                float tentative = gScore[current] + 1f;
                if (!gScore.TryGetValue(neighbor, out float neighborG) || tentative < neighborG)
                {
                    cameFrom[neighbor] = current;
                    gScore[neighbor] = tentative;
                    fScore[neighbor] = tentative + Heuristic(neighbor, targetCell);
                    if (!open.Contains(neighbor))
                        open.Add(neighbor);
                }
            }
        }

        // Fallback: if no path found, keep simple target.
        _navPath.Add(target);
    }

    /// <summary>
    /// Walks cameFrom back from the target cell to the start cell, which has no entry, and reverses
    /// the result, so the list runs from the start cell centre to the target. It reads
    /// _navTargetPos, which ChooseNavigationTarget sets before calling BuildNavPath.
    /// </summary>
    private void ReconstructPath(Room room, Dictionary<Point, Point> cameFrom, Point current, int cell)
    {
        var path = new List<Vector2>();
        path.Add(CellCenter(current, cell));

        while (cameFrom.TryGetValue(current, out var prev))
        {
            current = prev;
            path.Add(CellCenter(current, cell));
        }

        path.Reverse();

        // Last point should be exact requested target.
        if (path.Count > 0)
            path[^1] = _navTargetPos;

        _navPath.AddRange(path);
    }

    /// <summary>
    /// Returns the open cell with the lowest f score; on ties the earliest in the list wins, and a
    /// cell without a score counts as float.MaxValue. The caller's loop guarantees open is not
    /// empty.
    /// </summary>
    private static Point GetLowestF(List<Point> open, Dictionary<Point, float> fScore)
    {
        var best = open[0];
        float bestScore = fScore.TryGetValue(best, out float v) ? v : float.MaxValue;
        for (int i = 1; i < open.Count; i++)
        {
            var p = open[i];
            float score = fScore.TryGetValue(p, out float sv) ? sv : float.MaxValue;
            if (score < bestScore)
            {
                bestScore = score;
                best = p;
            }
        }
        return best;
    }

    /// <summary>
    /// Manhattan distance in cells. For example, from (8, 4) to (2, 10) it is 6 + 6 = 12.
    /// </summary>
    private static float Heuristic(Point a, Point b)
    {
        return Math.Abs(a.X - b.X) + Math.Abs(a.Y - b.Y);
    }

    /// <summary>
    /// Yields left, right, up, then down neighbours, skipping any outside the grid; this order
    /// decides ties in GetLowestF.
    /// </summary>
    private static IEnumerable<Point> EnumerateNeighbors(Point p, int width, int height)
    {
        if (p.X > 0) yield return new Point(p.X - 1, p.Y);
        if (p.X < width - 1) yield return new Point(p.X + 1, p.Y);
        if (p.Y > 0) yield return new Point(p.X, p.Y - 1);
        if (p.Y < height - 1) yield return new Point(p.X, p.Y + 1);
    }

    /// <summary>
    /// Maps the offset to the next path node to one action for the idle fallback. In water it tries
    /// sideways swimming toward the node, then vertical, then SwimIdle. On land, a node more than 4
    /// px to the side is approached by walking or, if that side is blocked but the player is
    /// grounded, by a side jump. For example, a node 10 px left with a wall on the left gives
    /// JumpLeft.
    /// </summary>
    private DemoAction PickNavDrivenAction(EnvironmentAnalysis analysis, Vector2 delta)
    {
        if (analysis.IsInWater)
        {
            if (delta.X < -4f && analysis.CanSwimLeft) return DemoAction.SwimLeft;
            if (delta.X > 4f && analysis.CanSwimRight) return DemoAction.SwimRight;
            if (delta.Y < -4f) return DemoAction.SwimUp;
            if (delta.Y > 4f) return DemoAction.SwimDown;
            return DemoAction.SwimIdle;
        }

        if (delta.X < -4f)
        {
            if (analysis.CanWalkLeft) return DemoAction.WalkLeft;
            if (analysis.CanJump) return DemoAction.JumpLeft;
        }
        else if (delta.X > 4f)
        {
            if (analysis.CanWalkRight) return DemoAction.WalkRight;
            if (analysis.CanJump) return DemoAction.JumpRight;
        }

        // Node above: jump instead of walking into wall.
        if (analysis.CanJump)
        {
            if (delta.Y < -6f) return DemoAction.Jump;
            if (delta.X < -4f && analysis.CanWalkLeft) return DemoAction.JumpLeft;
            if (delta.X > 4f && analysis.CanWalkRight) return DemoAction.JumpRight;
            return DemoAction.Jump;
        }

        // Reached when the player is out of water and not on the ground.
        return DemoAction.Idle;
    }

    /// <summary>
    /// Tests five pixels: the cell centre and the midpoints of its four edges. Cells at the room
    /// border are clipped to the last pixel. For example, cell (2, 3) of size 12 samples x 24, 29,
    /// 35 and y 36, 41, 47.
    /// </summary>
    private bool IsCellBlocked(Room room, Point cell, int size)
    {
        // Sample center and corners to be less brittle than single center check.
        int baseX = cell.X * size;
        int baseY = cell.Y * size;
        int maxX = Math.Min(room.PixelWidth - 1, baseX + size - 1);
        int maxY = Math.Min(room.PixelHeight - 1, baseY + size - 1);
        int cx = (baseX + maxX) / 2;
        int cy = (baseY + maxY) / 2;

        return room.IsLayer2SolidPixel(cx, cy)
            || room.IsLayer2SolidPixel(baseX, cy)
            || room.IsLayer2SolidPixel(maxX, cy)
            || room.IsLayer2SolidPixel(cx, baseY)
            || room.IsLayer2SolidPixel(cx, maxY);
    }

    /// <summary>
    /// For example, cell (8, 4) with size 12 gives (102, 54).
    /// </summary>
    private static Vector2 CellCenter(Point cell, int size)
    {
        return new Vector2(cell.X * size + size * 0.5f, cell.Y * size + size * 0.5f);
    }

    /// <summary>
    /// Picks uniformly from: every item in the room, four fixed points at fractions of the room
    /// size, six random walkable points, and one water surface point if any. Each item gets the
    /// same share as any other option.
    /// </summary>
    private Vector2 PickLocalTarget(Player player, Room room)
    {
        var options = new List<Vector2>();

        foreach (var entity in room.Entities)
        {
            if (entity.RoomId != room.Id) continue;
            if (entity is ItemEntity)
            {
                options.Add(entity.Position);
            }
        }

        options.Add(new Vector2(room.PixelWidth * 0.2f, room.PixelHeight * 0.4f));
        options.Add(new Vector2(room.PixelWidth * 0.8f, room.PixelHeight * 0.4f));
        options.Add(new Vector2(room.PixelWidth * 0.5f, room.PixelHeight * 0.2f));
        options.Add(new Vector2(room.PixelWidth * 0.5f, room.PixelHeight * 0.8f));

        // Prefer docking near walkable ground in the same room.
        for (int i = 0; i < 6; i++)
        {
            options.Add(FindRandomWalkablePoint(room, player.Position));
        }

        if (FindWaterSurfacePoint(room) is Vector2 waterSurface)
        {
            options.Add(waterSurface);
        }

        if (options.Count == 0) return player.Position;
        int index = _random.Next(options.Count);
        return options[index];
    }

    /// <summary>
    /// Tries up to 40 random points at least 8 px inside the room and returns the first
    /// IsWalkableAt hit. After 40 misses it returns the fallback.
    /// </summary>
    private Vector2 FindRandomWalkablePoint(Room room, Vector2 fallback)
    {
        for (int tries = 0; tries < 40; tries++)
        {
            float x = RandomFloat(8, room.PixelWidth - 8);
            float y = RandomFloat(8, room.PixelHeight - 8);

            if (IsWalkableAt(room, (int)x, (int)y))
            {
                return new Vector2(x, y);
            }
        }

        return fallback;
    }

    /// <summary>
    /// Walkable here means the pixel itself is not solid and the single pixel 10 px below it,
    /// clamped to the last row, is solid.
    /// </summary>
    private bool IsWalkableAt(Room room, int x, int y)
    {
        if (room.IsLayer2SolidPixel(x, y)) return false;
        int below = Math.Min(room.PixelHeight - 1, y + 10);
        return room.IsLayer2SolidPixel(x, below);
    }

    /// <summary>
    /// Scans columns 24 px apart from the left and rows 6 px apart from the top. It returns the
    /// first water pixel whose pixel 2 px above is not water, so the same room state always yields
    /// the same point.
    /// </summary>
    private Vector2? FindWaterSurfacePoint(Room room)
    {
        for (int x = 8; x < room.PixelWidth - 8; x += 24)
        {
            for (int y = 8; y < room.PixelHeight - 8; y += 6)
            {
                if (!room.IsWaterPixel(x, y)) continue;
                if (room.IsWaterPixel(x, y - 2)) continue;
                return new Vector2(x, y);
            }
        }

        return null;
    }

    private void AddNeighborTarget(
        List<(int roomId, Vector2 target, float weight)> candidates,
        Room room,
        WorldManager world,
        int neighborId,
        Vector2 target,
        float weight)
    {
        // A negative id means no neighbour on that side; ids the world cannot resolve are skipped
        // too.
        if (neighborId < 0) return;
        if (!world.TryGetRoom(neighborId, out var neighbor)) return;
        candidates.Add((neighborId, target, weight));
    }

    /// <summary>
    /// Rolls in [0, total) and returns the first candidate whose running sum reaches the roll. The
    /// last candidate is the fallback when float rounding leaves the roll above the final sum. The
    /// list always holds at least the local target.
    /// </summary>
    private (int roomId, Vector2 target) ChooseWeightedTarget(List<(int roomId, Vector2 target, float weight)> candidates)
    {
        float totalWeight = candidates.Sum(c => c.weight);
        float roll = RandomFloat(0, totalWeight);
        float running = 0;

        foreach (var candidate in candidates)
        {
            running += candidate.weight;
            if (roll <= running)
            {
                return (candidate.roomId, candidate.target);
            }
        }

        var last = candidates[^1];
        return (last.roomId, last.target);
    }

    /// <summary>
    /// Multiplies every entry of the given action, including duplicates, so an action listed twice
    /// is boosted twice.
    /// </summary>
    private void Boost(List<(DemoAction action, float weight)> actions, DemoAction action, float multiplier)
    {
        for (int i = 0; i < actions.Count; i++)
        {
            if (actions[i].action != action) continue;
            actions[i] = (actions[i].action, actions[i].weight * multiplier);
        }
    }

    /// <summary>
    /// Seconds since the last demo speech line and the randomly drawn delay until the next; both
    /// are reset by Toggle.
    /// </summary>
    private float _demoSpeechTimer = 0f;
    private float _nextDemoSpeechTime = 0f;

    /// <summary>
    /// Does nothing while the id list is empty, and the timer does not advance then. Update skips
    /// this call during dialogue, so the countdown pauses while text is shown.
    /// </summary>
    private bool TryTriggerDemoSpeech(float dt, List<string> demoDialogueIds, out string demoDialogueId)
    {
        demoDialogueId = string.Empty;
        if (demoDialogueIds.Count == 0) return false;

        _demoSpeechTimer += dt;
        if (_demoSpeechTimer < _nextDemoSpeechTime) return false;

        int index = _random.Next(demoDialogueIds.Count);
        demoDialogueId = demoDialogueIds[index];

        _demoSpeechTimer = 0f;
        _nextDemoSpeechTime = RandomFloat(MinDemoSpeechDelay, MaxDemoSpeechDelay);
        return true;
    }

    /// <summary>
    /// Only walk and swim actions are checked for getting stuck; jumps and surface jumps are not.
    /// </summary>
    private bool IsMovementAction(DemoAction action)
    {
        return action == DemoAction.WalkLeft || action == DemoAction.WalkRight
            || action == DemoAction.SwimLeft || action == DemoAction.SwimRight
            || action == DemoAction.SwimUp || action == DemoAction.SwimDown;
    }

    private int GetActionDirection(DemoAction action)
    {
        return action switch
        {
            DemoAction.WalkLeft or DemoAction.SwimLeft or DemoAction.SurfaceJumpLeft => -1,
            DemoAction.WalkRight or DemoAction.SwimRight or DemoAction.SurfaceJumpRight => 1,
            _ => 0
        };
    }

    /// <summary>
    /// Returns false and clears the wait state when no dialogue is showing. Otherwise it holds all
    /// movement flags off and presses Interact each time _dialogueWaitTarget seconds pass on the
    /// same text. Bubble text takes precedence when both kinds are active.
    /// </summary>
    private bool TryHandleDialogue(
        float dt,
        bool dialogueActive,
        string dialogueText,
        bool bubbleDialogueActive,
        string bubbleDialogueText,
        ref DemoInput input)
    {
        if (!(bubbleDialogueActive || dialogueActive))
        {
            _dialogueWaitTimer = 0;
            _dialogueWaitTarget = 0;
            _lastDialogueText = string.Empty;
            return false;
        }

        string activeText = bubbleDialogueActive ? bubbleDialogueText : dialogueText;
        if (!string.Equals(activeText, _lastDialogueText, StringComparison.Ordinal))
        {
            _lastDialogueText = activeText;
            _dialogueWaitTimer = 0;
            _dialogueWaitTarget = ComputeDialogueWait(activeText);
        }

        _dialogueWaitTimer += dt;
        if (_dialogueWaitTimer >= _dialogueWaitTarget)
        {
            // The timer restarts but the target stays, so if the text does not change, Interact
            // repeats at the same interval.
            input.Interact = true;
            _dialogueWaitTimer = 0;
        }

        input.MoveLeft = false;
        input.MoveRight = false;
        input.Jump = false;
        input.Up = false;
        input.Down = false;

        return true;
    }

    /// <summary>
    /// Scales the wait from 1.2 s to 5.6 s by the larger of a word factor and a character factor,
    /// then adds jitter. For example, 9 words and 60 characters give factors 0.4 and 0.33, so the
    /// base is 1.2 + 4.4 × 0.4 = 2.96 s, and the result lies between 2.66 and 3.36 s. Empty text
    /// waits 1.2 to 1.6 s.
    /// </summary>
    private float ComputeDialogueWait(string text)
    {
        int words = CountWords(text);
        int chars = text.Length;
        float minBase = 1.2f;
        float maxWait = 5.6f;
        float wordFactor = Math.Clamp((words - 3f) / 15f, 0f, 1f);
        float charFactor = Math.Clamp((chars - 20f) / 120f, 0f, 1f);
        float factor = Math.Max(wordFactor, charFactor);
        float baseWait = minBase + (maxWait - minBase) * factor;
        float jitter = RandomFloat(-0.3f, 0.4f);
        return Math.Clamp(baseWait + jitter, minBase, maxWait);
    }

    /// <summary>
    /// Counts runs of non-whitespace characters; for example, "  a bc  d " gives 3.
    /// </summary>
    private int CountWords(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return 0;
        int count = 0;
        bool inWord = false;
        foreach (char c in text)
        {
            if (char.IsWhiteSpace(c))
            {
                if (inWord)
                {
                    count++;
                    inWord = false;
                }
                continue;
            }
            inWord = true;
        }
        if (inWord) count++;
        return count;
    }

    /// <summary>
    /// The body centre or the feet row being a water pixel is enough to count as swimming.
    /// </summary>
    private bool IsInWater(Player player, Room room)
    {
        var hitbox = player.Hitbox;
        int centerX = (hitbox.Left + hitbox.Right) / 2;
        int centerY = (hitbox.Top + hitbox.Bottom) / 2;
        int feetY = hitbox.Bottom - 1;

        return room.IsWaterPixel(centerX, centerY) || room.IsWaterPixel(centerX, feetY);
    }

    /// <summary>
    /// Head row in water and the pixel 2 px above it not water. At the top of the room the upper
    /// sample clamps to row 0.
    /// </summary>
    private bool IsAtWaterSurface(Player player, Room room)
    {
        var hitbox = player.Hitbox;
        int centerX = (hitbox.Left + hitbox.Right) / 2;
        int headY = hitbox.Top;
        int aboveHeadY = Math.Max(0, headY - 2);

        bool inWater = room.IsWaterPixel(centerX, headY);
        bool surfaceAbove = !room.IsWaterPixel(centerX, aboveHeadY);

        return inWater && surfaceAbove;
    }

    /// <summary>
    /// Looks 6 px beyond the hitbox edge, from 2 px above the bottom edge to 8 px below it (clamped
    /// to the room), for any water pixel.
    /// </summary>
    private bool IsWaterAhead(Player player, Room room, int direction)
    {
        var hitbox = player.Hitbox;
        int checkX = direction > 0 ? hitbox.Right + 6 : hitbox.Left - 6;

        if (checkX < 0 || checkX >= room.PixelWidth) return false;

        int startY = hitbox.Bottom - 2;
        int endY = Math.Min(room.PixelHeight - 1, hitbox.Bottom + 8);

        for (int y = startY; y <= endY; y++)
        {
            if (room.IsWaterPixel(checkX, y))
                return true;
        }

        return false;
    }

    /// <summary>
    /// A side is clear only when the pixel 8 px from the body centre at mid height is water, so
    /// swimming into air or a wall is not offered.
    /// </summary>
    private bool IsSwimDirectionClear(Player player, Room room, int direction)
    {
        var hitbox = player.Hitbox;
        int checkX = (hitbox.Left + hitbox.Right) / 2 + direction * 8;

        if (checkX < 0 || checkX >= room.PixelWidth) return false;

        int checkY = (hitbox.Top + hitbox.Bottom) / 2;
        return room.IsWaterPixel(checkX, checkY);
    }

    /// <summary>
    /// Exit needs a solid pixel just below the feet row, 4 px beyond the hitbox edge, and no solid
    /// pixel in that column from the hitbox top down to 3 px above its bottom edge.
    /// </summary>
    private bool CanExitWater(Player player, Room room, int direction)
    {
        var hitbox = player.Hitbox;
        int checkX = direction > 0 ? hitbox.Right + 4 : hitbox.Left - 4;

        if (checkX < 0 || checkX >= room.PixelWidth) return false;

        int feetY = hitbox.Bottom - 1;
        if (!room.IsLayer2SolidPixel(checkX, feetY + 1)) return false;

        for (int y = hitbox.Top; y < hitbox.Bottom - 2; y++)
        {
            if (room.IsLayer2SolidPixel(checkX, y))
                return false;
        }

        return true;
    }

    /// <summary>
    /// Returns Idle for an empty list. When all weights are zero the roll is 0, so the first entry
    /// is returned.
    /// </summary>
    private DemoAction ChooseWeightedAction(List<(DemoAction action, float weight)> actions)
    {
        if (actions.Count == 0) return DemoAction.Idle;

        float totalWeight = actions.Sum(a => a.weight);
        float roll = RandomFloat(0, totalWeight);
        float runningTotal = 0;

        foreach (var (action, weight) in actions)
        {
            runningTotal += weight;
            if (roll <= runningTotal)
                return action;
        }

        return actions[0].action;
    }

    /// <summary>
    /// Uniform in [min, max) because NextDouble is in [0, 1).
    /// </summary>
    private float RandomFloat(float min, float max)
    {
        return min + (float)_random.NextDouble() * (max - min);
    }
}
