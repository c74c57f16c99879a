/*
 * Walks a dialogue graph for one owner at a time. Each link maps an incoming line id (In) to an
 * outgoing line id (Out) for an owner, and an In of -1 marks the entry link. TryStart shows the
 * owner's entry link, and TryAdvance follows the link whose In equals the last shown line. ShowOut
 * resolves the line, stores it as CurrentLine and _lastLineId, and may write the owner entity's
 * DialogueStatus. A missing link or line calls End, which clears the owner, the line and the last
 * id together. Snapshots record owner, line id and localized text, and restoring looks the line up
 * again by id.
 */
using System.Collections.Generic;
using System.Linq;
using Selvador.Core;
using Selvador.Data;
using Selvador.World;

namespace Selvador.UI
{
    public sealed class DialogueSystem
    {
        private readonly Dictionary<int, ChatLineData> _linesById;
        /// <summary>
        /// Kept in the given order; every lookup takes the first matching link, so when several
        /// links share an owner and In, the earliest one wins.
        /// </summary>
        private readonly List<DialogueLinkData> _links;
        private readonly WorldManager _world;

        /// <summary>
        /// Id of the line most recently shown; it is the In key for the next step, and null after
        /// End or before any line is shown.
        /// </summary>
        private int? _lastLineId;

        /// <summary>
        /// Both parts must be set, so a partly restored or failed state never reports as active.
        /// </summary>
        public bool IsActive => ActiveOwnerId != null && CurrentLine != null;
        public string? ActiveOwnerId { get; private set; }
        public ChatLineData? CurrentLine { get; private set; }

        public DialogueSystem(IEnumerable<ChatLineData> lines, IEnumerable<DialogueLinkData> links, WorldManager world)
        {
            // ToDictionary throws if two lines share an Id, so line ids must be unique.
            _linesById = lines.ToDictionary(l => l.Id, l => l);
            _links = links.ToList();
            _world = world;
        }

        public bool TryStart(string ownerId)
        {
            // When the owner has no entry link, this returns false before touching any state, so a
            // conversation already running is left as it was.
            var first = _links.FirstOrDefault(l => l.Owner == ownerId && l.In == -1);
            if (first == null) return false;

            ActiveOwnerId = ownerId;
            _lastLineId = null;
            return ShowOut(first);
        }

        public bool TryAdvance()
        {
            if (ActiveOwnerId == null) return false;

            DialogueLinkData? next;
            // Without a remembered line, advancing starts again from the owner's entry link.
            if (_lastLineId == null)
            {
                next = _links.FirstOrDefault(l => l.Owner == ActiveOwnerId && l.In == -1);
                if (next == null)
                {
                    End();
                    return false;
                }
                return ShowOut(next);
            }

            next = _links.FirstOrDefault(l => l.Owner == ActiveOwnerId && l.In == _lastLineId.Value);
            if (next == null)
            {
                End();
                return false;
            }

            return ShowOut(next);
        }

        public void End()
        {
            ActiveOwnerId = null;
            CurrentLine = null;
            _lastLineId = null;
        }

        private bool ShowOut(DialogueLinkData link)
        {
            // A link whose Out names no known line ends the dialogue instead of leaving the
            // previous line on screen.
            if (!_linesById.TryGetValue(link.Out, out var line))
            {
                End();
                return false;
            }

            CurrentLine = line;
            _lastLineId = link.Out;

            var owner = _world.FindEntityById(link.Owner);
            // A SetDStat of 0 means no change; any other value overwrites the owner's status each
            // time this link is shown, the entry link included, but only when the owner entity is
            // found.
            if (owner != null && link.SetDStat != 0)
            {
                owner.DialogueStatus = link.SetDStat;
            }

            return true;
        }

        public DialogueStateSnapshot GetStateSnapshot(string? language = null)
        {
            var lang = language ?? "ENGLISH";
            // The text is resolved in the requested language at capture time, and restoring
            // ignores it and uses only the line id.
            return new DialogueStateSnapshot
            {
                IsActive = IsActive,
                ActiveOwnerId = ActiveOwnerId,
                CurrentLineId = CurrentLine?.Id,
                CurrentLineText = CurrentLine?.GetText(lang)
            };
        }

        public void RestoreStateSnapshot(DialogueStateSnapshot snapshot)
        {
            if (snapshot == null)
            {
                End();
                return;
            }

            // A restore goes ahead only when the snapshot is active, names an owner and carries a
            // line id that still exists in _linesById; every other case ends the dialogue.
            if (snapshot.IsActive && !string.IsNullOrEmpty(snapshot.ActiveOwnerId))
            {
                if (snapshot.CurrentLineId != null)
                {
                    // The owner is set before the lookup, and the End in the else branch clears it
                    // again when the id is unknown.
                    ActiveOwnerId = snapshot.ActiveOwnerId;
                    if (_linesById.TryGetValue(snapshot.CurrentLineId.Value, out var line))
                    {
                        CurrentLine = line;
                        _lastLineId = snapshot.CurrentLineId.Value;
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
            else
            {
                End();
            }
        }
    }
}
