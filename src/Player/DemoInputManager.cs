/*
 * Lets scripted demo input stand in for real input. While demo mode is on, IsDown answers from the
 * last DemoInput given to SetDemoInput instead of the base InputManager. JustPressed and
 * ConsumeJustPressed build press edges for Jump and Interact by comparing the scripted state with
 * the state recorded in earlier frames, and Update carries that record forward after the base
 * update. A real Jump or Interact press still counts while a demo runs.
 */
using Selvador.Input;

namespace Selvador.Player
{
    public sealed class DemoInputManager : InputManager
    {
        /// <summary>
        /// Scripted button state that IsDown reports in demo mode; SetDemoInput replaces it whole.
        /// </summary>
        private DemoInput _demoInput;
        private bool _isDemoMode;
        
        /// <summary>
        /// The prev fields hold the Jump and Interact states from before this frame, and the seen
        /// fields hold the latest states that JustPressed read; Update copies seen into prev.
        /// </summary>
        private bool _prevJump;
        private bool _prevInteract;
        private bool _seenJump;
        private bool _seenInteract;

        // A demo press stays fresh for the whole frame in which it is first seen.
        public override void Update()
        {
            base.Update();
            _prevJump = _seenJump;
            _prevInteract = _seenInteract;
        }

        public void SetDemoMode(bool enabled)
        {
            _isDemoMode = enabled;
            if (enabled)
            {
                // Turning demo mode on clears the scripted input and edge state, so a press held
                // from an earlier demo is not read as new. Turning it off leaves them as they are.
                _demoInput = default;
                _prevJump = _seenJump = false;
                _prevInteract = _seenInteract = false;
            }
        }

        public void SetDemoInput(DemoInput input)
        {
            _demoInput = input;
        }

        public override bool IsDown(InputAction action)
        {
            if (!_isDemoMode)
                return base.IsDown(action);

            return action switch
            {
                InputAction.MoveLeft => _demoInput.MoveLeft,
                InputAction.MoveRight => _demoInput.MoveRight,
                InputAction.Jump => _demoInput.Jump,
                InputAction.Interact => _demoInput.Interact,
                InputAction.Up => _demoInput.Up,
                InputAction.Down => _demoInput.Down,
                _ => false
            };
        }

        public override bool JustPressed(InputAction action)
        {
            if (action == InputAction.Jump || action == InputAction.Interact)
            {
                // Real input is checked first, so a physical Jump or Interact press registers in
                // either mode.
                if (base.JustPressed(action))
                    return true;
            }
               
            if (!_isDemoMode)
                return base.JustPressed(action);

            bool current = IsDown(action);
            
            if (action == InputAction.Jump)
            {
                // Scripted Jump goes true with prev false, so every call this frame returns true.
                // Next frame Update sets prev to true, and the result stays false until Jump is
                // released.
                bool justPressed = current && !_prevJump;
                _seenJump = current;
                return justPressed;
            }
            
            if (action == InputAction.Interact)
            {
                bool justPressed = current && !_prevInteract;
                _seenInteract = current;
                return justPressed;
            }
            
            // Other actions have no edge tracking in demo mode and report their held state on
            // every call.
            return current;
        }

        public override bool ConsumeJustPressed(InputAction action)
        {
            if (action == InputAction.Jump || action == InputAction.Interact)
            {
                if (base.ConsumeJustPressed(action))
                    return true;
            }
               
            if (!_isDemoMode)
                return base.ConsumeJustPressed(action);

            bool current = IsDown(action);
            
            if (action == InputAction.Jump)
            {
                bool justPressed = current && !_prevJump;
                // Consuming also updates prev, so later JustPressed or ConsumeJustPressed calls in
                // this frame return false while the button is still held.
                _prevJump = _seenJump = current;
                return justPressed;
            }
            
            if (action == InputAction.Interact)
            {
                bool justPressed = current && !_prevInteract;
                _prevInteract = _seenInteract = current;
                return justPressed;
            }
            
            return current;
        }
    }
}
