/*
 * Runs one bubble dialogue at a time, held as a dialogue set looked up by id plus an index into
 * its speech lines. IsActive is derived from the set and the index, so setting the set to null or
 * moving the index past the last line both end the dialogue. GetStyle maps a line's type to a
 * bubble style. GetEmitterPosition resolves the line's source index through the sources list to
 * the player or a world entity and aims the bubble just below its top. Snapshots store the id and
 * index and rebuild the set from the loaded dialogues on restore.
 */
using Microsoft.Xna.Framework;
using System;
using System.Collections.Generic;
using System.Linq;
using Selvador.Core;
using Selvador.Data;
using Selvador.Entities;
using Selvador.Player;
using Selvador.World;

namespace Selvador.DialogueBubbles;

/// <summary>
/// Bubble step engine: start, advance lines and end dialogues.
/// </summary>
public sealed class BubbleDialogueSystem
{
    private Dictionary<string, DialogueSetData> _dialogues;
    /// <summary>
    /// A line's Source field is an index into this list, which maps it to "player" or a world
    /// entity id.
    /// </summary>
    private readonly List<string> _sources;
    private readonly WorldManager _world;
    private readonly Player.Player _player;

    private int _index;
    private DialogueSetData? _activeSet;

    public string? ActiveDialogueId { get; private set; }
    /// <summary>
    /// Also reads false when the index has run past the end of a set, for example after a reload
    /// shortened it.
    /// </summary>
    public bool IsActive => _activeSet != null && _activeSet.Speech.Count > 0 && _index < _activeSet.Speech.Count;
    public DialogueLineData? CurrentLine => IsActive ? _activeSet!.Speech[_index] : null;

    public BubbleDialogueSystem(IEnumerable<DialogueSetData> dialogues, IEnumerable<string> sources, WorldManager world, Player.Player player)
    {
        // ToDictionary throws on duplicate dialogue ids, so every set needs a distinct id.
        _dialogues = dialogues.ToDictionary(d => d.Id, d => d);
        _sources = sources.ToList();
        _world = world;
        _player = player;
    }

    public void ReloadDialogues(IEnumerable<DialogueSetData> dialogues)
    {
        _dialogues = dialogues.ToDictionary(d => d.Id, d => d);
        // The index is kept across a reload. If the new set is shorter than that index, IsActive
        // reads false without End being called.
        if (_activeSet != null && _dialogues.TryGetValue(_activeSet.Id, out var n))
            _activeSet = n;
        else if (_activeSet != null)
            End();
    }

    public bool TryStart(string? dialogueId)
    {
        // A failed start also ends any dialogue already running.
        if (string.IsNullOrWhiteSpace(dialogueId) || !_dialogues.TryGetValue(dialogueId, out var ds) || ds.Speech.Count == 0)
        {
            End();
            return false;
        }

        _activeSet = ds;
        _index = 0;
        ActiveDialogueId = dialogueId;
        return true;
    }

    public bool TryAdvance()
    {
        if (!IsActive)
            return false;

        // With 3 lines at index 2, the index becomes 3 and the dialogue ends, so stepping past the
        // last line returns false.
        _index++;
        if (_activeSet == null || _index >= _activeSet.Speech.Count)
        {
            End();
            return false;
        }

        return true;
    }

    public void End()
    {
        _activeSet = null;
        _index = 0;
        ActiveDialogueId = null;
    }

    public BubbleStyle GetStyle(DialogueLineData line)
    {
        // Type 0 and any unknown value fall back to Speech.
        return line.Type switch
        {
            1 => BubbleStyle.Thought,
            2 => BubbleStyle.Yell,
            3 => BubbleStyle.Narration,
            _ => BubbleStyle.Speech
        };
    }

    public Vector2? GetEmitterPosition(DialogueLineData line)
    {
        int src = line.Source;
        var id = ResolveSourceId(src);

        // The "player" match ignores case.
        if (string.Equals(id, "player", StringComparison.OrdinalIgnoreCase))
        {
            var pr = _player.Hitbox;
            return HeadAimPoint(pr.Center.X, pr.Top, pr.Height);
        }

        // An out-of-range source gives an empty id, which skips the entity lookup.
        if (!string.IsNullOrWhiteSpace(id))
        {
            var ent = _world.FindEntityById(id);
            if (ent != null)
            {
                var b = ent.Bounds;
                return HeadAimPoint(b.Center.X, b.Top, b.Height);
            }
        }

        // Unknown source: attribute the bubble to the player as fallback.
        var playerRect = _player.Hitbox;
        return HeadAimPoint(playerRect.Center.X, playerRect.Top, playerRect.Height);
    }

    /// <summary>Target point for the bubble stem: slightly below the top of the anchor (head/chest).</summary>
    private static Vector2 HeadAimPoint(float centerX, float top, int height)
    {
        // Height 32 gives an inset of 7.04, height 5 gives 1.1 raised to the 2-pixel minimum, and
        // height 0 gives 2.
        float inset = height > 0 ? MathF.Max(2f, height * 0.22f) : 2f;
        return new Vector2(centerX, top + inset);
    }

    private string? ResolveSourceId(int index)
    {
        if (index >= 0 && index < _sources.Count)
            return _sources[index];
        // Returns empty rather than null, and the caller treats that like an unknown entity.
        return string.Empty;
    }

    public BubbleDialogueStateSnapshot GetStateSnapshot(string? language = null)
    {
        // When no language is given, the text is taken in "ENGLISH".
        var lang = language ?? "ENGLISH";
        return new BubbleDialogueStateSnapshot
        {
            IsActive = IsActive,
            ActiveDialogueId = ActiveDialogueId,
            CurrentLineIndex = _index,
            CurrentLineText = CurrentLine?.GetText(lang)
        };
    }

    public void RestoreStateSnapshot(BubbleDialogueStateSnapshot? snapshot)
    {
        if (snapshot == null)
        {
            End();
            return;
        }

        if (snapshot.IsActive && !string.IsNullOrEmpty(snapshot.ActiveDialogueId))
        {
            if (_dialogues.TryGetValue(snapshot.ActiveDialogueId, out var ds) && ds.Speech.Count > 0)
            {
                _activeSet = ds;
                _index = Math.Clamp(snapshot.CurrentLineIndex, 0, ds.Speech.Count - 1);
                ActiveDialogueId = snapshot.ActiveDialogueId;
            }
            else
            {
                End();
            }
        }
        else
        {
            End();
        }
    }
}
