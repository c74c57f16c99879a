/*
 * Text in the map editor: drawing and measuring with the editor bitmap font, the single-line
 * field editing shared by the room name and the general settings fields, the key-to-character
 * mapping used by every editor text input, and the clicks on the room title row that start
 * editing the title and pick the language being edited. Without the editor font nothing is drawn
 * and measuring fails, so callers fall back to their own spacing.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Selvador.World;

namespace Selvador;

public partial class Take1Game
{
    private void DrawEditorText(string text, Vector2 position, Color color)
    {
        _editorBitmapFont?.DrawString(_spriteBatch, text, position.X, position.Y, color, 0, 0, Color.Black, 0);
    }

    /// <summary>Width and height of the text in the editor font; false when no font is loaded.</summary>
    private bool TryMeasureEditorText(string text, out Point size)
    {
        size = Point.Zero;
        if (_editorBitmapFont == null || text == null)
        {
            return false;
        }

        var measured = _editorBitmapFont.MeasureText(text);
        size = new Point(measured.Width, measured.Height);
        return true;
    }

    /// <summary>
    /// Applies the keys newly pressed since previous to the text: Enter commits, Escape cancels,
    /// Back and Delete remove a character, Left, Right, Home and End move the caret, and any key
    /// with a character inserts it at the caret while the text is shorter than maxLength. With
    /// hexOnly only hex digits are taken, upper-cased.
    /// </summary>
    private TextEditResult HandleBasicTextEditing(KeyboardState current, KeyboardState previous, ref string text, ref int caret, int maxLength, bool hexOnly = false)
    {
        text ??= string.Empty;
        caret = Math.Clamp(caret, 0, text.Length);
        var result = TextEditResult.None;
        foreach (var key in current.GetPressedKeys())
        {
            if (previous.IsKeyDown(key))
            {
                continue;
            }

            switch (key)
            {
                case Keys.Enter:
                    return TextEditResult.Committed;
                case Keys.Escape:
                    return TextEditResult.Cancelled;
                case Keys.Back:
                    if (caret > 0)
                    {
                        text = text.Remove(--caret, 1);
                        result = TextEditResult.Changed;
                    }
                    break;
                case Keys.Delete:
                    if (caret < text.Length)
                    {
                        text = text.Remove(caret, 1);
                        result = TextEditResult.Changed;
                    }
                    break;
                case Keys.Left:
                    caret = Math.Max(0, caret - 1);
                    break;
                case Keys.Right:
                    caret = Math.Min(text.Length, caret + 1);
                    break;
                case Keys.Home:
                    caret = 0;
                    break;
                case Keys.End:
                    caret = text.Length;
                    break;
                default:
                    char? ch = KeyToChar(key, current);
                    if (ch.HasValue && hexOnly)
                    {
                        ch = Uri.IsHexDigit(ch.Value) ? char.ToUpperInvariant(ch.Value) : null;
                    }
                    if (ch.HasValue && text.Length < maxLength)
                    {
                        text = text.Insert(caret++, ch.Value.ToString());
                        result = TextEditResult.Changed;
                    }
                    break;
            }
        }

        return result;
    }

    private TextEditResult HandleHexTextEditing(KeyboardState current, KeyboardState previous, ref string text, ref int caret, int maxLength)
    {
        return HandleBasicTextEditing(current, previous, ref text, ref caret, maxLength, hexOnly: true);
    }

    /// <summary>
    /// The character a key types on a US layout, with Shift (and Caps Lock for letters); null for
    /// keys that type nothing.
    /// </summary>
    private static char? KeyToChar(Keys key, KeyboardState keyboard)
    {
        bool shift = keyboard.IsKeyDown(Keys.LeftShift) || keyboard.IsKeyDown(Keys.RightShift);
        if (key >= Keys.A && key <= Keys.Z)
        {
            char c = (char)('a' + (key - Keys.A));
            return shift != keyboard.CapsLock ? char.ToUpperInvariant(c) : c;
        }

        if (key >= Keys.D0 && key <= Keys.D9)
        {
            return shift ? ")!@#$%^&*("[key - Keys.D0] : (char)('0' + (key - Keys.D0));
        }

        if (key >= Keys.NumPad0 && key <= Keys.NumPad9)
        {
            return (char)('0' + (key - Keys.NumPad0));
        }

        return key switch
        {
            Keys.Space => ' ',
            Keys.OemMinus => shift ? '_' : '-',
            Keys.OemPlus => shift ? '+' : '=',
            Keys.OemPeriod => shift ? '>' : '.',
            Keys.OemComma => shift ? '<' : ',',
            Keys.OemQuestion => shift ? '?' : '/',
            Keys.OemSemicolon => shift ? ':' : ';',
            Keys.OemQuotes => shift ? '"' : '\'',
            Keys.OemOpenBrackets => shift ? '{' : '[',
            Keys.OemCloseBrackets => shift ? '}' : ']',
            Keys.OemPipe => shift ? '|' : '\\',
            Keys.OemTilde => shift ? '~' : '`',
            Keys.Decimal => '.',
            Keys.Add => '+',
            Keys.Subtract => '-',
            Keys.Multiply => '*',
            Keys.Divide => '/',
            _ => null
        };
    }

    /// <summary>
    /// Handles a click on the room title row laid out by DrawRoomTitle. While the title is being
    /// edited, a click on a language button switches the edited language and loads its stored
    /// name, and a click on the title row keeps the field open. Otherwise a click on the title
    /// row or its Edit title button starts editing the name in the current edit language.
    /// </summary>
    private bool TryHandleRoomTitleClick(Point mousePos, Room room)
    {
        var plusRect = GetTilesDropdownButtonRect();
        int x = plusRect.X;
        int y = plusRect.Bottom + 4;
        int rowHeight = GetTilesDropdownRowHeight();
        int editButtonWidth = TryMeasureEditorText("Edit title", out var editLabelSize) ? Math.Max(50, editLabelSize.X + 12) : 50;
        Rectangle? editRect = GetRoomTitleEditButtonRect(room, x, y, editButtonWidth, rowHeight, 8);
        var rowRect = new Rectangle(x, y, editRect.HasValue ? editRect.Value.Right - x : GetTilesDropdownButtonWidth(), rowHeight);

        if (_roomNameEditing)
        {
            var languages = Selvador.UI.PauseMenu.GameOptionsData.SupportedLanguages;
            for (int i = 0; i < languages.Length && i < 5; i++)
            {
                if (new Rectangle(x + 6 + i * 26, y + 20, PaletteScrollStep, 18).Contains(mousePos))
                {
                    _roomNameEditLanguage = languages[i];
                    LoadRoomNameForEditing(room);
                    return true;
                }
            }

            return rowRect.Contains(mousePos);
        }

        if (!rowRect.Contains(mousePos))
        {
            return false;
        }

        LoadRoomNameForEditing(room);
        _roomNameEditing = true;
        _roomNameCaretBlinkTimer = 0f;
        return true;
    }

    private void LoadRoomNameForEditing(Room room)
    {
        var roomMap = _data.RoomMaps.FirstOrDefault(m => m.RoomId == room.Id);
        _roomNameText = roomMap != null ? roomMap.GetDescription(_roomNameEditLanguage) ?? string.Empty : room.Name;
        _roomNameCaretPosition = _roomNameText.Length;
    }
}
