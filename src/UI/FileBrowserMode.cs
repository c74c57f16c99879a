/*
 * The two file browser modes, Save and Open; Save is the default.
 */
namespace Selvador.UI
{
    public enum FileBrowserMode
    {
        Save,
        Open
    }
}
