using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework.Input;

namespace Selvador.Input;

/// <summary>
/// Keyboard state for editor-only input (dialogs, menus). Does not participate in the game's InputAction system.
/// </summary>
public sealed class EditorInput
{
    private readonly HashSet<Keys> _justPressed = new();
    private readonly List<TextInputItem> _textInputEventBuffer = new();
    private readonly List<char> _typedCharsThisFrame = new();
    private readonly Keys[] _emptyKeys = Array.Empty<Keys>();

    private KeyboardState _prev;
    private KeyboardState _cur;

    private readonly struct TextInputItem
    {
        public readonly char Character;
        public readonly Keys Key;

        public TextInputItem(char character, Keys key)
        {
            Character = character;
            Key = key;
        }
    }

    public KeyboardState Current => _cur;

    public KeyboardState Previous => _prev;

    public void Reset(KeyboardState state)
    {
        _prev = state;
        _cur = state;
        _justPressed.Clear();
        _textInputEventBuffer.Clear();
        _typedCharsThisFrame.Clear();
    }

    public void Update(KeyboardState state)
    {
        _prev = _cur;
        _cur = state;
        _justPressed.Clear();

        foreach (Keys key in _cur.GetPressedKeys())
        {
            if (!_prev.IsKeyDown(key))
            {
                _justPressed.Add(key);
            }
        }

        _typedCharsThisFrame.Clear();

        // Only flush text-input events when they actually arrived this frame.
        if (_textInputEventBuffer.Count > 0)
        {
            foreach (TextInputItem item in _textInputEventBuffer)
            {
                if (item.Character == '\0' || char.IsControl(item.Character))
                {
                    continue;
                }

                // Include text when the event's key was just pressed this frame, or there is no key
                // on this event (Keys.None). This keeps IME/dead-key text from being dropped.
                if (item.Key == Keys.None || _justPressed.Contains(item.Key))
                {
                    _typedCharsThisFrame.Add(item.Character);
                }
            }

            _textInputEventBuffer.Clear();
        }
    }

    /// <summary>Records a text-input event (character and key) to be resolved on the next <see cref="Update"/>.</summary>
    public void EnqueueTextInput(char character, Keys key)
    {
        _textInputEventBuffer.Add(new TextInputItem(character, key));
    }

    public bool IsDown(Keys key) => _cur.IsKeyDown(key);

    public bool WasDown(Keys key) => _prev.IsKeyDown(key);

    public bool JustPressed(Keys key) => _justPressed.Contains(key);

    /// <summary>
    /// Keys that transitioned from up to down this frame (for multi-key / modifier combos).
    /// </summary>
    public Keys[] GetJustPressedKeys()
    {
        if (_justPressed.Count == 0)
        {
            return _emptyKeys;
        }

        var arr = new Keys[_justPressed.Count];
        var i = 0;
        foreach (var k in _justPressed)
        {
            arr[i++] = k;
        }

        return arr;
    }

    /// <summary>
    /// Printable characters for this frame, taken from queued text-input events whose key was just pressed
    /// or that carry no key.
    /// </summary>
    public IReadOnlyList<char> TypedCharactersThisFrame => _typedCharsThisFrame;
}
