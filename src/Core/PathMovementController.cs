/*
 * Moves an object along a list of path segments read from a movement frame's JSON variables, and
 * reports a room-local position and room id after each update. TryCreateFromMovementFrame parses
 * the variables into PathMovementFrameData and builds the controller. Update then advances a state
 * machine (Idle, WaitingAtStart, Moving, WaitingAtEnd, Completed) whose transitions run through
 * BeginSegment, StartMoving, CompleteSegment and AdvanceToNextSegment. Segment endpoints come from
 * the shared checkpoint dictionary or from literal coordinates. Cross-room segments are
 * interpolated in a global space built from a grid of equally sized rooms, and the trigger and
 * room-change callbacks fire on departure, arrival and room crossings.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using Microsoft.Xna.Framework;
using Selvador.Data;

namespace Selvador.Core;

public sealed class PathMovementController
{
    private readonly PathMovementFrameData _pathData;
    private readonly IReadOnlyDictionary<string, CheckpointData> _checkpoints;
    private readonly Action<string>? _onTriggerFire;
    private readonly Action<int>? _onRoomChange;
    private readonly float _roomWidth;
    private readonly float _roomHeight;
    private readonly int _roomGridWidth;
    /// <summary>
    /// Stop and Pause keep this index, so a later Start begins again at the segment that was in
    /// progress.
    /// </summary>
    private int _currentSegmentIndex;
    private float _segmentElapsedMs;
    private float _waitElapsedMs;
    private float _segmentDurationMs;
    /// <summary>
    /// Both endpoints are resolved once, in BeginSegment. A literal point with missing coordinates
    /// therefore takes the position the object had at that moment, not its position during the
    /// move.
    /// </summary>
    private ResolvedPathPoint _segmentStart;
    private ResolvedPathPoint _segmentEnd;
    /// <summary>
    /// Holds -1 when no target is set or when the requested checkpoint ends no segment. -1 never
    /// equals a real segment index, so CompleteSegment's target stop cannot trigger.
    /// </summary>
    private int _targetSegmentIndex = -1;
    private PathMovementState _state;
    /// <summary>
    /// Counts completed passes through the last segment, for comparison with the Loop setting.
    /// Nothing resets it, so restarting a finished path keeps the earlier count.
    /// </summary>
    private int _loopsCompleted;
    /// <summary>
    /// Start sets this and Stop clears it, so Resume can tell a paused path from one that was
    /// stopped or never started.
    /// </summary>
    private bool _started;
    private string? _targetCheckpointId;
    private bool _movingToTarget;

    public Vector2 Position { get; private set; }
    public Vector2 PreviousPosition { get; private set; }
    /// <summary>
    /// Update copies Position into PreviousPosition before moving, so this is the displacement made
    /// by the latest Update. It is zero while idle, completed or waiting.
    /// </summary>
    public Vector2 Delta => Position - PreviousPosition;

    /// <summary>
    /// Lets the owner zero Delta outside Update, for example after moving the object by other
    /// means.
    /// </summary>
    internal void SyncPreviousPosition()
    {
        PreviousPosition = Position;
    }
    public int RoomId { get; private set; }
    /// <summary>
    /// Waiting states count as moving because a path is underway even while it holds still.
    /// </summary>
    public bool IsMoving => _state == PathMovementState.Moving || _state == PathMovementState.WaitingAtStart || _state == PathMovementState.WaitingAtEnd;
    public PathMovementState State => _state;

    /// <summary>
    /// Writes to the console and appends to platform_debug.log. File errors are swallowed, so
    /// logging never throws into the movement code.
    /// </summary>
    private static void Log(string message)
    {
        Console.WriteLine(message);
        try
        {
            System.IO.File.AppendAllText("platform_debug.log", message + Environment.NewLine);
        }
        catch { }
    }

    public PathMovementController(
        PathMovementFrameData pathData,
        IReadOnlyDictionary<string, CheckpointData> checkpoints,
        Vector2 initialPosition,
        int initialRoomId,
        float roomWidth,
        float roomHeight,
        int roomGridWidth,
        Action<string>? onTriggerFire = null,
        Action<int>? onRoomChange = null)
    {
        _pathData = pathData;
        _checkpoints = checkpoints;
        _onTriggerFire = onTriggerFire;
        _onRoomChange = onRoomChange;
        // Room sizes and grid width are clamped to at least 1. This prevents division or modulo by
        // zero in ToGlobal and FromGlobal.
        _roomWidth = MathF.Max(1f, roomWidth);
        _roomHeight = MathF.Max(1f, roomHeight);
        _roomGridWidth = Math.Max(1, roomGridWidth);
        Position = initialPosition;
        PreviousPosition = initialPosition;
        RoomId = initialRoomId;

        // Auto-start if pathData.StartMode == "autoStart"
        if (string.Equals(_pathData.StartMode, "autoStart", StringComparison.OrdinalIgnoreCase))
        {
            Start();
        }
        else
        {
            _state = PathMovementState.Idle;
        }
    }

    /// <summary>
    /// Does nothing if a path is already running or waiting. An empty segment list finishes at
    /// once. Otherwise the segment at _currentSegmentIndex restarts with zero elapsed time, so
    /// calling Start after Pause restarts that segment, whereas Resume continues it.
    /// </summary>
    public void Start()
    {
        if (_state == PathMovementState.Moving || _state == PathMovementState.WaitingAtStart || _state == PathMovementState.WaitingAtEnd)
            return;

        _started = true;
        if (_pathData.Segments.Count == 0)
        {
            _state = PathMovementState.Completed;
            return;
        }

        BeginSegment(_currentSegmentIndex);
    }

    /// <summary>
    /// Unlike Pause, this clears _started so that Resume has no effect. The segment index is kept
    /// for the next Start.
    /// </summary>
    public void Stop()
    {
        _state = PathMovementState.Idle;
        _started = false;
    }

    /// <summary>
    /// Only the Moving state can be paused. Waits at the start or end of a segment keep running.
    /// Elapsed time is kept, so Resume continues from the same progress.
    /// </summary>
    public void Pause()
    {
        if (_state == PathMovementState.Moving)
            _state = PathMovementState.Idle;
    }

    public void Resume()
    {
        if (_started && _state == PathMovementState.Idle)
            _state = PathMovementState.Moving;
    }

    /// <summary>
    /// Finds the first segment whose To point references the checkpoint, matching ids
    /// case-insensitively. If the controller is idle and a match exists, it jumps to that segment
    /// and starts it from its From point. Otherwise it only records the target, and CompleteSegment
    /// stops when the running path reaches that segment. For example, with segments A→B and B→C and
    /// target "C", the target index is 1, so an idle controller runs only B→C and then stops.
    /// </summary>
    public void SetTargetCheckpoint(string checkpointId)
    {
        _targetCheckpointId = checkpointId;
        _movingToTarget = true;
        _targetSegmentIndex = -1;
        for (int i = 0; i < _pathData.Segments.Count; i++)
        {
            PathSegmentData segment = _pathData.Segments[i];
            if (segment.To.IsCheckpointRef && string.Equals(segment.To.CheckpointId, checkpointId, StringComparison.OrdinalIgnoreCase))
            {
                _targetSegmentIndex = i;
                break;
            }
        }

        if (_state == PathMovementState.Idle && _targetSegmentIndex >= 0)
        {
            DeterminePathToTarget();
            Start();
        }
    }

    /// <summary>
    /// PreviousPosition is refreshed first, so Delta covers only this call. In the Idle and
    /// Completed states the position stays unchanged.
    /// </summary>
    public void Update(float deltaMs)
    {
        PreviousPosition = Position;
        switch (_state)
        {
            case PathMovementState.Idle:
            case PathMovementState.Completed:
                return;
            case PathMovementState.WaitingAtStart:
                UpdateWaitAtStart(deltaMs);
                break;
            case PathMovementState.Moving:
                UpdateMoving(deltaMs);
                break;
            case PathMovementState.WaitingAtEnd:
                UpdateWaitAtEnd(deltaMs);
                break;
        }
    }

    /// <summary>
    /// An out-of-range index ends the path. Otherwise the endpoints and duration are fixed for the
    /// whole segment. Both timers are reset, so a wait or move never inherits time from the
    /// previous segment.
    /// </summary>
    private void BeginSegment(int index)
    {
        if (index < 0 || index >= _pathData.Segments.Count)
        {
            _state = PathMovementState.Completed;
            return;
        }

        _currentSegmentIndex = index;
        PathSegmentData segment = _pathData.Segments[index];
        _segmentStart = ResolvePoint(segment.From);
        _segmentEnd = ResolvePoint(segment.To);
        _segmentDurationMs = CalculateSegmentDuration(segment, _segmentStart, _segmentEnd);
        _segmentElapsedMs = 0f;
        _waitElapsedMs = 0f;

        // A null, zero or negative wait skips the waiting state, and OnDepart fires right away.
        if ((segment.WaitMsAtStart ?? 0f) > 0f)
        {
            _state = PathMovementState.WaitingAtStart;
        }
        else
        {
            StartMoving(segment);
        }
    }

    /// <summary>
    /// OnDepart fires only after the state is already Moving, so a callback that reads State sees
    /// the movement as started.
    /// </summary>
    private void StartMoving(PathSegmentData segment)
    {
        _state = PathMovementState.Moving;
        if (segment.OnDepart != null && !string.IsNullOrEmpty(segment.OnDepart.TriggerId))
        {
            _onTriggerFire?.Invoke(segment.OnDepart.TriggerId);
        }
    }

    /// <summary>
    /// Time left over past the wait is not carried into the move. Movement starts at zero elapsed
    /// time on the next Update.
    /// </summary>
    private void UpdateWaitAtStart(float deltaMs)
    {
        PathSegmentData segment = _pathData.Segments[_currentSegmentIndex];
        float waitMs = segment.WaitMsAtStart ?? 0f;
        _waitElapsedMs += deltaMs;

        if (_waitElapsedMs >= waitMs)
        {
            StartMoving(segment);
        }
    }

    /// <summary>
    /// Elapsed time is converted to a 0–1 progress value, passed through the easing named by the
    /// segment or the path default ("Linear" if neither is set), and used to interpolate between
    /// the resolved endpoints.
    /// </summary>
    private void UpdateMoving(float deltaMs)
    {
        PathSegmentData segment = _pathData.Segments[_currentSegmentIndex];
        _segmentElapsedMs += deltaMs;

        // For example, a 2000 ms segment at 500 ms elapsed gives 0.25. A zero or negative duration
        // gives 1, so the segment completes in the same Update.
        float rawProgress = _segmentDurationMs > 0f ? Math.Clamp(_segmentElapsedMs / _segmentDurationMs, 0f, 1f) : 1f;
        float posEasing = Easing.Apply(segment.PosEasing ?? _pathData.DefaultPosEasing ?? "Linear", rawProgress);

        if (_segmentStart.RoomId == _segmentEnd.RoomId)
        {
            // Same room - lerp in local space
            Position = Vector2.Lerp(_segmentStart.Position, _segmentEnd.Position, posEasing);
        }
        else
        {
            // Cross-room - lerp in global space
            Vector2 globalA = ToGlobal(_segmentStart);
            Vector2 globalB = ToGlobal(_segmentEnd);
            Vector2 globalCurrent = Vector2.Lerp(globalA, globalB, posEasing);

            // Convert back to room-local and handle room change
            ResolvedPathPoint converted = FromGlobal(globalCurrent);
            Position = new Vector2(converted.X, converted.Y);
            if (converted.RoomId != RoomId)
            {
                RoomId = converted.RoomId;
                _onRoomChange?.Invoke(RoomId);
            }
        }

        // This is compared with the raw elapsed time, not the eased value. CompleteSegment then
        // snaps the position exactly to the endpoint.
        if (_segmentElapsedMs >= _segmentDurationMs)
        {
            CompleteSegment();
        }
    }

    /// <summary>
    /// The position snaps to the end point and the room is corrected before OnArrive fires, so the
    /// callback sees the final location. The target check runs before the end wait, so reaching a
    /// target skips WaitMsAtEnd. It also clears _started, which leaves Resume with no effect
    /// afterwards.
    /// </summary>
    private void CompleteSegment()
    {
        PathSegmentData segment = _pathData.Segments[_currentSegmentIndex];
        Position = _segmentEnd.Position;

        // Update RoomId if needed
        if (_segmentEnd.RoomId != RoomId)
        {
            RoomId = _segmentEnd.RoomId;
            _onRoomChange?.Invoke(RoomId);
        }

        if (segment.OnArrive != null && !string.IsNullOrEmpty(segment.OnArrive.TriggerId))
        {
            _onTriggerFire?.Invoke(segment.OnArrive.TriggerId);
        }

        // Check if we reached the target checkpoint
        if (_movingToTarget && _currentSegmentIndex == _targetSegmentIndex)
        {
            _movingToTarget = false;
            _targetCheckpointId = null;
            _targetSegmentIndex = -1;
            _state = PathMovementState.Idle;
            _started = false;
            return;
        }

        if ((segment.WaitMsAtEnd ?? 0f) > 0f)
        {
            _waitElapsedMs = 0f;
            _state = PathMovementState.WaitingAtEnd;
        }
        else
        {
            AdvanceToNextSegment();
        }
    }

    private void UpdateWaitAtEnd(float deltaMs)
    {
        PathSegmentData segment = _pathData.Segments[_currentSegmentIndex];
        float waitMs = segment.WaitMsAtEnd ?? 0f;
        _waitElapsedMs += deltaMs;

        if (_waitElapsedMs >= waitMs)
        {
            AdvanceToNextSegment();
        }
    }

    /// <summary>
    /// A negative Loop repeats forever, and zero runs the path once. A positive N gives N passes in
    /// total. For example, with Loop = 2 the count becomes 1 after the first pass (1 &lt; 2, so
    /// restart), then 2 after the second, which ends the path.
    /// </summary>
    private void AdvanceToNextSegment()
    {
        int next = _currentSegmentIndex + 1;
        if (next >= _pathData.Segments.Count)
        {
            _loopsCompleted++;
            if (_pathData.Loop < 0 || (_pathData.Loop > 0 && _loopsCompleted < _pathData.Loop))
            {
                BeginSegment(0);
            }
            else
            {
                _state = PathMovementState.Completed;
            }
            return;
        }

        BeginSegment(next);
    }

    /// <summary>
    /// Moves the current index to the target segment, provided the index is valid. Start then
    /// begins that segment.
    /// </summary>
    private void DeterminePathToTarget()
    {
        if (_targetSegmentIndex < 0 || _targetSegmentIndex >= _pathData.Segments.Count)
        {
            return;
        }

        // Start from the segment that ends at target checkpoint
        _currentSegmentIndex = _targetSegmentIndex;
    }

    /// <summary>
    /// A checkpoint reference found in the dictionary supplies its room and coordinates. Otherwise
    /// the literal fields are used, and any null field falls back to the current RoomId or
    /// Position, so an unknown checkpoint id resolves to where the object stands.
    /// </summary>
    private ResolvedPathPoint ResolvePoint(PathPointData point)
    {
        if (point.IsCheckpointRef && _checkpoints.TryGetValue(point.CheckpointId!, out CheckpointData? checkpoint))
        {
            return new ResolvedPathPoint
            {
                RoomId = checkpoint.RoomId,
                X = checkpoint.X,
                Y = checkpoint.Y
            };
        }

        // Literal position
        return new ResolvedPathPoint
        {
            RoomId = point.RoomId ?? RoomId,
            X = point.X ?? Position.X,
            Y = point.Y ?? Position.Y
        };
    }

    /// <summary>
    /// DurationMs takes priority over Speed. Speed is treated as distance per second, so a distance
    /// of 100 at speed 50 gives 2000 ms. A non-positive speed, or neither field set, gives 1000 ms.
    /// </summary>
    private float CalculateSegmentDuration(PathSegmentData segment, ResolvedPathPoint start, ResolvedPathPoint end)
    {
        if (segment.DurationMs != null)
        {
            return segment.DurationMs.Value;
        }

        if (segment.Speed != null)
        {
            if (segment.Speed.Value <= 0f) return 1000f; // Avoid division by zero

            float distance;
            if (start.RoomId == end.RoomId)
            {
                distance = Vector2.Distance(start.Position, end.Position);
            }
            else
            {
                // Cross-room distance in global space
                Vector2 globalStart = ToGlobal(start);
                Vector2 globalEnd = ToGlobal(end);
                distance = Vector2.Distance(globalStart, globalEnd);
            }
            return (distance / segment.Speed.Value) * 1000f;
        }

        return 1000f; // Fallback
    }

    /// <summary>
    /// Returns null unless the frame type is "path" (case-insensitive) and at least one segment
    /// parsed successfully. The room size and grid defaults are used only when the caller passes
    /// none.
    /// </summary>
    public static PathMovementController? TryCreateFromMovementFrame(
        MovementFrameData frame,
        IReadOnlyDictionary<string, CheckpointData> checkpoints,
        Vector2 initialPosition,
        int initialRoomId,
        float roomWidth = 454f,
        float roomHeight = 190f,
        int roomGridWidth = 256,
        Action<string>? onTriggerFire = null,
        Action<int>? onRoomChange = null)
    {
        Log($"[PathMovementController] TryCreateFromMovementFrame: frame.Type='{frame.Type}'");
        if (!string.Equals(frame.Type, "path", StringComparison.OrdinalIgnoreCase))
        {
            Log($"[PathMovementController] Type is not 'path', skipping");
            return null;
        }

        Log($"[PathMovementController] Checkpoints available: {checkpoints.Count}");
        foreach (var kvp in checkpoints)
        {
            Log($"[PathMovementController]   - {kvp.Key}: room={kvp.Value.RoomId}, x={kvp.Value.X}, y={kvp.Value.Y}");
        }

        // Parse path movement from variables (case-insensitive)
        PathMovementFrameData? pathData = ParsePathMovementFrame(frame);
        if (pathData == null || pathData.Segments.Count == 0)
        {
            Log($"[PathMovementController] Failed to parse path data or no segments");
            return null;
        }

        Log($"[PathMovementController] Parsed {pathData.Segments.Count} segments, startMode={pathData.StartMode}");
        return new PathMovementController(pathData, checkpoints, initialPosition, initialRoomId, roomWidth, roomHeight, roomGridWidth, onTriggerFire, onRoomChange);
    }

    /// <summary>
    /// Room ids are laid out row-major, _roomGridWidth rooms per row. For example, with a grid
    /// width of 256, room 257 is column 1, row 1, so the local point (x, y) becomes (roomWidth + x,
    /// roomHeight + y).
    /// </summary>
    private Vector2 ToGlobal(ResolvedPathPoint point)
    {
        int roomX = point.RoomId % _roomGridWidth;
        int roomY = point.RoomId / _roomGridWidth;
        return new Vector2(roomX * _roomWidth + point.X, roomY * _roomHeight + point.Y);
    }

    /// <summary>
    /// This is the inverse of ToGlobal. Floor sends negative coordinates to negative columns or
    /// rows rather than to column 0. For example, x = 500 with a room width of 454 gives column 1
    /// and local x = 46.
    /// </summary>
    private ResolvedPathPoint FromGlobal(Vector2 global)
    {
        int roomX = (int)MathF.Floor(global.X / _roomWidth);
        int roomY = (int)MathF.Floor(global.Y / _roomHeight);
        float localX = global.X - roomX * _roomWidth;
        float localY = global.Y - roomY * _roomHeight;
        int roomId = roomY * _roomGridWidth + roomX;
        return new ResolvedPathPoint { RoomId = roomId, X = localX, Y = localY };
    }

    /// <summary>
    /// Always returns an object, though its segment list may be empty. Values that are missing or
    /// of the wrong JSON kind leave the object's defaults in place, and segments that fail
    /// ParseSegment are dropped.
    /// </summary>
    private static PathMovementFrameData? ParsePathMovementFrame(MovementFrameData frame)
    {
        var result = new PathMovementFrameData();

        Log($"[PathMovementController] Variables keys: {string.Join(", ", frame.Variables.Keys)}");

        // Parse startMode
        if (TryGetVariable(frame.Variables, "startMode", out JsonElement startModeElement) 
            && startModeElement.ValueKind == JsonValueKind.String)
        {
            result.StartMode = startModeElement.GetString() ?? "idle";
        }

        // Parse loop
        if (TryGetVariable(frame.Variables, "loop", out JsonElement loopElement) 
            && loopElement.ValueKind == JsonValueKind.Number)
        {
            result.Loop = loopElement.GetInt32();
        }
        else if (TryGetVariable(frame.Variables, "loop", out loopElement))
        {
            // Check for boolean true
            if (loopElement.ValueKind == JsonValueKind.True)
            {
                result.Loop = -1;
            }
            else if (loopElement.ValueKind == JsonValueKind.False)
            {
                result.Loop = 0;
            }
        }

        // Parse defaultPosEasing
        if (TryGetVariable(frame.Variables, "defaultPosEasing", out JsonElement defaultPosEasingElement) 
            && defaultPosEasingElement.ValueKind == JsonValueKind.String)
        {
            result.DefaultPosEasing = defaultPosEasingElement.GetString();
        }

        // Parse defaultSpeedEasing
        if (TryGetVariable(frame.Variables, "defaultSpeedEasing", out JsonElement defaultSpeedEasingElement) 
            && defaultSpeedEasingElement.ValueKind == JsonValueKind.String)
        {
            result.DefaultSpeedEasing = defaultSpeedEasingElement.GetString();
        }

        // Parse segments
        if (TryGetVariable(frame.Variables, "segments", out JsonElement segmentsElement) 
            && segmentsElement.ValueKind == JsonValueKind.Array)
        {
            Log($"[PathMovementController] Found segments array with {segmentsElement.GetArrayLength()} items");
            foreach (var segmentElement in segmentsElement.EnumerateArray())
            {
                PathSegmentData? segment = ParseSegment(segmentElement);
                if (segment != null)
                {
                    result.Segments.Add(segment);
                }
            }
        }
        else
        {
            Log($"[PathMovementController] segments not found or not an array");
        }

        return result;
    }

    /// <summary>
    /// Keys are matched exactly first. Otherwise the first key that matches case-insensitively in
    /// dictionary enumeration order is used.
    /// </summary>
    private static bool TryGetVariable(Dictionary<string, JsonElement> variables, string key, out JsonElement value)
    {
        // Try exact match first
        if (variables.TryGetValue(key, out value))
        {
            return true;
        }
        // Try case-insensitive match
        foreach (var kvp in variables)
        {
            if (string.Equals(kvp.Key, key, StringComparison.OrdinalIgnoreCase))
            {
                value = kvp.Value;
                return true;
            }
        }
        value = default;
        return false;
    }

    /// <summary>
    /// Returns null only for non-object elements. Property names inside a segment are matched
    /// case-sensitively, unlike the top-level variables. A trigger is kept only when triggerId is a
    /// string.
    /// </summary>
    private static PathSegmentData? ParseSegment(JsonElement el)
    {
        if (el.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        var segment = new PathSegmentData();

        // Parse from
        if (el.TryGetProperty("from", out JsonElement fromEl))
        {
            segment.From = ParsePathPoint(fromEl);
        }

        // Parse to
        if (el.TryGetProperty("to", out JsonElement toEl))
        {
            segment.To = ParsePathPoint(toEl);
        }

        // Parse speed
        if (el.TryGetProperty("speed", out JsonElement speedEl) && speedEl.ValueKind == JsonValueKind.Number)
        {
            segment.Speed = (float)speedEl.GetDouble();
        }

        // Parse durationMs
        if (el.TryGetProperty("durationMs", out JsonElement durationEl) && durationEl.ValueKind == JsonValueKind.Number)
        {
            segment.DurationMs = (float)durationEl.GetDouble();
        }

        // Parse posEasing
        if (el.TryGetProperty("posEasing", out JsonElement posEasingEl) && posEasingEl.ValueKind == JsonValueKind.String)
        {
            segment.PosEasing = posEasingEl.GetString();
        }

        // Parse speedEasing
        if (el.TryGetProperty("speedEasing", out JsonElement speedEasingEl) && speedEasingEl.ValueKind == JsonValueKind.String)
        {
            segment.SpeedEasing = speedEasingEl.GetString();
        }

        // Parse waitMsAtStart
        if (el.TryGetProperty("waitMsAtStart", out JsonElement waitStartEl) && waitStartEl.ValueKind == JsonValueKind.Number)
        {
            segment.WaitMsAtStart = (float)waitStartEl.GetDouble();
        }

        // Parse waitMsAtEnd
        if (el.TryGetProperty("waitMsAtEnd", out JsonElement waitEndEl) && waitEndEl.ValueKind == JsonValueKind.Number)
        {
            segment.WaitMsAtEnd = (float)waitEndEl.GetDouble();
        }

        // Parse onDepart
        if (el.TryGetProperty("onDepart", out JsonElement onDepartEl) && onDepartEl.ValueKind == JsonValueKind.Object)
        {
            if (onDepartEl.TryGetProperty("triggerId", out JsonElement triggerIdEl) 
                && triggerIdEl.ValueKind == JsonValueKind.String)
            {
                segment.OnDepart = new PathTriggerRefData { TriggerId = triggerIdEl.GetString() ?? string.Empty };
            }
        }

        // Parse onArrive
        if (el.TryGetProperty("onArrive", out JsonElement onArriveEl) && onArriveEl.ValueKind == JsonValueKind.Object)
        {
            if (onArriveEl.TryGetProperty("triggerId", out JsonElement triggerIdEl) 
                && triggerIdEl.ValueKind == JsonValueKind.String)
            {
                segment.OnArrive = new PathTriggerRefData { TriggerId = triggerIdEl.GetString() ?? string.Empty };
            }
        }

        return segment;
    }

    /// <summary>
    /// A string is read as a checkpoint id and an object as literal coordinates. Any other JSON
    /// kind yields a point with no fields set, which ResolvePoint then fills from the current room
    /// and position.
    /// </summary>
    private static PathPointData ParsePathPoint(JsonElement el)
    {
        var point = new PathPointData();

        // String - checkpoint reference
        if (el.ValueKind == JsonValueKind.String)
        {
            point.CheckpointId = el.GetString();
        }
        // Object - literal coordinates
        else if (el.ValueKind == JsonValueKind.Object)
        {
            if (el.TryGetProperty("roomId", out JsonElement roomIdEl) && roomIdEl.ValueKind == JsonValueKind.Number)
            {
                point.RoomId = roomIdEl.GetInt32();
            }
            if (el.TryGetProperty("x", out JsonElement xEl) && xEl.ValueKind == JsonValueKind.Number)
            {
                point.X = (float)xEl.GetDouble();
            }
            if (el.TryGetProperty("y", out JsonElement yEl) && yEl.ValueKind == JsonValueKind.Number)
            {
                point.Y = (float)yEl.GetDouble();
            }
        }

        return point;
    }
}
