/*
 * Where the pause menu stands: the selected main-menu row, the open submenu (None for the main
 * menu) and the selected row inside it. The controller changes it, the view and the game read it.
 */
namespace Selvador.UI.PauseMenu
{
    public sealed class PauseMenuState
    {
        /// <summary>A fresh state: main menu, first row, no submenu open.</summary>
        public static PauseMenuState Closed => new PauseMenuState();

        public int MainIndex { get; set; }
        public PauseSubmenuKind Submenu { get; set; }
        public int SubmenuIndex { get; set; }
    }
}
