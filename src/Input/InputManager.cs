using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

namespace Selvador.Input;

public class InputManager
{
    private KeyboardState _prevKeyboard;
    private KeyboardState _curKeyboard;
    private readonly Dictionary<InputAction, Keys[]> _keyboardBindings = new();
    private readonly Dictionary<InputAction, GamepadBinding> _gamepadBindings = new();
    private bool _controllerConnected;
    private HashSet<Keys> _justPressedKeys = new HashSet<Keys>();

    // Per-player persistent gamepad state so "JustPressed" can be detected per-index across updates.
    private readonly GamePadState[] _prevGamepadByIndex = new GamePadState[(int)PlayerIndex.Four + 1];
    private readonly GamePadState[] _curGamepadByIndex = new GamePadState[(int)PlayerIndex.Four + 1];
    private readonly HashSet<InputAction> _consumedGamepadActions = new HashSet<InputAction>();

    public InputManager()
    {
        _keyboardBindings[InputAction.MoveLeft] = new[] { Keys.Left, Keys.Z };
        _keyboardBindings[InputAction.MoveRight] = new[] { Keys.Right, Keys.X };
        _keyboardBindings[InputAction.Jump] = new[] { Keys.Space, Keys.Up }; // Jump: Space or Up
        _keyboardBindings[InputAction.Interact] = new[] { Keys.Enter, Keys.D0 }; // order: Enter, D0
        _keyboardBindings[InputAction.Drop] = new[] { Keys.Back, Keys.D9 }; // key presses for drop action
        _keyboardBindings[InputAction.Up] = new[] { Keys.Up }; // Menu navigation: Up arrow
        _keyboardBindings[InputAction.Down] = new[] { Keys.Down, Keys.LeftAlt, Keys.RightAlt }; // Menu navigation: Down arrow or Alt
        _keyboardBindings[InputAction.Pause] = new[] { Keys.Escape }; // Pause: Escape only
        _keyboardBindings[InputAction.EditorToggle] = new[] { Keys.Tab };

        // Gamepad bindings: Map actions to controller buttons/inputs
        // MoveLeft/MoveRight: Left Thumbstick X or D-Pad Left/Right
        _gamepadBindings[InputAction.MoveLeft] = new GamepadBinding(
            button: Buttons.DPadLeft,
            useLeftThumbstick: true,
            useDPad: true,
            thumbstickThreshold: 0.3f
        );

        _gamepadBindings[InputAction.MoveRight] = new GamepadBinding(
            button: Buttons.DPadRight,
            useLeftThumbstick: true,
            useDPad: true,
            thumbstickThreshold: 0.3f
        );

        // Jump: A button or D-Pad Up
        _gamepadBindings[InputAction.Jump] = new GamepadBinding(
            button: Buttons.A,
            button2: Buttons.DPadUp
        );

        // Interact: X button
        _gamepadBindings[InputAction.Interact] = new GamepadBinding(
            button: Buttons.X
        );

        // Drop: Y button
        _gamepadBindings[InputAction.Drop] = new GamepadBinding(
            button: Buttons.Y
        );

        // Up: D-Pad Up, Left Thumbstick Up
        _gamepadBindings[InputAction.Up] = new GamepadBinding(
            button: Buttons.DPadUp,
            useLeftThumbstick: true,
            useDPad: true,
            thumbstickThreshold: 0.3f
        );

        // Down: D-Pad Down, Left Thumbstick Down
        _gamepadBindings[InputAction.Down] = new GamepadBinding(
            button: Buttons.DPadDown,
            useLeftThumbstick: true,
            useDPad: true,
            thumbstickThreshold: 0.3f
        );

        // Pause: Start button
        _gamepadBindings[InputAction.Pause] = new GamepadBinding(
            button: Buttons.Start
        );

        // EditorToggle: Back button
        _gamepadBindings[InputAction.EditorToggle] = new GamepadBinding(
            button: Buttons.Back
        );
    }

    public virtual void Update()
    {
        // Keep previous keyboard state in sync across frames so JustPressed
        // reflects transitions that occur while the window is focused
        _prevKeyboard = _curKeyboard;
        _curKeyboard = Keyboard.GetState();

        // Clear keys that were just pressed in the previous frame
        _justPressedKeys.Clear();
        _consumedGamepadActions.Clear();

        // Add newly pressed keys (keys that were down this frame but not last frame)
        foreach (var key in _curKeyboard.GetPressedKeys())
        {
            if (!_prevKeyboard.IsKeyDown(key))
            {
                _justPressedKeys.Add(key);
            }
        }

        // Update gamepad state
        _controllerConnected = false;
        // Update only the controllers we care about (up to 4) and persist states
        for (int i = (int)PlayerIndex.One; i <= (int)PlayerIndex.Four; i++)
        {
            _prevGamepadByIndex[i] = _curGamepadByIndex[i];
            _curGamepadByIndex[i] = GamePad.GetState((PlayerIndex)i);
            if (_curGamepadByIndex[i].IsConnected)
                _controllerConnected = true;
        }
    }

