/*
 * Lists the pause menu's submenu kinds; None comes first, so it is the enum's zero default.
 */
namespace Selvador.UI.PauseMenu;

public enum PauseSubmenuKind
{
    None,
    Save,
    Load,
    Stats,
    Settings,
}
