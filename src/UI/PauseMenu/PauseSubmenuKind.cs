/*
 * Pause-menu submenu kinds, with None as the zero default.
 */
namespace Selvador.UI.PauseMenu
{
    public enum PauseSubmenuKind
    {
        None,
        Save,
        Load,
        Stats,
        Settings
    }
}
