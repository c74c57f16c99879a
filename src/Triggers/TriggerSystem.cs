/*
 * Runs data-driven triggers: each trigger pairs events with conditions and an ordered action list.
 * Game code reports one-off events through the On* methods, and Update polls state-based events
 * such as timers, rectangles, proximity, held items, keys, input actions and entity contact. A
 * fired trigger passes TargetMatches (target id and room) and ConditionsMet, then starts an
 * ActionSequence. That sequence runs at once until an action waits, then resumes on later Update
 * calls. Edge detection per trigger lives in _states, and numeric tile changes can be eased over
 * time through _activeTileTweens.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Selvador.Core;
using Selvador.Data;
using Selvador.Entities;
using Selvador.Input;
using Selvador.Player;
using Selvador.UI;
using Selvador.World;
using Selvador.DialogueBubbles;
using Selvador.Audio;

namespace Selvador.Triggers;

/// <summary>
/// Single owner of all trigger runtime state; every fire path ends in ExecuteActions, so sequences,
/// waits and tile tweens are handled in one place regardless of which event caused them.
/// </summary>
public sealed class TriggerSystem
{
    /// <summary>
    /// Cursor over one trigger's action list plus the wait flags that pause it; UpdateSequence
    /// checks the flags in a fixed order and returns while any of them is still set.
    /// </summary>
    private sealed class ActionSequence
    {
        public List<TriggerActionData> Actions { get; }
        public TriggerContext Context { get; }
        /// <summary>
        /// Position of the next action to run; the UpdateSequence loop advances it after Advance
        /// results, while actions that return Wait advance it themselves so the sequence resumes
        /// after them.
        /// </summary>
        public int Index;
        /// <summary>
        /// Index just after the most recent loop_start; it starts at 0, so a loop action with no
        /// preceding loop_start jumps back to the first action.
        /// </summary>
        public int LoopIndex;
        /// <summary>
        /// Seconds left to pause, counted down by the frame delta before any other wait flag is
        /// checked.
        /// </summary>
        public float WaitSeconds;
        public bool WaitForFilmDown;
        public bool WaitForFilmUp;
        public bool WaitForPresentation;
        public bool WaitForDemo;
        public bool WaitForDialogue;
        public bool WaitForPlayback;
        /// <summary>
        /// Set once Index passes the last action; UpdateSequences removes completed sequences from
        /// the active list.
        /// </summary>
        public bool Completed;

        public ActionSequence(List<TriggerActionData> actions, TriggerContext context)
        {
            Actions = actions;
            Context = context;
            Index = 0;
            LoopIndex = 0;
        }
    }

    /// <summary>
    /// What each polled event saw on the previous poll, so enter, exit, approach and item events
    /// fire on a change rather than every frame.
    /// </summary>
    private sealed class TriggerRuntimeState
    {
        public bool InRect;
        /// <summary>
        /// on_exit_rectangle keeps its own previous value, so a trigger with both enter and exit
        /// events compares each against its own last poll instead of one overwriting the other.
        /// </summary>
        public bool InRectExit;
        public bool InProximity;
        public bool HadItem;
        public bool TimerActive;
        public bool TimerCompleted;
        public float TimerRemaining;
        /// <summary>
        /// Latched after a successful entity_touches_entity fire; only enabling the trigger again
        /// clears it, so that event fires once.
        /// </summary>
        public bool EntityTouchFired;
    }

    /// <summary>
    /// Linear ease of one numeric tile attribute from StartValue to TargetValue over
    /// DurationSeconds, stepped in UpdateTileAttributeTweens.
    /// </summary>
    private sealed class TileAttributeTween
    {
        public TileAttributeTween(Room room, TileInstance tile, string attributePath, float startValue, float targetValue, float durationSeconds)
        {
            Room = room;
            Tile = tile;
            AttributePath = attributePath;
            StartValue = startValue;
            TargetValue = targetValue;
            // Keeps the division in UpdateTileAttributeTweens finite; a duration of 0 becomes
            // 0.0001 s, so the tween reaches its target on the next update.
            DurationSeconds = Math.Max(0.0001f, durationSeconds);
            Elapsed = 0f;
        }

        public Room Room { get; }
        public TileInstance Tile { get; }
        public string AttributePath { get; }
        public float StartValue { get; }
        public float TargetValue { get; }
        public float DurationSeconds { get; }
        public float Elapsed { get; set; }
    }

    /// <summary>
    /// Describes what an event is about (room, entity, target id, dialogue, item, rectangle); it is
    /// a readonly struct, so TryFireTrigger builds a new one when it needs a richer context.
    /// </summary>
    private readonly struct TriggerContext
    {
        public TriggerContext(
            int roomId,
            Entity? entity = null,
            string targetEntityId = "",
            string? dialogueId = null,
            string itemId = "",
            Rectangle? rect = null)
        {
            RoomId = roomId;
            Entity = entity;
            // TargetEntityId and ItemId are never null, so the IsNullOrWhiteSpace and
            // string.Equals checks later on never see null for them.
            TargetEntityId = targetEntityId ?? string.Empty;
            DialogueId = dialogueId;
            ItemId = itemId ?? string.Empty;
            Rect = rect;
        }

        public int RoomId { get; }
        public Entity? Entity { get; }
        public string TargetEntityId { get; }
        public string? DialogueId { get; }
        public string ItemId { get; }
        public Rectangle? Rect { get; }
    }

    /// <summary>
    /// Advance lets the loop move to the next action in the same call; Wait means the action
    /// already moved Index and set a wait; Break leaves Index as the action set it and stops for
    /// this call; StopAll cancels every sequence.
    /// </summary>
    private enum SequenceActionResult
    {
        Advance,
        Wait,
        Break,
        StopAll
    }

    private readonly TriggerSetData _set;
    private readonly WorldManager _world;
    private readonly Player.Player _player;
    private readonly InventoryModel _inventory;
    private readonly DialogueSystem _dialogue;
    private readonly BubbleDialogueSystem _bubbleDialogue;
    private readonly FlagMemory _flags;
    private readonly InputManager _input;
    private readonly SoundManager _soundManager;
    private readonly ITriggerActionHandler _handler;
    /// <summary>
    /// Deferred cancel flag; UpdateSequences clears the list only after its loop, so the list is
    /// not emptied while it is being walked.
    /// </summary>
    private bool _clearSequencesRequested;

    /// <summary>
    /// Per-trigger edge state, keyed by trigger Id, or by the trigger's hash code when it has no Id
    /// (see GetState).
    /// </summary>
    private readonly Dictionary<string, TriggerRuntimeState> _states = new();
    private readonly List<ActionSequence> _activeSequences = new();
    private readonly List<TileAttributeTween> _activeTileTweens = new();
    /// <summary>
    /// These three flags make each game-level event fire at most once per TriggerSystem instance,
    /// even if the caller reports it repeatedly.
    /// </summary>
    private bool _gameLoadFired;
    private bool _gameStartFired;
    private bool _gameOverFired;

    public TriggerSystem(
        TriggerSetData set,
        WorldManager world,
        Player.Player player,
        InventoryModel inventory,
        DialogueSystem dialogue,
        BubbleDialogueSystem bubbleDialogue,
        FlagMemory flags,
        InputManager input,
        SoundManager soundManager,
        ITriggerActionHandler handler)
    {
        _set = set;
        _world = world;
        _player = player;
        _inventory = inventory;
        _dialogue = dialogue;
        _bubbleDialogue = bubbleDialogue;
        _flags = flags;
        _input = input;
        _soundManager = soundManager;
        _handler = handler;
        // Events are normalized once here; Update and FireEvent then walk trigger.Events every
        // frame without normalizing again.
        foreach (TriggerData trigger in _set.Triggers)
        {
            trigger.NormalizeEvents();
        }
    }

    public void OnGameLoad()
    {
        if (_gameLoadFired)
        {
            return;
        }

        _gameLoadFired = true;
        FireEvent("on_game_load", new TriggerContext(_world.CurrentRoomId));
    }

    public void OnGameStart()
    {
        if (_gameStartFired)
        {
            return;
        }

        _gameStartFired = true;
        FireEvent("on_game_start", new TriggerContext(_world.CurrentRoomId));
    }

    public void OnGameOver()
    {
        if (_gameOverFired)
        {
            return;
        }

        _gameOverFired = true;
        FireEvent("on_game_over", new TriggerContext(_world.CurrentRoomId));
    }

    /// <summary>
    /// Called once per death. A death with no life left to respawn with (the game respawns only
    /// while Lives &gt; 1) ends the game and fires on_game_over.
    /// </summary>
    public void OnPlayerDeath()
    {
        // Lives of 1 or less means this death ends the game; OnGameOver's own flag keeps
        // on_game_over from firing twice.
        if (_player.Lives <= 1)
        {
            OnGameOver();
        }
    }

    /// <summary>
    /// Running sequences and tile tweens advance first, then the polled events are checked. A
    /// trigger fired during polling runs its first actions inside StartSequence, and only gets the
    /// frame delta from the next Update on.
    /// </summary>
    public void Update(GameTime gameTime)
    {
        float dt = (float)gameTime.ElapsedGameTime.TotalSeconds;
        UpdateSequences(dt);
        UpdateTileAttributeTweens(dt);

        foreach (TriggerData trigger in _set.Triggers)
        {
            if (!trigger.Enabled)
            {
                continue;
            }

            foreach (TriggerEventData trig in trigger.Events)
            {
                // Normalize trims, lowercases and turns spaces into underscores, so "On Timer End"
                // in data matches "on_timer_end".
                string type = Normalize(trig.TriggerEvent);
                // Event types that are not listed here, such as on_enter_room or action_entity,
                // are never polled; they only fire when game code calls the matching On* method,
                // which goes through FireEvent.
                switch (type)
                {
                    case "on_timer_end":
                        UpdateTimer(trigger, dt);
                        break;
                    case "touches_rectangle":
                    case "on_enter_rectangle":
                    case "on_exit_rectangle":
                        UpdateRectangleTrigger(trigger, trig);
                        break;
                    case "approach_entity":
                        UpdateApproachTrigger(trigger, trig);
                        break;
                    case "player_has_item":
                        UpdatePlayerHasItemTrigger(trigger, trig);
                        break;
                    case "on_key_press":
                        UpdateKeyPressTrigger(trigger, trig);
                        break;
                    case "on_input_action":
                        UpdateInputActionTrigger(trigger, trig);
                        break;
                    case "entity_touches_entity":
                        UpdateEntityTouchesEntityTrigger(trigger, trig);
                        break;
                }
            }
        }
    }

    /// <summary>
    /// Triggers attached to the entity take precedence; the event-based action_entity triggers are
    /// tried only when none of them fired. The result tells the caller whether any trigger handled
    /// the interaction.
    /// </summary>
    public bool OnActionEntity(Entity entity)
    {
        var ctx = new TriggerContext(_world.CurrentRoomId, entity);
        if (FireAttachedEntityTriggers(entity, ctx))
        {
            return true;
        }
        return FireEvent("action_entity", ctx);
    }

    public void OnEnterRoom(int roomId)
    {
        FireEvent("on_enter_room", new TriggerContext(roomId));
    }

    public void OnExitRoom(int roomId)
    {
        FireEvent("on_exit_room", new TriggerContext(roomId));
    }

    public void OnDialogueStart(string ownerId, string dialogueId)
    {
        var ctx = new TriggerContext(_world.CurrentRoomId, dialogueId: dialogueId, targetEntityId: ownerId);
        FireEvent("on_dialogue_start", ctx);
    }

    public void OnDialogueEnd(string ownerId, string dialogueId)
    {
        var ctx = new TriggerContext(_world.CurrentRoomId, dialogueId: dialogueId, targetEntityId: ownerId);
        FireEvent("on_dialogue_end", ctx);
    }

    public void OnPlayerGetsItem(ItemEntity item)
    {
        // The item id goes into both TargetEntityId and ItemId, so an event target naming the item
        // matches, and player_has_item conditions with an empty value fall back to this item.
        var ctx = new TriggerContext(_world.CurrentRoomId, targetEntityId: item.Id, itemId: item.Id);
        FireEvent("player_gets_item", ctx);
    }

    public void OnPlayerLosesItem(ItemEntity item)
    {
        var ctx = new TriggerContext(_world.CurrentRoomId, targetEntityId: item.Id, itemId: item.Id);
        FireEvent("player_loses_item", ctx);
    }

    /// <summary>
    /// One-shot countdown. Example with TimerSeconds 2 and dt 0.5: the first call loads 2 and
    /// subtracts to 1.5, then 1.0, 0.5, and the fourth call reaches 0 and fires. A TimerSeconds of
    /// 0 or less fires on the first call. The timer is marked completed even when conditions reject
    /// the fire, and only enabling the trigger again restarts it.
    /// </summary>
    private void UpdateTimer(TriggerData trigger, float dt)
    {
        var state = GetState(trigger);
        if (state.TimerCompleted)
        {
            return;
        }

        if (!state.TimerActive)
        {
            state.TimerRemaining = trigger.TimerSeconds;
            state.TimerActive = true;
        }

        if (state.TimerRemaining <= 0f)
        {
            // Timers fire with skipEventTargetCheck, so any target id on the event is ignored; the
            // trigger's conditions still apply.
            TryFireTrigger(trigger, new TriggerContext(_world.CurrentRoomId), null, skipEventTargetCheck: true);
            state.TimerActive = false;
            state.TimerCompleted = true;
            state.TimerRemaining = 0f;
            return;
        }

        if (state.TimerRemaining > 0f)
        {
            state.TimerRemaining -= dt;
            if (state.TimerRemaining <= 0f)
            {
                TryFireTrigger(trigger, new TriggerContext(_world.CurrentRoomId), null, skipEventTargetCheck: true);
                state.TimerActive = false;
                state.TimerCompleted = true;
                state.TimerRemaining = 0f;
            }
        }
    }

    /// <summary>
    /// Handles three rectangle events. touches_rectangle fires on every poll while the player
    /// overlaps, so each frame starts a new sequence. on_enter_rectangle and on_exit_rectangle fire
    /// only on the frame the overlap starts or ends.
    /// </summary>
    private void UpdateRectangleTrigger(TriggerData trigger, TriggerEventData triggerEvent)
    {
        if (trigger.Rect == null)
        {
            return;
        }

        // A negative trigger RoomId means the rectangle is checked in every room; otherwise it is
        // only checked while that room is current.
        if (trigger.RoomId >= 0 && _world.CurrentRoomId != trigger.RoomId)
        {
            return;
        }

        // Rebuilds the rectangle from the trigger data on each poll and passes it in the context,
        // so actions can see which area fired.
        var rect = new Rectangle(trigger.Rect.X, trigger.Rect.Y, trigger.Rect.W, trigger.Rect.H);
        bool inRect = _player.Hitbox.Intersects(rect);
        var state = GetState(trigger);
        var ctx = new TriggerContext(_world.CurrentRoomId, rect: rect);
        string type = Normalize(triggerEvent.TriggerEvent);

        if (type == "touches_rectangle")
        {
            if (inRect)
            {
                TryFireTrigger(trigger, ctx, triggerEvent);
            }

            state.InRect = inRect;
            return;
        }

        // Each event reads the previous value it owns: exit reads InRectExit, and enter reads
        // InRect, which touches_rectangle also writes.
        bool wasInRect = type == "on_exit_rectangle" ? state.InRectExit : state.InRect;
        if (!wasInRect && inRect && type == "on_enter_rectangle")
        {
            TryFireTrigger(trigger, ctx, triggerEvent);
        }
        else if (wasInRect && !inRect && type == "on_exit_rectangle")
        {
            TryFireTrigger(trigger, ctx, triggerEvent);
        }

        if (type == "on_exit_rectangle")
        {
            state.InRectExit = inRect;
        }
        else
        {
            state.InRect = inRect;
        }
    }

    /// <summary>
    /// Fires once each time the player comes within range of the target entity. Leaving range
    /// resets InProximity, so the player can walk away and come back to fire it again. The target
    /// must be in the current room.
    /// </summary>
    private void UpdateApproachTrigger(TriggerData trigger, TriggerEventData triggerEvent)
    {
        if (string.IsNullOrWhiteSpace(triggerEvent.TargetEntityId))
        {
            return;
        }

        Entity? target = _world.FindEntityById(triggerEvent.TargetEntityId);
        if (target == null)
        {
            return;
        }

        int roomId = _world.CurrentRoomId;
        if (target.RoomId != roomId)
        {
            return;
        }

        Rectangle playerHit = _player.Hitbox;
        // Inflate grows each side by 10 pixels; a 16x32 hitbox at (100,100) becomes 36x52 at
        // (90,90).
        playerHit.Inflate(10, 10);
        bool inRange = playerHit.Intersects(target.Bounds);
        var state = GetState(trigger);

        if (!state.InProximity && inRange)
        {
            TryFireTrigger(trigger, new TriggerContext(roomId, target), triggerEvent);
        }

        state.InProximity = inRange;
    }

    /// <summary>
    /// One-shot contact check between two named entities, which must share a room and both be
    /// visible. EntityTouchFired is set only when the fire succeeds, so if conditions reject it,
    /// the check is retried each frame while they overlap.
    /// </summary>
    private void UpdateEntityTouchesEntityTrigger(TriggerData trigger, TriggerEventData triggerEvent)
    {
        string sourceId = triggerEvent.EntityId ?? string.Empty;
        string targetId = triggerEvent.TargetEntityId ?? string.Empty;
        if (string.IsNullOrWhiteSpace(sourceId) || string.IsNullOrWhiteSpace(targetId))
        {
            return;
        }
        Entity? source = _world.FindEntityById(sourceId.Trim());
        Entity? target = _world.FindEntityById(targetId.Trim());
        if (source == null || target == null)
        {
            return;
        }

        if (source.RoomId != target.RoomId)
        {
            return;
        }

        if (!source.Visible || !target.Visible)
        {
            return;
        }

        if (!source.Bounds.Intersects(target.Bounds))
        {
            return;
        }

        var state = GetState(trigger);
        if (state.EntityTouchFired)
        {
            return;
        }

        // The untrimmed target id goes into the context, so TargetMatches compares the event's
        // TargetEntityId with that same string.
        var ctx = new TriggerContext(source.RoomId, source, targetId);
        state.EntityTouchFired = TryFireTrigger(trigger, ctx, triggerEvent);
    }

    /// <summary>
    /// The event's TargetEntityId holds the item id. It fires when the item appears in the
    /// inventory. HadItem starts false, so an item already held fires on the first poll.
    /// </summary>
    private void UpdatePlayerHasItemTrigger(TriggerData trigger, TriggerEventData triggerEvent)
    {
        string? itemId = triggerEvent.TargetEntityId;
        if (string.IsNullOrWhiteSpace(itemId))
        {
            return;
        }

        bool hasItem = _inventory.HasItem(itemId);
        var state = GetState(trigger);

        if (!state.HadItem && hasItem)
        {
            var ctx = new TriggerContext(_world.CurrentRoomId, targetEntityId: itemId, itemId: itemId);
            TryFireTrigger(trigger, ctx, triggerEvent);
        }

        state.HadItem = hasItem;
    }

    /// <summary>
    /// The key name is parsed from the event's TargetEntityId into the XNA Keys enum, ignoring
    /// case, so "space" becomes Keys.Space. IsKeyJustPressed limits this to one fire per press.
    /// </summary>
    private void UpdateKeyPressTrigger(TriggerData trigger, TriggerEventData triggerEvent)
    {
        string keyText = triggerEvent.TargetEntityId;
        if (string.IsNullOrWhiteSpace(keyText))
        {
            return;
        }

        if (!TryParseKey(keyText, out Keys key))
        {
            return;
        }

        if (_input.IsKeyJustPressed(key))
        {
            var ctx = new TriggerContext(_world.CurrentRoomId, targetEntityId: keyText);
            TryFireTrigger(trigger, ctx, triggerEvent);
        }
    }

    /// <summary>
    /// With no action named, the event fires for the first just-pressed action in InputAction
    /// declaration order, once per frame. Otherwise it fires only for the named action; "action" is
    /// an alias handled in TryParseInputAction.
    /// </summary>
    private void UpdateInputActionTrigger(TriggerData trigger, TriggerEventData triggerEvent)
    {
        string actionText = Normalize(triggerEvent.TargetEntityId);
        if (string.IsNullOrWhiteSpace(actionText))
        {
            foreach (InputAction candidateAction in Enum.GetValues<InputAction>())
            {
                if (!_input.JustPressed(candidateAction))
                {
                    continue;
                }

                // The event target is empty in this branch, so TargetMatches accepts this context;
                // the pressed action's name travels on as TargetEntityId for the actions.
                var anyContext = new TriggerContext(_world.CurrentRoomId, targetEntityId: candidateAction.ToString());
                TryFireTrigger(trigger, anyContext, triggerEvent);
                break;
            }
            return;
        }

        if (!TryParseInputAction(actionText, out InputAction action))
        {
            return;
        }

        if (_input.JustPressed(action))
        {
            var ctx = new TriggerContext(_world.CurrentRoomId, targetEntityId: action.ToString());
            TryFireTrigger(trigger, ctx, triggerEvent);
        }
    }

    /// <summary>
    /// Walks all enabled triggers. Within one trigger, the first event of eventType whose target
    /// and conditions pass fires it once, and the loop moves on to the next trigger. action_entity
    /// is the exception: the first trigger to fire ends the search. Unlike TryFireTrigger, this
    /// path hands the context to ExecuteActions unchanged, without filling in a target id.
    /// </summary>
    private bool FireEvent(string eventType, TriggerContext ctx)
    {
        bool firedAny = false;

        foreach (TriggerData trigger in _set.Triggers)
        {
            if (!trigger.Enabled)
            {
                continue;
            }

            foreach (TriggerEventData triggerEvent in trigger.Events)
            {
                // Callers pass eventType already lowercase, and the event side is normalized, so
                // the case-insensitive compare matches them.
                if (!string.Equals(Normalize(triggerEvent.TriggerEvent), eventType, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // action_entity events only fire when they name a target entity
                if (string.Equals(eventType, "action_entity", StringComparison.OrdinalIgnoreCase)
                    && string.IsNullOrWhiteSpace(triggerEvent.TargetEntityId))
                {
                    continue;
                }

                // All conditions are checked against the event's own context, so for example
                // room_id compares with the room being entered or left, not necessarily the
                // current room.
                if (TargetMatches(trigger, triggerEvent, ctx) && ConditionsMet(trigger, ctx))
                {
                    ExecuteActions(trigger, ctx);
                    firedAny = true;
                    if (!string.Equals(eventType, "action_entity", StringComparison.OrdinalIgnoreCase))
                    {
                        break;
                    }
                    else
                    {
                        // For action_entity, return true immediately after first match
                        return true;
                    }
                }
            }
        }

        return firedAny;
    }

    /// <summary>
    /// Attached ids are looked up case-insensitively, and duplicates or unknown ids are skipped.
    /// The first attached trigger that fires ends the loop. Event targets are skipped here, but the
    /// trigger's room and conditions still decide.
    /// </summary>
    private bool FireAttachedEntityTriggers(Entity entity, TriggerContext ctx)
    {
        if (entity.AttachedTriggerIds.Count == 0)
        {
            return false;
        }

        bool firedAny = false;
        foreach (string attachedId in entity.AttachedTriggerIds)
        {
            if (string.IsNullOrWhiteSpace(attachedId))
            {
                continue;
            }

            TriggerData? trigger = _set.Triggers.FirstOrDefault(t =>
                string.Equals(t.Id, attachedId, StringComparison.OrdinalIgnoreCase));
            if (trigger == null || !trigger.Enabled)
            {
                continue;
            }

            if (trigger.RoomId >= 0 && trigger.RoomId != ctx.RoomId)
            {
                continue;
            }

            if (!TryFireTrigger(trigger, ctx, skipEventTargetCheck: true))
            {
                continue;
            }

            firedAny = true;
            break;
        }

        return firedAny;
    }

    /// <summary>
    /// Fires a trigger by Id with a context for the current room. Event targets and the trigger's
    /// room are not checked, but Enabled and the conditions are.
    /// </summary>
    public void FireTriggerById(string triggerId)
    {
        if (string.IsNullOrWhiteSpace(triggerId))
        {
            return;
        }

        TriggerData? trigger = _set.Triggers.FirstOrDefault(t =>
            string.Equals(t.Id, triggerId, StringComparison.OrdinalIgnoreCase));
        if (trigger == null)
        {
            return;
        }

        TriggerContext ctx = new(_world.CurrentRoomId);
        TryFireTrigger(trigger, ctx, skipEventTargetCheck: true);
    }

    /// <summary>
    /// Central fire path for polled, attached and by-id triggers. It checks Enabled, then the
    /// target (unless skipped), then the conditions, and then starts the actions. Returns false
    /// when any check rejects the fire, true once a sequence has been started.
    /// </summary>
    private bool TryFireTrigger(TriggerData trigger, TriggerContext ctx, TriggerEventData? triggerEvent = null, bool skipEventTargetCheck = false)
    {
        if (!trigger.Enabled)
        {
            return false;
        }
        if (!skipEventTargetCheck)
        {
            if (triggerEvent != null)
            {
                if (!TargetMatches(trigger, triggerEvent, ctx))
                {
                    return false;
                }
            }
            else if (trigger.Events.Count > 0)
            {
                bool matches = false;
                foreach (TriggerEventData candidateEvent in trigger.Events)
                {
                    if (TargetMatches(trigger, candidateEvent, ctx))
                    {
                        matches = true;
                        break;
                    }
                }
                if (!matches)
                {
                    return false;
                }
            }
            else if (!TargetMatches(trigger, ctx))
            {
                return false;
            }
        }
        if (!ConditionsMet(trigger, ctx))
        {
            return false;
        }

        // When the context names no target, the actions get one: the context entity's Id if
        // present, else the first event's target id. Actions without an EntityId then resolve to
        // that through ResolveEntityId.
        TriggerContext actionContext = ctx;
        if (string.IsNullOrWhiteSpace(ctx.TargetEntityId))
        {
            if (ctx.Entity != null && !string.IsNullOrWhiteSpace(ctx.Entity.Id))
            {
                actionContext = new TriggerContext(
                    ctx.RoomId,
                    ctx.Entity,
                    ctx.Entity.Id,
                    ctx.DialogueId,
                    ctx.ItemId,
                    ctx.Rect);
            }
            else if (trigger.Events != null && trigger.Events.Count > 0)
            {
                string? eventTargetId = trigger.Events[0].TargetEntityId;
                if (!string.IsNullOrWhiteSpace(eventTargetId))
                {
                    actionContext = new TriggerContext(
                        ctx.RoomId,
                        ctx.Entity,
                        eventTargetId,
                        ctx.DialogueId,
                        ctx.ItemId,
                        ctx.Rect);
                }
            }
        }

        ExecuteActions(trigger, actionContext);
        return true;
    }

    /// <summary>
    /// An empty event target matches anything. Otherwise it must equal either the context's
    /// TargetEntityId or the context entity's Id, ignoring case. A non-negative trigger RoomId must
    /// also equal the context room.
    /// </summary>
    private bool TargetMatches(TriggerData trigger, TriggerEventData triggerEvent, TriggerContext ctx)
    {
        if (!string.IsNullOrWhiteSpace(triggerEvent.TargetEntityId) &&
            !string.Equals(triggerEvent.TargetEntityId, ctx.TargetEntityId, StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(triggerEvent.TargetEntityId, ctx.Entity?.Id, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (trigger.RoomId >= 0 && trigger.RoomId != ctx.RoomId)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Only the first event is consulted when the trigger has events; the trigger-level target is
    /// used only when the event list is empty.
    /// </summary>
    private bool TargetMatches(TriggerData trigger, TriggerContext ctx)
    {
        if (trigger.Events.Count > 0)
        {
            return TargetMatches(trigger, trigger.Events[0], ctx);
        }

        if (!string.IsNullOrWhiteSpace(trigger.TargetEntityId) &&
            !string.Equals(trigger.TargetEntityId, ctx.TargetEntityId, StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(trigger.TargetEntityId, ctx.Entity?.Id, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (trigger.RoomId >= 0 && trigger.RoomId != ctx.RoomId)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Every condition must pass. An empty or missing list passes, and an unknown condition type
    /// rejects the trigger, so a misspelled type disables it silently.
    /// </summary>
    private bool ConditionsMet(TriggerData trigger, TriggerContext ctx)
    {
        if (trigger.Conditions == null || trigger.Conditions.Count == 0)
        {
            return true;
        }

        foreach (TriggerConditionData condition in trigger.Conditions)
        {
            string type = Normalize(condition.Type);
            string value = condition.Value ?? string.Empty;

            switch (type)
            {
                // An empty value falls back to the context's ItemId, then its TargetEntityId; if
                // both are empty too, the item conditions pass without checking the inventory.
                case "player_has_item":
                    if (string.IsNullOrWhiteSpace(value))
                    {
                        value = string.IsNullOrWhiteSpace(ctx.ItemId) ? ctx.TargetEntityId : ctx.ItemId;
                    }
                    if (!string.IsNullOrWhiteSpace(value) && !_inventory.HasItem(value))
                    {
                        return false;
                    }
                    break;
                case "player_lacks_item":
                    if (string.IsNullOrWhiteSpace(value))
                    {
                        value = string.IsNullOrWhiteSpace(ctx.ItemId) ? ctx.TargetEntityId : ctx.ItemId;
                    }
                    if (!string.IsNullOrWhiteSpace(value) && _inventory.HasItem(value))
                    {
                        return false;
                    }
                    break;
                // DialogueId is a nullable string, so this picks the string overload; events
                // without a dialogue, such as room entry, fail this condition.
                case "dialogue_id":
                    if (!MatchesNumberOrString(ctx.DialogueId, value))
                    {
                        return false;
                    }
                    break;
                // Numeric text is compared as a number, so a value of "07" matches room 7.
                case "room_id":
                    if (!MatchesNumberOrString(ctx.RoomId, value))
                    {
                        return false;
                    }
                    break;
                // Needs an entity in the context, which only entity events such as action_entity
                // or approach_entity supply.
                case "entity_id":
                    if (ctx.Entity == null || !string.Equals(ctx.Entity.Id, value, StringComparison.OrdinalIgnoreCase))
                    {
                        return false;
                    }
                    break;
                // Only numeric flag ids work here; a non-numeric or empty value fails the
                // condition.
                case "flag_set":
                    if (!TryParseInt(value, out int idOnly) || !_flags.IsSet(idOnly))
                    {
                        return false;
                    }
                    break;
                // The flag id comes from EntityId, or from Value when EntityId is empty; a Value
                // of "true" or "false" sets the wanted state. Example: EntityId "7" with Value
                // "false" passes only while flag 7 is clear. A non-numeric id is looked up as a
                // named flag.
                case "flag":
                    {
                        string flagId = string.IsNullOrWhiteSpace(condition.EntityId) ? value : condition.EntityId;
                        bool wantSet = true;
                        if (bool.TryParse(value, out bool explicitWant))
                        {
                            wantSet = explicitWant;
                        }
                        bool isSet;
                        if (int.TryParse(flagId, out int flagNumeric))
                        {
                            isSet = _flags.IsSet(flagNumeric);
                        }
                        else
                        {
                            isSet = _flags.IsSet(flagId);
                        }
                        if ((wantSet && !isSet) || (!wantSet && isSet))
                        {
                            return false;
                        }
                        break;
                    }
                // input_held fails when the action name doesn't parse. input_not_held does the
                // opposite: an unparsable name lets it pass.
                case "input_held":
                    if (!TryParseInputAction(value, out InputAction heldAction) || !_input.IsDown(heldAction))
                    {
                        return false;
                    }
                    break;
                case "input_not_held":
                    if (TryParseInputAction(value, out InputAction notHeldAction) && _input.IsDown(notHeldAction))
                    {
                        return false;
                    }
                    break;
                default:
                    return false;
            }
        }

        return true;
    }

    private void ExecuteActions(TriggerData trigger, TriggerContext ctx)
    {
        if (trigger.Actions == null)
        {
            return;
        }

        StartSequence(trigger, ctx);
    }

    /// <summary>
    /// Each fire gets its own sequence, so a trigger fired twice runs two copies side by side. The
    /// dt of 0 runs the leading instant actions right away, inside the event call.
    /// </summary>
    private void StartSequence(TriggerData trigger, TriggerContext ctx)
    {
        if (trigger.Actions == null || trigger.Actions.Count == 0)
        {
            return;
        }
        var seq = new ActionSequence(trigger.Actions, ctx);
        _activeSequences.Add(seq);
        UpdateSequence(seq, 0f);
    }

    /// <summary>
    /// Walks backwards so RemoveAt does not shift entries not yet visited. Sequences added during
    /// the walk by nested fires land at higher indices and are not stepped again until the next
    /// call. The bounds check covers the list shrinking under the loop.
    /// </summary>
    private void UpdateSequences(float dt)
    {
        if (_activeSequences.Count == 0)
        {
            return;
        }

        for (int seqIndex = _activeSequences.Count - 1; seqIndex >= 0; seqIndex--)
        {
            if (seqIndex >= _activeSequences.Count)
            {
                continue;
            }

            ActionSequence seq = _activeSequences[seqIndex];
            UpdateSequence(seq, dt);

            // Actions can add to the list, so the entry at seqIndex is confirmed to still be this
            // sequence before it is removed.
            if (seq.Completed && seqIndex < _activeSequences.Count && ReferenceEquals(_activeSequences[seqIndex], seq))
            {
                _activeSequences.RemoveAt(seqIndex);
            }

            if (_clearSequencesRequested)
            {
                break;
            }
        }

        // A stop_sequences action clears every sequence, including any started during this call
        // and the one that asked.
        if (_clearSequencesRequested)
        {
            _activeSequences.Clear();
            _clearSequencesRequested = false;
        }
    }

    /// <summary>
    /// Waits are checked in this order, and any one still pending returns early. After them,
    /// actions run until one waits or breaks, or until 128 have run in this call. The cap stops a
    /// loop with no wait, such as loop_start, set_flag, loop, from spinning in one frame; it
    /// resumes next call.
    /// </summary>
    private void UpdateSequence(ActionSequence sequence, float dt)
    {
        // Handle wait timer
        if (sequence.WaitSeconds > 0f)
        {
            // Example: a 250 ms wait at about 0.0167 s per frame blocks for roughly 15 updates.
            // Time left over is dropped, because WaitSeconds is reset to 0 rather than carried
            // into the next action.
            sequence.WaitSeconds -= dt;
            if (sequence.WaitSeconds > 0f)
            {
                return; // Still waiting
            }
            sequence.WaitSeconds = 0f;
        }

        // Handle wait for film strip down
        if (sequence.WaitForFilmDown)
        {
            // Film down counts as finished once the strip has stopped animating and is no longer
            // retracted.
            if (_handler != null && !_handler.IsFilmStripAnimating && !_handler.IsFilmStripRetracted)
            {
                sequence.WaitForFilmDown = false;
                // Continue to next action
            }
            else
            {
                return; // Still waiting
            }
        }

        if (sequence.WaitForFilmUp)
        {
            if (_handler != null && !_handler.IsFilmStripAnimating && _handler.IsFilmStripRetracted)
            {
                sequence.WaitForFilmUp = false;
            }
            else
            {
                return; // Still waiting
            }
        }

        if (sequence.WaitForPresentation)
        {
            if (_handler != null && !_handler.IsPresentationActive)
            {
                sequence.WaitForPresentation = false;
            }
            else
            {
                return; // Still waiting
            }
        }

        if (sequence.WaitForDemo)
        {
            if (_handler != null && !_handler.IsDemoActive)
            {
                sequence.WaitForDemo = false;
            }
            else
            {
                return; // Still waiting
            }
        }

        // Handle wait for dialogue
        if (sequence.WaitForDialogue)
        {
            // A missing bubble dialogue system releases this wait at once, whereas the
            // handler-based waits above need a handler to end.
            if (_bubbleDialogue == null || !_bubbleDialogue.IsActive)
            {
                sequence.WaitForDialogue = false;
                // Continue to next action
            }
            else
            {
                return; // Still waiting
            }
        }

        if (sequence.WaitForPlayback)
        {
            if (_handler != null && !_handler.IsPlaybackActive)
            {
                sequence.WaitForPlayback = false;
            }
            else
            {
                return;
            }
        }

        // Execute actions
        int safety = 0;
        while (sequence.Index < sequence.Actions.Count && safety++ < 128)
        {
            TriggerActionData action = sequence.Actions[sequence.Index];
            SequenceActionResult result = ExecuteSequenceAction(sequence, action);

            if (result == SequenceActionResult.Wait)
            {
                // Action set a wait, return and continue next frame
                return;
            }
            else if (result == SequenceActionResult.Break)
            {
                // Break out of loop (but don't increment index)
                return;
            }
            else if (result == SequenceActionResult.StopAll)
            {
                // Request clearing of all sequences and exit
                CancelAllSequences();
                return;
            }

            sequence.Index++;
        }

        if (sequence.Index >= sequence.Actions.Count)
        {
            sequence.Completed = true;
        }
    }

    /// <summary>
    /// Maps one action to its effect and a SequenceActionResult. Unknown types Advance silently.
    /// The music types use hyphens, which Normalize leaves alone, so data must spell them with
    /// hyphens.
    /// </summary>
    private SequenceActionResult ExecuteSequenceAction(ActionSequence sequence, TriggerActionData action)
    {
        string type = Normalize(action.Type);

        switch (type)
        {
            case "give_item":
                GiveItem(action, sequence.Context);
                return SequenceActionResult.Advance;
            case "take_item":
                TakeItem(action, sequence.Context);
                return SequenceActionResult.Advance;
            case "consume_item":
                ConsumeItem(action, sequence.Context);
                return SequenceActionResult.Advance;
            case "spawn_item_fall":
                SpawnItemFall(action, sequence.Context);
                return SequenceActionResult.Advance;
            case "move_item":
                MoveEntity(action, sequence.Context);
                return SequenceActionResult.Advance;
            case "spawn_entity":
                SpawnEntity(action, sequence.Context);
                return SequenceActionResult.Advance;
            // Always waits, even when TryStart does not start a dialogue; in that case the next
            // update finds no active bubble and carries on.
            case "trigger_dialogue":
                TriggerDialogue(action);
                sequence.WaitForDialogue = true;
                sequence.Index++;
                return SequenceActionResult.Wait;
            case "set_visibility":
                SetEntityVisibility(action, sequence.Context);
                return SequenceActionResult.Advance;
            case "set_tile_attributes":
                SetTileAttributes(action);
                return SequenceActionResult.Advance;
            case "kill_entity":
                KillEntity(action, sequence.Context);
                return SequenceActionResult.Advance;
            case "hurt_entity":
                HurtEntity(action, sequence.Context);
                return SequenceActionResult.Advance;
            case "kick_entity":
                KickEntity(action, sequence.Context);
                return SequenceActionResult.Advance;
            case "set_entity_animation":
                SetEntityAnimation(action, sequence.Context);
                return SequenceActionResult.Advance;
            case "set_entity_movement":
                SetEntityMovement(action, sequence.Context);
                return SequenceActionResult.Advance;
            case "play-music":
                PlayMusic(action);
                return SequenceActionResult.Advance;
            case "stop-music":
                StopMusic(action);
                return SequenceActionResult.Advance;
            case "change-music-volume":
                ChangeMusicVolume(action);
                return SequenceActionResult.Advance;
            // Value is in milliseconds: "1500" waits 1.5 s. An unparsable or negative value
            // becomes 0, which still returns Wait, so the remaining actions run on the next
            // update.
            case "wait":
                if (!TryParseInt(action.Value, out int waitMs))
                {
                    waitMs = 0;
                }
                sequence.WaitSeconds = Math.Max(0f, waitMs / 1000f);
                sequence.Index++; // Move past wait action so sequence resumes on next action
                return SequenceActionResult.Wait;
            // Waits only if, just after starting, the strip is animating or still retracted; if it
            // is already down, the sequence goes straight on.
            case "roll_down_film_strip":
                if (_handler != null)
                {
                    _handler.StartFilmStripDown();
                    if (_handler.IsFilmStripAnimating || _handler.IsFilmStripRetracted)
                    {
                        sequence.WaitForFilmDown = true;
                        sequence.Index++; // Move past the action
                        return SequenceActionResult.Wait;
                    }
                }
                return SequenceActionResult.Advance;
            case "instant_roll_down_film_strip":
                _handler?.InstantCompleteFilmStripDown();
                return SequenceActionResult.Advance;
            case "roll_up_film_strip":
                if (_handler != null)
                {
                    _handler.StartFilmStripUp();
                    if (_handler.IsFilmStripAnimating || !_handler.IsFilmStripRetracted)
                    {
                        sequence.WaitForFilmUp = true;
                        sequence.Index++;
                        return SequenceActionResult.Wait;
                    }
                }
                return SequenceActionResult.Advance;
            case "show_presentation":
                // The presentation key comes from Value, or from DialogueId when Value is empty;
                // without a key the action is skipped and the sequence does not wait.
                if (_handler != null)
                {
                    string presKey = string.IsNullOrWhiteSpace(action.Value) ? action.DialogueId : action.Value;
                    if (!string.IsNullOrWhiteSpace(presKey))
                    {
                        _handler.StartPresentation(presKey);
                        sequence.WaitForPresentation = true;
                        sequence.Index++;
                        return SequenceActionResult.Wait;
                    }
                }
                return SequenceActionResult.Advance;
            // Starts without waiting, unlike show_presentation.
            case "show_game_over_presentation":
                if (_handler != null)
                {
                    string presKey = string.IsNullOrWhiteSpace(action.Value) ? action.DialogueId : action.Value;
                    if (!string.IsNullOrWhiteSpace(presKey))
                    {
                        _handler.StartGameOverPresentation(presKey);
                    }
                }
                return SequenceActionResult.Advance;
            case "next_presentation":
                _handler?.NextPresentation();
                return SequenceActionResult.Advance;
            case "stop_presentation":
                _handler?.StopPresentation();
                return SequenceActionResult.Advance;
            // The demo room comes from the action, or from the context room when the action's
            // RoomId is negative. Zoom defaults to 25 when Value does not parse, and negative
            // zooms become 0. The sequence waits only if the demo is actually active.
            case "start_demo":
                if (_handler != null)
                {
                    int demoRoomId = action.RoomId >= 0 ? action.RoomId : sequence.Context.RoomId;
                    float demoZoom = 25f;
                    if (TryParseFloat(action.Value, out float parsedZoom))
                    {
                        demoZoom = Math.Max(0f, parsedZoom);
                    }
                    _handler.StartDemo(demoRoomId, action.X, action.Y, demoZoom);
                    if (_handler.IsDemoActive)
                    {
                        sequence.WaitForDemo = true;
                        sequence.Index++;
                        return SequenceActionResult.Wait;
                    }
                }
                return SequenceActionResult.Advance;
            case "stop_demo":
                _handler?.StopDemo();
                return SequenceActionResult.Advance;
            case "start_recording":
                StartRecording(action, sequence.Context);
                return SequenceActionResult.Advance;
            case "stop_recording":
                _handler?.StopRoomRecording();
                return SequenceActionResult.Advance;
            case "play_recorded_video":
                // Waits only when StartPlaybackOnce reports that playback began.
                if (_handler != null && _handler.StartPlaybackOnce())
                {
                    sequence.WaitForPlayback = true;
                    sequence.Index++;
                    return SequenceActionResult.Wait;
                }
                return SequenceActionResult.Advance;
            case "start_end_game_projector":
                if (_handler != null)
                {
                    // Value names the presentation and DialogueId the script, each with a fixed
                    // default; RoomId is passed through as given, including negative values.
                    string presKey = !string.IsNullOrWhiteSpace(action.Value) ? action.Value : "end_develop_fail";
                    string script = !string.IsNullOrWhiteSpace(action.DialogueId) ? action.DialogueId : "endGame-Lost.ogg";
                    int roomId = action.RoomId;
                    _handler.StartEndGameProjector(presKey, script, roomId, action.X, action.Y);
                }
                return SequenceActionResult.Advance;
            case "play_sound":
                PlaySound(action);
                return SequenceActionResult.Advance;
            case "set_game_area_filter":
                _handler?.SetGameAreaFilter(action.Value);
                return SequenceActionResult.Advance;
            // Records the index after itself. A later loop action jumps back there and returns
            // Break, so each pass through the loop body starts on a new update. Example:
            // [loop_start, play_sound, wait, loop] sets LoopIndex 1, and at index 3 Index returns
            // to 1.
            case "loop_start":
                sequence.LoopIndex = Math.Clamp(sequence.Index + 1, 0, sequence.Actions.Count);
                return SequenceActionResult.Advance;
            case "loop":
                sequence.Index = Math.Clamp(sequence.LoopIndex, 0, sequence.Actions.Count);
                return SequenceActionResult.Break;
            case "stop_sequences":
                return SequenceActionResult.StopAll;
            case "set_flag":
                SetFlag(action);
                return SequenceActionResult.Advance;
            case "set_inventory_max_slots":
                SetInventoryMaxSlots(action);
                return SequenceActionResult.Advance;
            case "set_player_position":
                SetPlayerPosition(action);
                return SequenceActionResult.Advance;
            case "disable_trigger":
                SetTriggerEnabled(action, false);
                return SequenceActionResult.Advance;
            case "enable_trigger":
                SetTriggerEnabled(action, true);
                return SequenceActionResult.Advance;
            case "platform_start":
            case "start_platform_movement":
                _handler?.StartPlatformMovement(action.EntityId, action.Value);
                return SequenceActionResult.Advance;
            case "stop_platform_movement":
            case "platform_stop":
                _handler?.StopPlatformMovement(action.EntityId);
                return SequenceActionResult.Advance;
            case "platform_pause":
            case "pause_platform_movement":
                _handler?.PausePlatformMovement(action.EntityId);
                return SequenceActionResult.Advance;
            case "platform_resume":
            case "resume_platform_movement":
                _handler?.ResumePlatformMovement(action.EntityId);
                return SequenceActionResult.Advance;
            case "platform_target":
            case "set_platform_target":
                _handler?.SetPlatformTargetCheckpoint(action.EntityId, action.Value);
                return SequenceActionResult.Advance;
            default:
                return SequenceActionResult.Advance;
        }
    }

    /// <summary>
    /// Only sets the flag; the clear happens at the end of the next UpdateSequences pass over the
    /// list.
    /// </summary>
    private void CancelAllSequences()
    {
        _clearSequencesRequested = true;
    }

    /// <summary>
    /// Picks the item into the inventory from the current room at the player's position, and on
    /// success fires player_gets_item, which can set off further triggers.
    /// </summary>
    private void GiveItem(TriggerActionData action, TriggerContext ctx)
    {
        ItemEntity? item = ResolveItemEntity(action, ctx);
        if (item == null)
        {
            return;
        }

        Room room = _world.CurrentRoom;
        if (_inventory.TryPickup(item, room, _player.Position))
        {
            OnPlayerGetsItem(item);
        }
    }

    /// <summary>
    /// Removes the item and drops it into the current room at the player's position; ConsumeItem
    /// below differs only in passing spawnDrop false. Both fire player_loses_item on success.
    /// </summary>
    private void TakeItem(TriggerActionData action, TriggerContext ctx)
    {
        string itemId = ResolveEntityId(action, ctx);
        if (string.IsNullOrWhiteSpace(itemId))
        {
            return;
        }

        Room room = _world.CurrentRoom;
        if (_inventory.TryRemoveItem(itemId, room, _player.Position, spawnDrop: true, out ItemEntity? removed) && removed != null)
        {
            OnPlayerLosesItem(removed);
        }
    }

    private void ConsumeItem(TriggerActionData action, TriggerContext ctx)
    {
        string itemId = ResolveEntityId(action, ctx);
        if (string.IsNullOrWhiteSpace(itemId))
        {
            return;
        }

        Room room = _world.CurrentRoom;
        if (_inventory.TryRemoveItem(itemId, room, _player.Position, spawnDrop: false, out ItemEntity? removed) && removed != null)
        {
            OnPlayerLosesItem(removed);
        }
    }

    /// <summary>
    /// Drops an item into a room: the action's room if it exists, else the current room. The
    /// position is the action's X/Y when a room is given or either coordinate is non-zero,
    /// otherwise the player's position. A held copy is removed first, without a drop and without
    /// firing player_loses_item.
    /// </summary>
    private void SpawnItemFall(TriggerActionData action, TriggerContext ctx)
    {
        ItemEntity? item = ResolveItemEntity(action, ctx);
        if (item == null)
        {
            return;
        }

        Room room = _world.CurrentRoom;
        if (action.RoomId >= 0 && _world.TryGetRoom(action.RoomId, out Room? targetRoom))
        {
            room = targetRoom;
        }

        Vector2 pos = (action.RoomId >= 0 || action.X != 0f || action.Y != 0f)
            ? new Vector2(action.X, action.Y)
            : _player.Position;

        if (_inventory.HasItem(item.Id))
        {
            _inventory.TryRemoveItem(item.Id, room, _player.Position, spawnDrop: false, out _);
        }

        _inventory.SpawnItemDrop(item, room, pos);
    }

    /// <summary>
    /// Player targets are simply repositioned in the current room. Other entities take the action's
    /// room (current room when negative) and position. Animated entities also get their Data
    /// updated, and a change of room moves the entity through TransferEntity.
    /// </summary>
    private void MoveEntity(TriggerActionData action, TriggerContext ctx)
    {
        if (IsPlayerTarget(ResolveEntityId(action, ctx)))
        {
            _player.Position = new Vector2(action.X, action.Y);
            return;
        }

        Entity? entity = ResolveEntity(action, ctx);
        if (entity == null)
        {
            return;
        }
        int previousRoomId = entity.RoomId;

        int targetRoomId = action.RoomId >= 0 ? action.RoomId : _world.CurrentRoomId;
        Vector2 newPosition = new(action.X, action.Y);
        if (entity is AnimatedEntity animated)
        {
            animated.RoomId = targetRoomId;
            animated.SetBasePosition(newPosition);
            animated.Data.RoomId = targetRoomId;
            animated.Data.X = newPosition.X;
            animated.Data.Y = newPosition.Y;
        }
        else
        {
            entity.RoomId = targetRoomId;
            entity.Position = newPosition;
        }

        if (previousRoomId != targetRoomId)
        {
            _world.TransferEntity(entity, previousRoomId, targetRoomId);
        }
    }

    /// <summary>
    /// Spawning uses the move logic unchanged: the entity is placed at the action's room and
    /// position.
    /// </summary>
    private void SpawnEntity(TriggerActionData action, TriggerContext ctx)
    {
        MoveEntity(action, ctx);
    }

    private void SetEntityVisibility(TriggerActionData action, TriggerContext ctx)
    {
        Entity? entity = ResolveEntity(action, ctx);
        if (entity == null)
        {
            return;
        }

        // Visibility defaults to true, so an empty or unparsable Value shows the entity.
        bool visible = true;
        if (!string.IsNullOrWhiteSpace(action.Value) && bool.TryParse(action.Value, out bool parsed))
        {
            visible = parsed;
        }

        entity.Visible = visible;
    }

    private void TriggerDialogue(TriggerActionData action)
    {
        // The editor's 'Dialogue:' row keeps the dialogue in EntityId, its value row in DialogueId.
        string dialogueId = string.IsNullOrWhiteSpace(action.DialogueId) ? action.EntityId : action.DialogueId;
        if (string.IsNullOrWhiteSpace(dialogueId))
        {
            return;
        }

        // The result of TryStart is not checked; the trigger_dialogue action waits on the bubble
        // state instead.
        _bubbleDialogue?.TryStart(dialogueId);
    }

    /// <summary>
    /// For the player, damage equal to the current Energy is applied. Any other entity is not
    /// removed; its RoomId is set to -999.
    /// </summary>
    private void KillEntity(TriggerActionData action, TriggerContext ctx)
    {
        if (IsPlayerTarget(ResolveEntityId(action, ctx)))
        {
            _player.ApplyDamage(_player.Energy);
            return;
        }

        Entity? entity = ResolveEntity(action, ctx);
        if (entity == null)
        {
            return;
        }

        entity.RoomId = -999;
    }

    /// <summary>
    /// Only the player is affected; Value gives the damage, and 1 is used when it does not parse.
    /// </summary>
    private void HurtEntity(TriggerActionData action, TriggerContext ctx)
    {
        if (!TryParseFloat(action.Value, out float amount))
        {
            amount = 1f;
        }

        if (IsPlayerTarget(ResolveEntityId(action, ctx)))
        {
            _player.ApplyDamage(amount);
        }
    }

    private void KickEntity(TriggerActionData action, TriggerContext ctx)
    {
        float dx = action.X;
        float dy = action.Y;
        // An offset of effectively zero on both axes (under 0.001) becomes a default push of 8
        // pixels along +X.
        if (Math.Abs(dx) < 0.001f && Math.Abs(dy) < 0.001f)
        {
            dx = 8f;
        }

        if (IsPlayerTarget(ResolveEntityId(action, ctx)))
        {
            _player.Position += new Vector2(dx, dy);
            return;
        }

        Entity? entity = ResolveEntity(action, ctx);
        if (entity == null)
        {
            return;
        }

        // Animated entities move through SetBasePosition, and their Data X/Y follow, as in
        // MoveEntity; other entities move by Position.
        if (entity is AnimatedEntity animated)
        {
            Vector2 newPos = animated.Position + new Vector2(dx, dy);
            animated.SetBasePosition(newPos);
            animated.Data.X = newPos.X;
            animated.Data.Y = newPos.Y;
        }
        else
        {
            entity.Position += new Vector2(dx, dy);
        }
    }

    /// <summary>
    /// Player targets are ignored, and only animated entities can change animation; an empty Value
    /// leaves the current one.
    /// </summary>
    private void SetEntityAnimation(TriggerActionData action, TriggerContext ctx)
    {
        if (IsPlayerTarget(ResolveEntityId(action, ctx)))
        {
            return;
        }

        Entity? entity = ResolveEntity(action, ctx);
        if (entity is AnimatedEntity animated && !string.IsNullOrWhiteSpace(action.Value))
        {
            animated.SetActiveAnimation(action.Value);
        }
    }

    private void SetEntityMovement(TriggerActionData action, TriggerContext ctx)
    {
        if (IsPlayerTarget(ResolveEntityId(action, ctx)))
        {
            return;
        }

        Entity? entity = ResolveEntity(action, ctx);
        if (entity is AnimatedEntity animated)
        {
            // A null Value is passed as an empty string.
            animated.SetActiveMovement(action.Value ?? string.Empty);
        }
    }

    /// <summary>
    /// Moves the player to the action's room (current room when RoomId is negative) and position; a
    /// room that does not exist leaves everything unchanged.
    /// </summary>
    private void SetPlayerPosition(TriggerActionData action)
    {
        int targetRoomId = action.RoomId >= 0 ? action.RoomId : _world.CurrentRoomId;
        float targetX = action.X;
        float targetY = action.Y;

        if (_world.TryGetRoom(targetRoomId, out Room? _))
        {
            // The game's RequestRoomChange ignores the room already shown, so a move inside it is
            // applied here directly.
            if (_handler != null && targetRoomId != _world.CurrentRoomId)
            {
                _handler.RequestRoomChange(targetRoomId, new Vector2(targetX, targetY));
            }
            else
            {
                _world.SetCurrentRoom(targetRoomId);
                _player.CurrentRoomId = targetRoomId;
                _player.Position = new Vector2(targetX, targetY);
                // Called after the direct position change so the player's jump state matches the
                // new position.
                _player.SyncJumpToPosition();
            }
        }
    }

    /// <summary>
    /// The flag id comes from EntityId, or from Value when EntityId is empty; a boolean Value picks
    /// the state, default true. Example: EntityId "12" with Value "false" clears flag 12; empty
    /// EntityId with Value "door_open" sets that named flag to true.
    /// </summary>
    private void SetFlag(TriggerActionData action)
    {
        string flagId = string.IsNullOrWhiteSpace(action.EntityId) ? action.Value : action.EntityId;
        bool value = true;

        // If Value is provided and it's a bool, use it
        if (bool.TryParse(action.Value, out bool parsedValue))
        {
            value = parsedValue;
        }

        if (int.TryParse(flagId, out int id))
        {
            _flags.Set(id, value);
        }
        else if (!string.IsNullOrWhiteSpace(flagId))
        {
            _flags.Set(flagId, value);
        }
    }

    /// <summary>
    /// Value gives the slot count, defaulting to 3 when it does not parse and never below 1. The
    /// current room and player position are passed along with it.
    /// </summary>
    private void SetInventoryMaxSlots(TriggerActionData action)
    {
        if (!TryParseInt(action.Value, out int maxSlots))
        {
            maxSlots = 3;
        }

        maxSlots = Math.Max(1, maxSlots);
        Room room = _world.CurrentRoom;
        Vector2 playerPos = _player.Position;
        _inventory.SetMaxSlots(maxSlots, room, playerPos);
    }

    /// <summary>
    /// Targets come from EntityId, or from Value when EntityId is empty, and may be an all-triggers
    /// token or a comma/semicolon list; unknown ids are skipped. Disabling only blocks future
    /// fires, so sequences already running keep going.
    /// </summary>
    private void SetTriggerEnabled(TriggerActionData action, bool enabled)
    {
        string? raw = string.IsNullOrWhiteSpace(action.EntityId) ? action.Value : action.EntityId;
        if (string.IsNullOrWhiteSpace(raw))
        {
            return;
        }

        if (IsAllTriggersToken(raw))
        {
            foreach (TriggerData trigger in _set.Triggers)
            {
                SetTriggerEnabled(trigger, enabled);
            }
            return;
        }

        foreach (string triggerId in SplitTriggerIds(raw))
        {
            TriggerData? target = _set.Triggers.FirstOrDefault(t =>
                string.Equals(t.Id, triggerId, StringComparison.OrdinalIgnoreCase));
            if (target == null)
            {
                continue;
            }

            SetTriggerEnabled(target, enabled);
        }
    }

    /// <summary>
    /// Example: "a, b;;c" yields "a", "b" and "c"; empty and whitespace entries are dropped.
    /// </summary>
    private static IEnumerable<string> SplitTriggerIds(string ids)
    {
        if (string.IsNullOrWhiteSpace(ids))
        {
            yield break;
        }

        if (ids.IndexOf(',') < 0 && ids.IndexOf(';') < 0)
        {
            string single = ids.Trim();
            if (!string.IsNullOrWhiteSpace(single))
            {
                yield return single;
            }
            yield break;
        }

        string[] parts = ids.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
        foreach (string part in parts)
        {
            string trimmed = part.Trim();
            if (!string.IsNullOrWhiteSpace(trimmed))
            {
                yield return trimmed;
            }
        }
    }

    /// <summary>
    /// Accepts "*", "all" or "all_triggers", ignoring surrounding spaces and the case of the words.
    /// </summary>
    private static bool IsAllTriggersToken(string value)
    {
        string token = value.Trim();
        return token == "*" ||
               string.Equals(token, "all", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(token, "all_triggers", StringComparison.OrdinalIgnoreCase);
    }

    private void SetTriggerEnabled(TriggerData trigger, bool enabled)
    {
        trigger.Enabled = enabled;

        // Clearing the runtime state helps 'enter/exit' triggers re-fire cleanly when enabled again.
        if (!enabled)
        {
            return;
        }

        // Reached only when enabling. All edge state is reset, so a re-enabled enter trigger fires
        // on the next poll if the player is already inside, and a timer restarts from its full
        // TimerSeconds.
        TriggerRuntimeState state = GetState(trigger);
        state.InRect = false;
        state.InRectExit = false;
        state.EntityTouchFired = false;
        state.InProximity = false;
        state.HadItem = false;
        state.TimerActive = false;
        state.TimerCompleted = false;
        state.TimerRemaining = 0f;
    }

    /// <summary>
    /// The music id is in EntityId, the loop count in Value (default 0), and the volume in
    /// DialogueId, clamped to 0–1 (default 1).
    /// </summary>
    private void PlayMusic(TriggerActionData action)
    {
        if (_soundManager == null)
        {
            return;
        }

        string musicId = action.EntityId;
        if (string.IsNullOrWhiteSpace(musicId))
        {
            return;
        }

        int loops = 0;
        if (!string.IsNullOrWhiteSpace(action.Value) && TryParseInt(action.Value, out int parsedLoops))
        {
            loops = parsedLoops;
        }

        float volume = 1.0f;
        if (!string.IsNullOrWhiteSpace(action.DialogueId) && TryParseFloat(action.DialogueId, out float parsedVolume))
        {
            volume = Math.Clamp(parsedVolume, 0f, 1f);
        }

        _soundManager.PlayMusic(musicId, loops, volume);
    }

    private void StopMusic(TriggerActionData action)
    {
        if (_soundManager == null)
        {
            return;
        }

        string musicId = action.EntityId;
        if (string.IsNullOrWhiteSpace(musicId))
        {
            // Stop all music if no ID specified
            _soundManager.StopMusic(null, true);
            return;
        }

        _soundManager.StopMusic(musicId, true);
    }

    /// <summary>
    /// The sound id is in EntityId and the volume in Value, clamped to 0–1 with a default of 1.
    /// </summary>
    private void PlaySound(TriggerActionData action)
    {
        if (_soundManager == null)
        {
            return;
        }

        string soundId = action.EntityId;
        if (string.IsNullOrWhiteSpace(soundId))
        {
            return;
        }

        float volume = 1.0f;
        if (!string.IsNullOrWhiteSpace(action.Value) && TryParseFloat(action.Value, out float parsedVolume))
        {
            volume = Math.Clamp(parsedVolume, 0f, 1f);
        }

        _soundManager.PlaySound(soundId, volume, 0f, 0f);
    }

    /// <summary>
    /// Records the action's room, or the context room when RoomId is negative; Value gives the
    /// duration in seconds, default 10, never below 0.
    /// </summary>
    private void StartRecording(TriggerActionData action, TriggerContext ctx)
    {
        if (_handler == null)
        {
            return;
        }

        int roomId = action.RoomId >= 0 ? action.RoomId : ctx.RoomId;
        float durationSeconds = 10f;
        if (!string.IsNullOrWhiteSpace(action.Value) && TryParseFloat(action.Value, out float parsed))
        {
            durationSeconds = Math.Max(0f, parsed);
        }

        _handler.StartRoomRecording(roomId, durationSeconds);
    }

    /// <summary>
    /// Does nothing unless Value parses as a number; the volume is then clamped to 0–1 and applied
    /// to one track, or to all when EntityId is empty.
    /// </summary>
    private void ChangeMusicVolume(TriggerActionData action)
    {
        if (_soundManager == null)
        {
            return;
        }

        float volume = 1.0f;
        if (!string.IsNullOrWhiteSpace(action.Value) && TryParseFloat(action.Value, out float parsedVolume))
        {
            volume = Math.Clamp(parsedVolume, 0f, 1f);
        }
        else
        {
            return; // No volume specified
        }

        string musicId = action.EntityId;
        if (string.IsNullOrWhiteSpace(musicId))
        {
            // Change all music volume if no ID specified
            _soundManager.SetMusicVolume(volume, null);
            return;
        }

        _soundManager.SetMusicVolume(volume, musicId);
    }

    /// <summary>
    /// Changes numeric attributes of one modifiable tile, found by an id in TileId or EntityId.
    /// Each change with a parsable target and a known path first cancels any running tween on the
    /// same attribute. It then applies at once when DurationMs is 0 or less, or starts a tween from
    /// the current value. Example: x from 100 to 200 over 500 ms.
    /// </summary>
    private void SetTileAttributes(TriggerActionData action)
    {
        string tileId = string.IsNullOrWhiteSpace(action.TileId) ? action.EntityId : action.TileId;
        if (!TryResolveTileById(tileId, out Room? room, out TileInstance? tile))
        {
            return;
        }

        if (!tile.Modifiable)
        {
            return;
        }

        if (action.TileAttributeChanges == null || action.TileAttributeChanges.Count == 0)
        {
            return;
        }

        int durationMs = Math.Max(0, action.DurationMs);

        foreach (TileAttributeChangeData change in action.TileAttributeChanges)
        {
            string path = change.AttributePath ?? string.Empty;
            if (string.IsNullOrWhiteSpace(path))
            {
                continue;
            }

            if (!TryParseFloat(change.TargetValue, out float targetValue))
            {
                continue;
            }

            if (!TryGetTileNumericAttribute(tile, path, out float currentValue))
            {
                continue;
            }

            RemoveTileTween(tile, path);

            if (durationMs <= 0)
            {
                if (TrySetTileNumericAttribute(tile, path, targetValue))
                {
                    InvalidateRoomAfterTileAttributeChange(room);
                }
                continue;
            }

            _activeTileTweens.Add(new TileAttributeTween(room, tile, path, currentValue, targetValue, durationMs / 1000f));
        }
    }

    /// <summary>
    /// Steps every tween, writes the eased value and invalidates the room caches on each step.
    /// Example: duration 0.5 s, dt 0.1, from 100 to 200 gives t 0.2 and value 120. A tween is
    /// removed once t reaches 1, after writing the target value.
    /// </summary>
    private void UpdateTileAttributeTweens(float dt)
    {
        if (_activeTileTweens.Count == 0)
        {
            return;
        }

        // Walking backwards lets finished tweens be removed in place.
        for (int i = _activeTileTweens.Count - 1; i >= 0; i--)
        {
            TileAttributeTween tween = _activeTileTweens[i];
            tween.Elapsed += dt;
            float t = tween.DurationSeconds <= 0f ? 1f : Math.Clamp(tween.Elapsed / tween.DurationSeconds, 0f, 1f);
            float value = MathHelper.Lerp(tween.StartValue, tween.TargetValue, t);
            if (TrySetTileNumericAttribute(tween.Tile, tween.AttributePath, value))
            {
                InvalidateRoomAfterTileAttributeChange(tween.Room);
            }

            if (t >= 1f)
            {
                _activeTileTweens.RemoveAt(i);
            }
        }
    }

    /// <summary>
    /// Paths are compared after normalization, so "Fill Color.R" and "fill_color.r" refer to the
    /// same running tween.
    /// </summary>
    private void RemoveTileTween(TileInstance tile, string attributePath)
    {
        string normalizedPath = NormalizeTileAttributePath(attributePath);
        for (int i = _activeTileTweens.Count - 1; i >= 0; i--)
        {
            TileAttributeTween tween = _activeTileTweens[i];
            if (!ReferenceEquals(tween.Tile, tile))
            {
                continue;
            }

            if (!string.Equals(NormalizeTileAttributePath(tween.AttributePath), normalizedPath, StringComparison.Ordinal))
            {
                continue;
            }

            _activeTileTweens.RemoveAt(i);
        }
    }

    /// <summary>
    /// Example: "room:3:tile:12" splits into room, 3, tile and 12 and resolves tile 12 of room 3;
    /// parts beyond the fourth are ignored, and the index must lie inside the room's tile list.
    /// </summary>
    private bool TryResolveTileById(string tileId, out Room? room, out TileInstance? tile)
    {
        room = null;
        tile = null;
        if (string.IsNullOrWhiteSpace(tileId))
        {
            return false;
        }

        // Expected format: room:<roomId>:tile:<index>
        string[] parts = tileId.Split(':');
        if (parts.Length < 4)
        {
            return false;
        }

        if (!string.Equals(parts[0], "room", StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(parts[2], "tile", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (!TryParseInt(parts[1], out int roomId) || !TryParseInt(parts[3], out int tileIndex))
        {
            return false;
        }

        if (!_world.TryGetRoom(roomId, out room))
        {
            return false;
        }

        if (tileIndex < 0 || tileIndex >= room.Map.Tiles.Count)
        {
            return false;
        }

        tile = room.Map.Tiles[tileIndex];
        return true;
    }

    private static string NormalizeTileAttributePath(string path)
    {
        // Example: " Stroke-Color/R " becomes "stroke_color.r".
        return (path ?? string.Empty).Trim().ToLowerInvariant().Replace(' ', '_').Replace('/', '.').Replace('-', '_');
    }

    /// <summary>
    /// Reads an attribute as a float so it can be tweened. Booleans read as 1 or 0, enums as their
    /// integer value, and unset crop values as 0; the stroke channels fall back to the fill colour
    /// when no stroke is set.
    /// </summary>
    private static bool TryGetTileNumericAttribute(TileInstance tile, string attributePath, out float value)
    {
        value = 0f;
        string path = NormalizeTileAttributePath(attributePath);
        switch (path)
        {
            case "x": value = tile.X; return true;
            case "y": value = tile.Y; return true;
            case "layer": value = tile.Layer; return true;
            case "stretch_x": value = tile.StretchX; return true;
            case "stretch_y": value = tile.StretchY; return true;
            case "skew_v": value = tile.SkewV; return true;
            case "skew_h": value = tile.SkewH; return true;
            case "repeat_x": value = tile.RepeatX; return true;
            case "repeat_y": value = tile.RepeatY; return true;
            case "repeat_offset_x": value = tile.RepeatOffsetX; return true;
            case "repeat_offset_y": value = tile.RepeatOffsetY; return true;
            case "rotation_deg": value = tile.RotationDeg; return true;
            case "flip_h": value = tile.FlipH ? 1f : 0f; return true;
            case "flip_v": value = tile.FlipV ? 1f : 0f; return true;
            case "locked": value = tile.Locked ? 1f : 0f; return true;
            case "modifiable": value = tile.Modifiable ? 1f : 0f; return true;
            case "lighting_mode": value = (int)tile.LightingMode; return true;
            case "dyn_light":
            case "dynlight":
            case "dynamic_light":
            case "is_dynamic_light":
                value = tile.IsDynamicLight ? 1f : 0f;
                return true;
            case "crop_x": value = tile.CropX ?? 0; return true;
            case "crop_y": value = tile.CropY ?? 0; return true;
            case "crop_width": value = tile.CropWidth ?? 0; return true;
            case "crop_height": value = tile.CropHeight ?? 0; return true;
            case "shape_width": value = tile.ShapeWidth; return true;
            case "shape_height": value = tile.ShapeHeight; return true;
            case "color.red":
            case "fill_color.r":
            case "color.r":
                value = tile.FillColor.R;
                return true;
            case "fill_color.g":
            case "color.green":
            case "color.g":
                value = tile.FillColor.G;
                return true;
            case "fill_color.b":
            case "color.blue":
            case "color.b":
                value = tile.FillColor.B;
                return true;
            case "fill_color.a":
            case "color.alpha":
            case "color.a":
                value = tile.FillColor.A;
                return true;
            case "stroke_color.r":
                value = (tile.StrokeColor ?? tile.FillColor).R;
                return true;
            case "stroke_color.g":
                value = (tile.StrokeColor ?? tile.FillColor).G;
                return true;
            case "stroke_color.b":
                value = (tile.StrokeColor ?? tile.FillColor).B;
                return true;
            case "stroke_color.a":
                value = (tile.StrokeColor ?? tile.FillColor).A;
                return true;
            case "horizon_seed": value = tile.HorizonSeed; return true;
            case "horizon_flatness": value = tile.HorizonFlatness; return true;
            case "horizon_roughness": value = tile.HorizonRoughness; return true;
            case "horizon_crevices": value = tile.HorizonCrevices; return true;
            case "climb_kind": value = (int)tile.ClimbKind; return true;
            default: return false;
        }
    }

    /// <summary>
    /// Writes an attribute from a float. Integer fields use MathF.Round, which rounds halves to
    /// even (2.5 → 2, 3.5 → 4). Booleans are true at 0.5 and above, and several fields are clamped
    /// to the ranges shown.
    /// </summary>
    private static bool TrySetTileNumericAttribute(TileInstance tile, string attributePath, float value)
    {
        string path = NormalizeTileAttributePath(attributePath);
        switch (path)
        {
            case "x": tile.X = value; return true;
            case "y": tile.Y = value; return true;
            case "layer": tile.Layer = (int)MathF.Round(value); return true;
            case "stretch_x": tile.StretchX = (int)MathF.Round(value); return true;
            case "stretch_y": tile.StretchY = (int)MathF.Round(value); return true;
            case "skew_v": tile.SkewV = (int)MathF.Round(value); return true;
            case "skew_h": tile.SkewH = (int)MathF.Round(value); return true;
            case "repeat_x": tile.RepeatX = (int)MathF.Round(value); return true;
            case "repeat_y": tile.RepeatY = (int)MathF.Round(value); return true;
            case "repeat_offset_x": tile.RepeatOffsetX = (int)MathF.Round(value); return true;
            case "repeat_offset_y": tile.RepeatOffsetY = (int)MathF.Round(value); return true;
            case "rotation_deg": tile.RotationDeg = value; return true;
            case "flip_h": tile.FlipH = value >= 0.5f; return true;
            case "flip_v": tile.FlipV = value >= 0.5f; return true;
            case "locked": tile.Locked = value >= 0.5f; return true;
            case "modifiable": tile.Modifiable = value >= 0.5f; return true;
            case "lighting_mode":
                tile.LightingMode = (LightingMode)Math.Clamp((int)MathF.Round(value), 0, 2);
                return true;
            case "dyn_light":
            case "dynlight":
            case "dynamic_light":
            case "is_dynamic_light":
                tile.IsDynamicLight = value >= 0.5f;
                return true;
            case "crop_x": tile.CropX = Math.Max(0, (int)MathF.Round(value)); return true;
            case "crop_y": tile.CropY = Math.Max(0, (int)MathF.Round(value)); return true;
            case "crop_width": tile.CropWidth = Math.Max(1, (int)MathF.Round(value)); return true;
            case "crop_height": tile.CropHeight = Math.Max(1, (int)MathF.Round(value)); return true;
            case "shape_width": tile.ShapeWidth = Math.Max(1, (int)MathF.Round(value)); return true;
            case "shape_height": tile.ShapeHeight = Math.Max(1, (int)MathF.Round(value)); return true;
            case "color.red":
            case "fill_color.r":
            case "color.r":
                tile.FillColor = new Color(ClampByte(value), tile.FillColor.G, tile.FillColor.B, tile.FillColor.A);
                return true;
            case "fill_color.g":
            case "color.green":
            case "color.g":
                tile.FillColor = new Color(tile.FillColor.R, ClampByte(value), tile.FillColor.B, tile.FillColor.A);
                return true;
            case "fill_color.b":
            case "color.blue":
            case "color.b":
                tile.FillColor = new Color(tile.FillColor.R, tile.FillColor.G, ClampByte(value), tile.FillColor.A);
                return true;
            case "fill_color.a":
            case "color.alpha":
            case "color.a":
                tile.FillColor = new Color(tile.FillColor.R, tile.FillColor.G, tile.FillColor.B, ClampByte(value));
                return true;
            case "stroke_color.r":
            case "stroke_color.g":
            case "stroke_color.b":
            case "stroke_color.a":
                {
                // With no stroke set, the stroke starts as a copy of the fill colour, and only the
                // channel named by the path suffix is replaced.
                Color stroke = tile.StrokeColor ?? tile.FillColor;
                byte r = stroke.R;
                byte g = stroke.G;
                byte b = stroke.B;
                byte a = stroke.A;
                byte clamped = ClampByte(value);
                if (path.EndsWith(".r", StringComparison.Ordinal))
                {
                    r = clamped;
                }
                else if (path.EndsWith(".g", StringComparison.Ordinal))
                {
                    g = clamped;
                }
                else if (path.EndsWith(".b", StringComparison.Ordinal))
                {
                    b = clamped;
                }
                else
                {
                    a = clamped;
                }
                tile.StrokeColor = new Color(r, g, b, a);
                }
                return true;
            case "horizon_seed": tile.HorizonSeed = (int)MathF.Round(value); return true;
            case "horizon_flatness": tile.HorizonFlatness = Math.Clamp((int)MathF.Round(value), 0, 100); return true;
            case "horizon_roughness": tile.HorizonRoughness = Math.Clamp((int)MathF.Round(value), 0, 100); return true;
            case "horizon_crevices": tile.HorizonCrevices = Math.Clamp((int)MathF.Round(value), 0, 100); return true;
            case "climb_kind": tile.ClimbKind = (ClimbableKind)Math.Clamp((int)MathF.Round(value), 0, 2); return true;
            default: return false;
        }
    }

    /// <summary>
    /// Rounds and clamps to 0–255: 300.4 becomes 255 and -3 becomes 0.
    /// </summary>
    private static byte ClampByte(float value)
    {
        return (byte)Math.Clamp((int)MathF.Round(value), 0, 255);
    }

    private static void InvalidateRoomAfterTileAttributeChange(Room room)
    {
        room.InvalidateLayer1Cache();
        room.InvalidateLayer2CollisionMask();
        room.InvalidateCloudMask();
    }

    /// <summary>
    /// An empty id falls back to the context entity. Player tokens return null, because callers
    /// handle the player themselves before calling this.
    /// </summary>
    private Entity? ResolveEntity(TriggerActionData action, TriggerContext ctx)
    {
        string id = ResolveEntityId(action, ctx);
        if (string.IsNullOrWhiteSpace(id))
        {
            return ctx.Entity;
        }

        if (IsPlayerTarget(id))
        {
            return null;
        }

        return _world.FindEntityById(id);
    }

    /// <summary>
    /// Tries EntityId, then Value, as an item id, and finally whatever ResolveEntity yields if that
    /// is an item.
    /// </summary>
    private ItemEntity? ResolveItemEntity(TriggerActionData action, TriggerContext ctx)
    {
        string? itemId = null;
        if (!string.IsNullOrWhiteSpace(action.EntityId))
        {
            itemId = action.EntityId;
        }
        else if (!string.IsNullOrWhiteSpace(action.Value))
        {
            itemId = action.Value;
        }
        if (!string.IsNullOrWhiteSpace(itemId))
        {
            if (_world.FindEntityById(itemId) is ItemEntity byId)
            {
                return byId;
            }
        }

        return ResolveEntity(action, ctx) as ItemEntity;
    }

    /// <summary>
    /// Priority: the action's EntityId, then the context's TargetEntityId, then the context
    /// entity's Id, else an empty string.
    /// </summary>
    private string ResolveEntityId(TriggerActionData action, TriggerContext ctx)
    {
        if (!string.IsNullOrWhiteSpace(action.EntityId))
        {
            return action.EntityId;
        }

        if (!string.IsNullOrWhiteSpace(ctx.TargetEntityId))
        {
            return ctx.TargetEntityId;
        }

        return ctx.Entity?.Id ?? string.Empty;
    }

    /// <summary>
    /// True for either of the two player tokens, ignoring case; empty ids are never the player.
    /// </summary>
    private static bool IsPlayerTarget(string entityId)
    {
        if (string.IsNullOrWhiteSpace(entityId))
        {
            return false;
        }

        return string.Equals(entityId, "player", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(entityId, "seymour", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Creates state on first use. Triggers that share an Id share one state entry.
    /// </summary>
    private TriggerRuntimeState GetState(TriggerData trigger)
    {
        string key = string.IsNullOrWhiteSpace(trigger.Id) ? trigger.GetHashCode().ToString() : trigger.Id;
        if (!_states.TryGetValue(key, out TriggerRuntimeState? state))
        {
            state = new TriggerRuntimeState();
            _states[key] = state;
        }

        return state;
    }

    /// <summary>
    /// A null value never matches. Numeric text is compared as a number, other text against the
    /// value's decimal string.
    /// </summary>
    private static bool MatchesNumberOrString(int? value, string text)
    {
        if (!value.HasValue)
        {
            return false;
        }

        if (TryParseInt(text, out int intVal))
        {
            return value.Value == intVal;
        }

        return string.Equals(value.Value.ToString(), text, StringComparison.OrdinalIgnoreCase);
    }

    private static bool MatchesNumberOrString(int value, string text)
    {
        if (TryParseInt(text, out int intVal))
        {
            return value == intVal;
        }

        return string.Equals(value.ToString(), text, StringComparison.OrdinalIgnoreCase);
    }

    private static bool MatchesNumberOrString(string? value, string text)
    {
        if (value == null)
        {
            return false;
        }

        return string.Equals(value, text, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Parses with the invariant culture, so game data reads the same on every system locale.
    /// </summary>
    private static bool TryParseInt(string text, out int value)
    {
        return int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
    }

    private static bool TryParseKey(string text, out Keys key)
    {
        return Enum.TryParse(text, ignoreCase: true, out key);
    }

    private static bool TryParseInputAction(string text, out InputAction action)
    {
        // "action" is accepted as a name for InputAction.Interact, checked before the normal enum
        // parse.
        if (string.Equals(text, "action", StringComparison.OrdinalIgnoreCase))
        {
            action = InputAction.Interact;
            return true;
        }

        return Enum.TryParse(text, ignoreCase: true, out action);
    }

    private static bool TryParseFloat(string text, out float value)
    {
        return float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
    }

    /// <summary>
    /// Hyphens are kept, which is why the music action types are matched in hyphenated form.
    /// </summary>
    private static string Normalize(string value)
    {
        return (value ?? string.Empty).Trim().ToLowerInvariant().Replace(' ', '_');
    }
}
