/*
 * Video playlist editor: a draggable tool window over one video tile's VideoPlaylistData, edited in
 * place. The left list holds the playlist groups, the right one the videos of the selected group,
 * each with its repeat count (-/+). The toolbar steps the loop count (0 = forever) and adds or
 * removes groups and videos. Double-clicking a video, or adding one, edits its path as text. The
 * line under the lists shows how often the selected path is used across the world and its clip
 * length. Done closes the window; the caller then writes the playlist back to the tile.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Selvador.Data;
using Selvador.Graphics;
using Selvador.Video;

namespace Selvador.UI
{
    /// <summary>
    /// Holds no playlist of its own: Open stores a reference to the caller's VideoPlaylistData, and
    /// every toolbar, repeat and path action writes straight into it. Input reaches the window
    /// through separate calls (UpdateHover, HandleDrag, HandleScroll, HandleClick,
    /// HandleTextInput), which share the selection, scroll and edit fields below.
    /// </summary>
    public sealed class VideoPlaylistEditor
    {
        private const int HeaderHeight = 22;
        /// <summary>
        /// Y offset of the first list row inside the window, just under the column headings drawn
        /// at y 52.
        /// </summary>
        private const int ListTop = 66;
        private const int RowHeight = 18;
        private const int GroupColumnX = 6;
        private const int GroupColumnWidth = 150;
        /// <summary>
        /// The group column runs from 6 to 156, so the video column starts 8 pixels to its right.
        /// HandleScroll also uses this x to tell which list the cursor is over.
        /// </summary>
        private const int VideoColumnX = 164;

        /// <summary>
        /// RemoveVideo has no case of its own; ApplyToolbarControl handles it in its default
        /// branch.
        /// </summary>
        private enum Control { LoopMinus, LoopPlus, AddGroup, RemoveGroup, AddVideo, RemoveVideo }

        // Toolbar buttons: x offset and width, at y 28 inside the window.
        private static readonly (Control Control, int X, int Width, string Text)[] ToolbarButtons =
        {
            (Control.LoopMinus, 122, 20, "-"),
            (Control.LoopPlus, 146, 20, "+"),
            (Control.AddGroup, 172, 60, "+Group"),
            (Control.RemoveGroup, 236, 60, "-Group"),
            (Control.AddVideo, 304, 60, "+Video"),
            (Control.RemoveVideo, 368, 60, "-Video")
        };

        private readonly Texture2D _pixel;
        private readonly BitmapFont? _bitmapFont;
        private readonly IVideoPlaybackService? _videoPlaybackService;
        /// <summary>
        /// Given a video path, returns how many times it is used in the world. It is called on
        /// every Draw while a video is selected.
        /// </summary>
        private readonly Func<string, int> _countVideoUsage;
        private VideoPlaylistData? _playlist;
        private int _selectedGroup;
        /// <summary>
        /// -1 means no video is selected; any other value is an index into the selected group's
        /// Videos.
        /// </summary>
        private int _selectedVideo = -1;
        /// <summary>
        /// Index of the video whose path is being typed, or -1 when no path edit is active.
        /// </summary>
        private int _editingVideo = -1;
        /// <summary>
        /// Index of the first visible row in each list; row rectangles are placed relative to these
        /// values.
        /// </summary>
        private int _groupScroll;
        private int _videoScroll;
        /// <summary>
        /// Last cursor position passed to UpdateHover. It only drives the hover highlight on rows
        /// and buttons.
        /// </summary>
        private Point _hover;
        private bool _dragging;
        private Point _dragOffset;

        /// <summary>What a click did: Done closed the window, or the playlist changed.</summary>
        public readonly record struct UiResult(bool Closed, bool DataChanged);

        /// <summary>
        /// Starts at (300, 90) with a size of 520x400. Only a header drag moves it, and the size
        /// never changes.
        /// </summary>
        public Rectangle Bounds { get; private set; } = new Rectangle(300, 90, 520, 400);
        public bool IsOpen { get; private set; }
        public bool IsTextEditing => IsOpen && _editingVideo >= 0;

        public VideoPlaylistEditor(Texture2D pixel, BitmapFont? bitmapFont, IVideoPlaybackService? videoPlaybackService, Func<string, int> countVideoUsage)
        {
            _pixel = pixel;
            _bitmapFont = bitmapFont;
            _videoPlaybackService = videoPlaybackService;
            _countVideoUsage = countVideoUsage;
        }

        /// <summary>
        /// Resets selection, scroll and path edit for the new playlist, so indexes from a previous
        /// playlist are never reused. Selection starts at group 0 even when the list is empty;
        /// SelectedGroup then returns null.
        /// </summary>
        public void Open(VideoPlaylistData playlist)
        {
            _playlist = playlist;
            // Groups dereferences Playlists without a null check, so the list must exist before
            // any other call.
            _playlist.Playlists ??= new List<VideoPlaylistGroupData>();
            _selectedGroup = 0;
            _selectedVideo = -1;
            _editingVideo = -1;
            _groupScroll = 0;
            _videoScroll = 0;
            IsOpen = true;
        }

        /// <summary>
        /// Leaves _playlist set; IsOpen alone makes Draw and HandleClick do nothing.
        /// </summary>
        public void Close()
        {
            _editingVideo = -1;
            _dragging = false;
            IsOpen = false;
        }

        public bool Contains(Point pos) => Bounds.Contains(pos);

        public void UpdateHover(Point pos) => _hover = pos;

        /// <summary>
        /// Returns true whenever it handled the mouse. A press on the header strip starts a drag,
        /// and later calls move the window until the button is released.
        /// </summary>
        public bool HandleDrag(Point pos, bool leftDown, bool justPressed)
        {
            if (justPressed && new Rectangle(Bounds.X, Bounds.Y, Bounds.Width, HeaderHeight).Contains(pos))
            {
                _dragging = true;
                // Keeps the grab point fixed under the cursor. Example: with the window at (300,
                // 90), a press at (350, 100) stores an offset of (50, 10). Moving the cursor to
                // (400, 200) then places the window at (350, 190).
                _dragOffset = new Point(pos.X - Bounds.X, pos.Y - Bounds.Y);
                return true;
            }

            if (_dragging)
            {
                if (!leftDown)
                {
                    _dragging = false;
                    return true;
                }
                Bounds = new Rectangle(pos.X - _dragOffset.X, pos.Y - _dragOffset.Y, Bounds.Width, Bounds.Height);
                return true;
            }
            return false;
        }

        /// <summary>Scrolls the list under the cursor one row per wheel notch.</summary>
        public void HandleScroll(Point pos, int wheelDelta)
        {
            if (_playlist == null)
                return;
            // Only the sign of wheelDelta counts, so each call moves one row; a positive delta
            // shows earlier rows. Example: with the default height, VisibleRows is 15, so 20
            // groups clamp the scroll to 0..5.
            if (pos.X < Bounds.X + VideoColumnX)
                _groupScroll = Math.Clamp(_groupScroll - Math.Sign(wheelDelta), 0, Math.Max(0, Groups.Count - VisibleRows));
            else
                _videoScroll = Math.Clamp(_videoScroll - Math.Sign(wheelDelta), 0, Math.Max(0, (SelectedGroup?.Videos?.Count ?? 0) - VisibleRows));
        }

        public UiResult HandleClick(Point pos, bool justPressed, bool isDoubleClick)
        {
            // Clicks that are not new presses, or that land outside the window, change nothing.
            // Checks run in a fixed order: Done, toolbar, group rows, then video rows.
            if (!justPressed || !IsOpen || _playlist == null || !Bounds.Contains(pos))
                return new UiResult(false, false);

            // Any click ends a path edit; a double-click on a video row starts a new one below.
            _editingVideo = -1;

            if (DoneRect.Contains(pos))
            {
                Close();
                return new UiResult(true, false);
            }

            foreach (var button in ToolbarButtons)
            {
                // Toolbar buttons sit 28 pixels below the window top and are 18 pixels high, the
                // same rectangles Draw uses.
                if (new Rectangle(Bounds.X + button.X, Bounds.Y + 28, button.Width, 18).Contains(pos))
                    return new UiResult(false, ApplyToolbarControl(button.Control));
            }

            var groups = Groups;
            // Only visible rows are tested, so a click can only select a row that is on screen.
            for (int i = _groupScroll; i < groups.Count && i < _groupScroll + VisibleRows; i++)
            {
                if (GroupRowRect(i).Contains(pos))
                {
                    SelectGroup(i);
                    return new UiResult(false, false);
                }
            }

            var videos = SelectedGroup?.Videos;
            for (int i = _videoScroll; videos != null && i < videos.Count && i < _videoScroll + VisibleRows; i++)
            {
                var row = VideoRowRect(i);
                if (!row.Contains(pos))
                    continue;
                // Any click on a video row selects it, including clicks on its repeat buttons.
                _selectedVideo = i;
                if (RepeatMinusRect(row).Contains(pos) || RepeatPlusRect(row).Contains(pos))
                {
                    // The repeat count never drops below 1; pressing - at 1 leaves it at 1.
                    videos[i].Repeat = Math.Max(1, videos[i].Repeat + (RepeatPlusRect(row).Contains(pos) ? 1 : -1));
                    return new UiResult(false, true);
                }
                if (isDoubleClick)
                    _editingVideo = i;
                return new UiResult(false, false);
            }
            return new UiResult(false, false);
        }

        /// <summary>Types into the path being edited: Back deletes, Enter or Escape ends the edit.</summary>
        public void HandleTextInput(char character, Keys key)
        {
            var videos = SelectedGroup?.Videos;
            // The bounds check also covers an edit index that is no longer valid for the current
            // video list.
            if (!IsTextEditing || videos == null || _editingVideo >= videos.Count)
                return;
            var entry = videos[_editingVideo];
            string path = entry.VideoPath ?? string.Empty;
            // Enter and Escape both just end the edit; the typed text stays in VideoPath either
            // way.
            if (key == Keys.Enter || key == Keys.Escape)
                _editingVideo = -1;
            else if (key == Keys.Back && path.Length > 0)
                entry.VideoPath = path.Substring(0, path.Length - 1);
            else if (character >= ' ')
                entry.VideoPath = path + character;
        }

        public void Draw(SpriteBatch spriteBatch)
        {
            if (!IsOpen || _playlist == null)
                return;

            spriteBatch.Draw(_pixel, Bounds, Color.Black * 0.8f);
            DrawRectOutline(spriteBatch, Bounds, Color.White * 0.6f);
            spriteBatch.Draw(_pixel, new Rectangle(Bounds.X, Bounds.Y, Bounds.Width, HeaderHeight), Color.DarkSlateGray * 0.9f);
            DrawText(spriteBatch, "Video Playlist", Bounds.X + 6, Bounds.Y + 6, Color.White);

            DrawText(spriteBatch, _playlist.LoopCount == 0 ? "Loop: forever" : $"Loop: {_playlist.LoopCount}x", Bounds.X + 6, Bounds.Y + 31, Color.White);
            foreach (var button in ToolbarButtons)
                DrawButton(spriteBatch, new Rectangle(Bounds.X + button.X, Bounds.Y + 28, button.Width, 18), button.Text);
            DrawText(spriteBatch, "Groups", Bounds.X + GroupColumnX, Bounds.Y + 52, Color.LightGray);
            DrawText(spriteBatch, "Videos (double-click: edit path)", Bounds.X + VideoColumnX, Bounds.Y + 52, Color.LightGray);

            var groups = Groups;
            for (int i = _groupScroll; i < groups.Count && i < _groupScroll + VisibleRows; i++)
            {
                var row = GroupRowRect(i);
                DrawRow(spriteBatch, row, i == _selectedGroup);
                DrawText(spriteBatch, $"{groups[i].Name} ({groups[i].Videos?.Count ?? 0})", row.X + 4, row.Y + 4, Color.White);
            }

            var videos = SelectedGroup?.Videos;
            // Maximum number of path characters, assuming about 9 pixels per glyph. At width 520
            // this gives (520 - 164 - 96) / 9 = 28.
            int maxChars = Math.Max(4, (Bounds.Width - VideoColumnX - 96) / 9);
            for (int i = _videoScroll; videos != null && i < videos.Count && i < _videoScroll + VisibleRows; i++)
            {
                var row = VideoRowRect(i);
                DrawRow(spriteBatch, row, i == _selectedVideo);
                string path = videos[i].VideoPath ?? string.Empty;
                if (path.Length > maxChars)
                    path = ".." + path.Substring(path.Length - maxChars + 2);
                // The path being edited gets a trailing underscore as a cursor and is drawn in
                // yellow.
                DrawText(spriteBatch, i == _editingVideo ? path + "_" : path, row.X + 4, row.Y + 4, i == _editingVideo ? Color.Yellow : Color.White);
                DrawText(spriteBatch, $"x{videos[i].Repeat}", row.Right - 84, row.Y + 4, Color.White);
                DrawButton(spriteBatch, RepeatMinusRect(row), "-");
                DrawButton(spriteBatch, RepeatPlusRect(row), "+");
            }

            if (videos != null && _selectedVideo >= 0 && _selectedVideo < videos.Count)
            {
                string path = videos[_selectedVideo].VideoPath ?? string.Empty;
                string info = $"Used {_countVideoUsage(path)}x in the world";
                // Clip length is added only when a playback service exists and knows the path;
                // otherwise only the usage count is shown.
                if (_videoPlaybackService != null && _videoPlaybackService.TryGetClipInfo(path, out var clip))
                    info += $", {clip.DurationSeconds:0.0}s, {clip.TotalFrames} frames";
                DrawText(spriteBatch, info, Bounds.X + 6, Bounds.Bottom - 40, Color.LightGray);
            }
            DrawButton(spriteBatch, DoneRect, "Done");
        }

        private VideoPlaylistGroupData? SelectedGroup =>
            _playlist != null && _selectedGroup >= 0 && _selectedGroup < Groups.Count ? Groups[_selectedGroup] : null;

        // Open makes sure the playlist has a group list.
        private List<VideoPlaylistGroupData> Groups => _playlist!.Playlists!;

        /// <summary>
        /// Number of list rows that fit between ListTop and the 48-pixel footer, at least 1. At the
        /// default height: (400 - 66 - 48) / 18 = 15.
        /// </summary>
        private int VisibleRows => Math.Max(1, (Bounds.Height - ListTop - 48) / RowHeight);

        private Rectangle DoneRect => new Rectangle(Bounds.Right - 66, Bounds.Bottom - 24, 60, 18);

        private Rectangle GroupRowRect(int index) =>
            new Rectangle(Bounds.X + GroupColumnX, Bounds.Y + ListTop + (index - _groupScroll) * RowHeight, GroupColumnWidth, RowHeight);

        private Rectangle VideoRowRect(int index) =>
            new Rectangle(Bounds.X + VideoColumnX, Bounds.Y + ListTop + (index - _videoScroll) * RowHeight, Bounds.Width - VideoColumnX - 6, RowHeight);

        /// <summary>
        /// The repeat buttons sit at the right end of the video row, to the right of the repeat
        /// count drawn at row.Right - 84.
        /// </summary>
        private static Rectangle RepeatMinusRect(Rectangle row) => new Rectangle(row.Right - 48, row.Y + 1, 20, 16);

        private static Rectangle RepeatPlusRect(Rectangle row) => new Rectangle(row.Right - 24, row.Y + 1, 20, 16);

        /// <summary>
        /// Changing group clears the video selection and scroll, since those indexes belong to the
        /// old group's list.
        /// </summary>
        private void SelectGroup(int index)
        {
            _selectedGroup = index;
            _selectedVideo = -1;
            _videoScroll = 0;
        }

        /// <summary>
        /// Returns whether the playlist changed, which HandleClick passes on as DataChanged.
        /// </summary>
        private bool ApplyToolbarControl(Control control)
        {
            var groups = Groups;
            switch (control)
            {
                case Control.LoopMinus:
                case Control.LoopPlus:
                    // The loop count never goes below 0, so pressing - at 0 leaves it at 0.
                    _playlist!.LoopCount = Math.Max(0, _playlist.LoopCount + (control == Control.LoopPlus ? 1 : -1));
                    return true;
                case Control.AddGroup:
                    // The new group is named from the count before it is added; with two groups it
                    // becomes "Group 3".
                    groups.Add(new VideoPlaylistGroupData { Name = $"Group {groups.Count + 1}" });
                    SelectGroup(groups.Count - 1);
                    // Scrolls so the new last row is visible. Example: 16 groups with 15 visible
                    // rows gives a scroll of 1.
                    _groupScroll = Math.Max(0, groups.Count - VisibleRows);
                    return true;
                case Control.RemoveGroup:
                    if (SelectedGroup == null)
                        return false;
                    groups.RemoveAt(_selectedGroup);
                    // The same index now holds the group that followed the removed one. If the
                    // last group was removed, the selection moves to the new last group, or to -1
                    // when none remain.
                    SelectGroup(Math.Min(_selectedGroup, groups.Count - 1));
                    _groupScroll = Math.Clamp(_groupScroll, 0, Math.Max(0, groups.Count - VisibleRows));
                    return true;
                case Control.AddVideo:
                    var group = SelectedGroup;
                    if (group == null)
                        return false;
                    group.Videos ??= new List<VideoPlaylistEntryData>();
                    group.Videos.Add(new VideoPlaylistEntryData());
                    // The new entry is selected and put straight into path editing. This survives
                    // because HandleClick cleared _editingVideo before calling here.
                    _selectedVideo = _editingVideo = group.Videos.Count - 1;
                    _videoScroll = Math.Max(0, group.Videos.Count - VisibleRows);
                    return true;
                default:
                    var videos = SelectedGroup?.Videos;
                    if (videos == null || _selectedVideo < 0 || _selectedVideo >= videos.Count)
                        return false;
                    // Handles RemoveVideo; it does nothing and returns false when no video is
                    // selected.
                    videos.RemoveAt(_selectedVideo);
                    // Keeps the selection on the same position, the last entry, or -1 once the
                    // list is empty.
                    _selectedVideo = Math.Min(_selectedVideo, videos.Count - 1);
                    _videoScroll = Math.Clamp(_videoScroll, 0, Math.Max(0, videos.Count - VisibleRows));
                    return true;
            }
        }

        private void DrawRow(SpriteBatch spriteBatch, Rectangle row, bool selected)
        {
            // The selection colour takes priority over the hover highlight.
            if (selected)
                spriteBatch.Draw(_pixel, row, Color.DarkOrange * 0.6f);
            else if (row.Contains(_hover))
                spriteBatch.Draw(_pixel, row, Color.White * 0.15f);
        }

        private void DrawButton(SpriteBatch spriteBatch, Rectangle rect, string text)
        {
            spriteBatch.Draw(_pixel, rect, rect.Contains(_hover) ? Color.DarkSlateGray : Color.Black * 0.75f);
            DrawRectOutline(spriteBatch, rect, Color.White * 0.6f);
            DrawText(spriteBatch, text, rect.X + 4, rect.Y + 3, Color.White);
        }

        private void DrawRectOutline(SpriteBatch spriteBatch, Rectangle rect, Color color)
        {
            spriteBatch.Draw(_pixel, new Rectangle(rect.X, rect.Y, rect.Width, 1), color);
            spriteBatch.Draw(_pixel, new Rectangle(rect.X, rect.Bottom - 1, rect.Width, 1), color);
            spriteBatch.Draw(_pixel, new Rectangle(rect.X, rect.Y, 1, rect.Height), color);
            spriteBatch.Draw(_pixel, new Rectangle(rect.Right - 1, rect.Y, 1, rect.Height), color);
        }

        private void DrawText(SpriteBatch spriteBatch, string text, int x, int y, Color color)
        {
            // Draws nothing when no font was supplied.
            _bitmapFont?.DrawString(spriteBatch, text, x, y, color, 0, 0, Color.Black, 0);
        }
    }
}
