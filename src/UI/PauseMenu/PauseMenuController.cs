/*
 * Moves through the pause menu with the game's input actions: Up and Down change the row, Jump or
 * Interact choose it, MoveLeft and MoveRight change a Settings value. Pause, which backs out of a
 * submenu, is handled by the game before Update runs. Update reports what the game does next:
 * resume, quit to desktop or load a slot. Choosing a Save slot calls OnSaveSlotSelected.
 */
using Selvador.Input;
using Selvador.SaveLoad;

namespace Selvador.UI.PauseMenu
{
    public sealed class PauseMenuController
    {
        private readonly PauseMenuState _state;
        private readonly GameOptionsData _options;

        public PauseMenuController(PauseMenuState state, GameOptionsData options)
        {
            _state = state;
            _options = options;
        }

        /// <summary>Called with the slot index (0-5) when a slot is chosen in the Save submenu.</summary>
        public Action<int>? OnSaveSlotSelected { get; set; }

        /// <summary>
        /// Handles one frame of menu input. Returns true when Resume was chosen. No menu row asks
        /// for a new game, so newGameRequested stays false.
        /// </summary>
        public bool Update(InputManager input, out bool quitRequested, out bool newGameRequested, out bool loadRequested, out int loadSlot)
        {
            quitRequested = false;
            newGameRequested = false;
            loadRequested = false;
            loadSlot = -1;

            int rowCount = _state.Submenu switch
            {
                PauseSubmenuKind.None => PauseMenuConstants.MainMenuItems.Length,
                PauseSubmenuKind.Save or PauseSubmenuKind.Load => SaveLoadService.SlotCount,
                PauseSubmenuKind.Settings => PauseMenuConstants.SettingsRowCount,
                _ => 1
            };

            // Up is checked before Jump: the Up arrow and the pad's D-pad up are bound to both,
            // and consuming Up clears the press so it does not also choose the row.
            int move = input.ConsumeJustPressed(InputAction.Up) ? -1 : input.ConsumeJustPressed(InputAction.Down) ? 1 : 0;
            bool choose = input.ConsumeJustPressed(InputAction.Jump) | input.ConsumeJustPressed(InputAction.Interact);
            if (_state.Submenu == PauseSubmenuKind.None)
            {
                _state.MainIndex = (_state.MainIndex + move + rowCount) % rowCount;
            }
            else
            {
                _state.SubmenuIndex = (_state.SubmenuIndex + move + rowCount) % rowCount;
            }

            switch (_state.Submenu)
            {
                case PauseSubmenuKind.None:
                    if (!choose)
                    {
                        return false;
                    }
                    if (_state.MainIndex == PauseMenuConstants.ResumeIndex)
                    {
                        return true;
                    }
                    if (_state.MainIndex == PauseMenuConstants.QuitIndex)
                    {
                        quitRequested = true;
                        return false;
                    }
                    _state.Submenu = (PauseSubmenuKind)_state.MainIndex;
                    _state.SubmenuIndex = 0;
                    return false;

                case PauseSubmenuKind.Save:
                    if (choose)
                    {
                        OnSaveSlotSelected?.Invoke(_state.SubmenuIndex);
                    }
                    return false;

                case PauseSubmenuKind.Load:
                    // An empty slot cannot be chosen; a used one closes the submenu and asks the game to load it.
                    if (choose && SaveLoadService.GetSlotInfo(_state.SubmenuIndex, false).Exists)
                    {
                        loadRequested = true;
                        loadSlot = _state.SubmenuIndex;
                        _state.Submenu = PauseSubmenuKind.None;
                    }
                    return false;

                case PauseSubmenuKind.Settings:
                    int change = input.ConsumeJustPressed(InputAction.MoveLeft) ? -1 : input.ConsumeJustPressed(InputAction.MoveRight) ? 1 : 0;
                    if (_state.SubmenuIndex == 0)
                    {
                        _options.MusicVolume = Math.Clamp(_options.MusicVolume + change * PauseMenuConstants.VolumeStep, 0, 100);
                    }
                    else if (_state.SubmenuIndex == 1)
                    {
                        _options.SfxVolume = Math.Clamp(_options.SfxVolume + change * PauseMenuConstants.VolumeStep, 0, 100);
                    }
                    else
                    {
                        // Choosing the language row also steps to the next language.
                        var languages = GameOptionsData.SupportedLanguages;
                        int current = Math.Max(Array.IndexOf(languages, _options.Language), 0);
                        int step = change != 0 ? change : choose ? 1 : 0;
                        _options.Language = languages[(current + step + languages.Length) % languages.Length];
                    }
                    return false;

                default:
                    return false;
            }
        }
    }
}
