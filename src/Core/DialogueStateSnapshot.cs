/*
 * Saved dialogue state: whether a dialogue runs, who owns it and which line shows. The bubble
 * variant keeps the dialogue id and line index. The line text is kept for playback display.
 */
namespace Selvador.Core
{
    public sealed class DialogueStateSnapshot
    {
        public bool IsActive { get; set; }
        public string? ActiveOwnerId { get; set; }
        public int? CurrentLineId { get; set; }
        public string? CurrentLineText { get; set; }
    }

    public sealed class BubbleDialogueStateSnapshot
    {
        public bool IsActive { get; set; }
        public string? ActiveDialogueId { get; set; }
        public int CurrentLineIndex { get; set; }
        public string? CurrentLineText { get; set; }
    }
}