    private static bool IsGamepadActionDownForState(GamePadState state, InputAction action, GamepadBinding binding)
    {
        if (binding.Button.HasValue && state.IsButtonDown(binding.Button.Value))
            return true;
        if (binding.Button2.HasValue && state.IsButtonDown(binding.Button2.Value))
            return true;

        // Check D-Pad
        if (binding.UseDPad && binding.Button.HasValue)
        {
            var dpad = state.DPad;
            if (binding.Button == Buttons.DPadUp && dpad.Up == ButtonState.Pressed) return true;
            if (binding.Button == Buttons.DPadDown && dpad.Down == ButtonState.Pressed) return true;
            if (binding.Button == Buttons.DPadLeft && dpad.Left == ButtonState.Pressed) return true;
            if (binding.Button == Buttons.DPadRight && dpad.Right == ButtonState.Pressed) return true;
        }

        // Check Left Thumbstick
        if (binding.UseLeftThumbstick)
        {
            var thumbstick = state.ThumbSticks.Left;
            if (action == InputAction.MoveLeft && thumbstick.X < -binding.ThumbstickThreshold) return true;
            if (action == InputAction.MoveRight && thumbstick.X > binding.ThumbstickThreshold) return true;
            if (action == InputAction.Up && thumbstick.Y > binding.ThumbstickThreshold) return true;
            if (action == InputAction.Down && thumbstick.Y < -binding.ThumbstickThreshold) return true;
        }

        // Check Right Thumbstick
        if (binding.UseRightThumbstick)
        {
            var thumbstick = state.ThumbSticks.Right;
            if (action == InputAction.MoveLeft && thumbstick.X < -binding.ThumbstickThreshold) return true;
            if (action == InputAction.MoveRight && thumbstick.X > binding.ThumbstickThreshold) return true;
            // Note: Up/Down are not included for Right Thumbstick to keep it focused on left/right movement
        }

        return false;
    }

    private bool IsGamepadActionDown(InputAction action)
    {
        if (!_controllerConnected)
            return false;

        if (!_gamepadBindings.TryGetValue(action, out var binding))
            return false;

        // Check any connected gamepad index (so secondary controllers can act as the primary player).
        for (int i = (int)PlayerIndex.One; i <= (int)PlayerIndex.Four; i++)
        {
            var state = _curGamepadByIndex[i];
            if (!state.IsConnected)
                continue;

            if (IsGamepadActionDownForState(state, action, binding))
                return true;
        }

        return false;
    }

    private static bool IsGamepadActionJustPressedForState(GamePadState state, GamePadState prevState, InputAction action, GamepadBinding binding)
    {
        // Check buttons
        if (binding.Button.HasValue)
        {
            bool isDown = state.IsButtonDown(binding.Button.Value);
            bool wasDown = prevState.IsButtonDown(binding.Button.Value);
            if (isDown && !wasDown)
                return true;
        }
        if (binding.Button2.HasValue)
        {
            bool isDown = state.IsButtonDown(binding.Button2.Value);
            bool wasDown = prevState.IsButtonDown(binding.Button2.Value);
            if (isDown && !wasDown)
                return true;
        }

        // Check D-Pad
        if (binding.UseDPad && binding.Button.HasValue)
        {
            var dpad = state.DPad;
            var prevDpad = prevState.DPad;

            bool isPressed = false, wasPressed = false;
            if (binding.Button == Buttons.DPadUp)
            {
                isPressed = dpad.Up == ButtonState.Pressed;
                wasPressed = prevDpad.Up == ButtonState.Pressed;
            }
            else if (binding.Button == Buttons.DPadDown)
            {
                isPressed = dpad.Down == ButtonState.Pressed;
                wasPressed = prevDpad.Down == ButtonState.Pressed;
            }
            else if (binding.Button == Buttons.DPadLeft)
            {
                isPressed = dpad.Left == ButtonState.Pressed;
                wasPressed = prevDpad.Left == ButtonState.Pressed;
            }
            else if (binding.Button == Buttons.DPadRight)
            {
                isPressed = dpad.Right == ButtonState.Pressed;
                wasPressed = prevDpad.Right == ButtonState.Pressed;
            }

            if (isPressed && !wasPressed)
                return true;
        }

        // Check Left Thumbstick
        if (binding.UseLeftThumbstick)
        {
            var thumbstick = state.ThumbSticks.Left;
            var prevThumbstick = prevState.ThumbSticks.Left;

            float threshold = binding.ThumbstickThreshold;
            
            if (action == InputAction.MoveLeft)
            {
                bool isActive = thumbstick.X < -threshold;
                bool wasActive = prevThumbstick.X < -threshold;
                if (isActive && !wasActive) return true;
            }
            else if (action == InputAction.MoveRight)
            {
                bool isActive = thumbstick.X > threshold;
                bool wasActive = prevThumbstick.X > threshold;
                if (isActive && !wasActive) return true;
            }
            else if (action == InputAction.Up)
            {
                bool isActive = thumbstick.Y > threshold;
                bool wasActive = prevThumbstick.Y > threshold;
                if (isActive && !wasActive) return true;
            }
            else if (action == InputAction.Down)
            {
                bool isActive = thumbstick.Y < -threshold;
                bool wasActive = prevThumbstick.Y < -threshold;
                if (isActive && !wasActive) return true;
            }
        }

        return false;
    }

