/*
 * Runs one bubble dialogue at a time: a set is looked up by id, a cursor walks through its speech
 * lines, and each line is given a bubble style and a world position for its speaker. The active
 * set, its id and the line index are the only state; IsActive and CurrentLine are derived from
 * them, and End clears all three. Callers start with TryStart and then call TryAdvance until it
 * returns false. ReloadDialogues and RestoreStateSnapshot look the active set up again in the
 * current dictionary, and end the dialogue when it is gone.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Selvador.Core;
using Selvador.Data;
using Selvador.Entities;
using Selvador.Player;
using Selvador.World;

namespace Selvador.DialogueBubbles
{
    public sealed class BubbleDialogueSystem
    {
        private Dictionary<string, DialogueSetData> _dialogues;
        /// <summary>
        /// Speaker names, indexed by the integer Source of each line.
        /// </summary>
        private readonly List<string> _sources;
        private readonly WorldManager _world;
        private readonly Player.Player _player;

        private int _index;
        private DialogueSetData? _activeSet;

        public string? ActiveDialogueId { get; private set; }

        /// <summary>
        /// True only for a non-empty set whose index is still inside its speech list, so callers
        /// can read CurrentLine safely whenever this is true.
        /// </summary>
        public bool IsActive => _activeSet != null && _activeSet.Speech.Count > 0 && _index < _activeSet.Speech.Count;

        public DialogueLineData? CurrentLine => IsActive ? _activeSet!.Speech[_index] : null;

        public BubbleDialogueSystem(IEnumerable<DialogueSetData> dialogues, IEnumerable<string> sources, WorldManager world, Player.Player player)
        {
            // ToDictionary throws if two sets share an Id, so duplicate ids fail construction.
            _dialogues = dialogues.ToDictionary(d => d.Id, d => d);
            _sources = sources.ToList();
            _world = world;
            _player = player;
        }

        public void ReloadDialogues(IEnumerable<DialogueSetData> dialogues)
        {
            _dialogues = dialogues.ToDictionary(d => d.Id, d => d);
            if (_activeSet != null)
            {
                // The line index is kept as it was, so the dialogue resumes at the same position
                // in the refreshed set.
                if (_dialogues.TryGetValue(_activeSet.Id, out var refreshed))
                {
                    _activeSet = refreshed;
                }
                else
                {
                    End();
                }
            }
        }

        public bool TryStart(string dialogueId)
        {
            // A failed start also ends any dialogue already running, so after a false result
            // nothing is active.
            if (string.IsNullOrWhiteSpace(dialogueId) || !_dialogues.TryGetValue(dialogueId, out var set) || set.Speech.Count == 0)
            {
                End();
                return false;
            }

            _activeSet = set;
            _index = 0;
            ActiveDialogueId = dialogueId;
            return true;
        }

        public bool TryAdvance()
        {
            if (!IsActive)
            {
                return false;
            }

            _index++;
            // Example with 3 lines: advancing from index 2 makes it 3, which is at least 3, so End
            // runs and false is returned. False therefore means either nothing was active or the
            // last line has just passed.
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
            // Types 1 to 3 pick a special style; 0 and any other value fall back to Speech.
            return line.Type switch
            {
                1 => BubbleStyle.Thought,
                2 => BubbleStyle.Yell,
                3 => BubbleStyle.Narration,
                _ => BubbleStyle.Speech
            };
        }

        /// <summary>
        /// The speaker is resolved in order: the name "player" in any case, then an entity with
        /// that id, then the player again as a fallback. Because centers are integer points, the
        /// returned coordinates are always whole numbers.
        /// </summary>
        public Vector2? GetEmitterPosition(DialogueLineData line)
        {
            var sourceId = line.Source;
            var sourceName = ResolveSourceId(sourceId);
            if (string.Equals(sourceName, "player", StringComparison.OrdinalIgnoreCase))
            {
                var hitbox = _player.Hitbox;
                return new Vector2(hitbox.Center.X, hitbox.Center.Y);
            }

            if (!string.IsNullOrWhiteSpace(sourceName))
            {
                var entity = _world.FindEntityById(sourceName);
                if (entity != null)
                {
                    var bounds = entity.Bounds;
                    return new Vector2(bounds.Center.X, bounds.Center.Y);
                }
            }

            var fallbackHitbox = _player.Hitbox;
            return new Vector2(fallbackHitbox.Center.X, fallbackHitbox.Center.Y);
        }

        private string ResolveSourceId(int index)
        {
            // An out-of-range index gives an empty name, which sends GetEmitterPosition to the
            // player fallback.
            return index >= 0 && index < _sources.Count ? _sources[index] : string.Empty;
        }

        public BubbleDialogueStateSnapshot GetStateSnapshot(string? language = null)
        {
            // The text is looked up in "ENGLISH" when no language is given.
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
                if (_dialogues.TryGetValue(snapshot.ActiveDialogueId, out var set) && set.Speech.Count > 0)
                {
                    _activeSet = set;
                    // The saved index is clamped into the set. For example, 7 with 4 lines becomes
                    // 3, and -2 becomes 0.
                    _index = Math.Clamp(snapshot.CurrentLineIndex, 0, set.Speech.Count - 1);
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
}
