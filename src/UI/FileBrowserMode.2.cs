/*
 * Declares the two modes a file browser can take: Save and Open.
 */
namespace Selvador.UI;

public enum FileBrowserMode
{
    Save,
    Open
}