    private bool IsGamepadActionJustPressed(InputAction action)
    {
        if (!_controllerConnected)
            return false;

        if (!_gamepadBindings.TryGetValue(action, out var binding))
            return false;

        if (_consumedGamepadActions.Contains(action))
            return false;

        // Check any connected controller for a fresh transition between the persistent
        // per-index previous and current states.
        for (int i = (int)PlayerIndex.One; i <= (int)PlayerIndex.Four; i++)
        {
            var state = _curGamepadByIndex[i];
            var prevState = _prevGamepadByIndex[i];
            if (!state.IsConnected)
                continue;

            if (IsGamepadActionJustPressedForState(state, prevState, action, binding))
                return true;
        }

        return false;
    }

    public virtual bool IsDown(InputAction action)
    {
        if (_keyboardBindings.TryGetValue(action, out var keys))
        {
            foreach (var key in keys)
            {
                if (_curKeyboard.IsKeyDown(key))
                    return true;
            }
        }

        return IsGamepadActionDown(action);
    }

    public virtual bool JustPressed(InputAction action)
    {
        if (_keyboardBindings.TryGetValue(action, out var keys))
        {
            foreach (var key in keys)
            {
                if (_justPressedKeys.Contains(key))
                    return true;
            }
        }

        return IsGamepadActionJustPressed(action);
    }

    /// <summary>
    /// Return true and consume (clear) the just-pressed state for the given action. This allows
    /// only one system to consume a newly-pressed input before multiple listeners react.
    /// </summary>
    public virtual bool ConsumeJustPressed(InputAction action)
    {
        if (_keyboardBindings.TryGetValue(action, out var keys))
        {
            foreach (var key in keys)
            {
                if (_justPressedKeys.Contains(key))
                {
                    _justPressedKeys.Remove(key);
                    return true;
                }
            }
        }

        // Check for gamepad just-pressed (includes thumbstick/D-Pad)
        if (IsGamepadActionJustPressed(action))
        {
            // Mark this action as consumed so further JustPressed checks for it
            // return false until a new transition occurs.
            if (_gamepadBindings.TryGetValue(action, out var binding))
            {
                // Actions sharing a button (Jump and Up share D-Pad Up) are consumed too,
                // as the keyboard path removes the shared key. Update() clears the set.
                foreach (var (other, b) in _gamepadBindings)
                {
                    if (other == action
                        || (b.Button.HasValue && (b.Button == binding.Button || b.Button == binding.Button2))
                        || (b.Button2.HasValue && (b.Button2 == binding.Button || b.Button2 == binding.Button2)))
                        _consumedGamepadActions.Add(other);
                }
            }

            return true;
        }

        return false;
    }

    /// <summary>
    /// Check if a key is currently down.
    /// </summary>
    public bool IsKeyDown(Keys key)
    {
        return _curKeyboard.IsKeyDown(key);
    }

    /// <summary>
    /// Check if a key was just pressed this frame (edge detection).
    /// </summary>
    public bool IsKeyJustPressed(Keys key)
    {
        return _curKeyboard.IsKeyDown(key) && !_prevKeyboard.IsKeyDown(key);
    }

    /// <summary>
    /// Represents a gamepad binding for an input action.
    /// </summary>
    private struct GamepadBinding
    {
        public Buttons? Button;        // Button constant from Microsoft.Xna.Framework.Input
        public Buttons? Button2;        // Secondary button (e.g., D-Pad Up for Jump)
        public bool UseLeftThumbstick;  // Use Left Thumbstick X/Y axis
        public bool UseRightThumbstick; // Use Right Thumbstick X axis
        public bool UseDPad;            // Use the D-Pad direction given by Button
        public float ThumbstickThreshold; // Dead zone for thumbstick (0.0 to 1.0)

        public GamepadBinding(
            Buttons? button = null,
            Buttons? button2 = null,
            bool useLeftThumbstick = false,
            bool useRightThumbstick = false,
            bool useDPad = false,
            float thumbstickThreshold = 0.5f)
        {
            Button = button;
            Button2 = button2;
            UseLeftThumbstick = useLeftThumbstick;
            UseRightThumbstick = useRightThumbstick;
            UseDPad = useDPad;
            ThumbstickThreshold = thumbstickThreshold;
        }
    }
}
