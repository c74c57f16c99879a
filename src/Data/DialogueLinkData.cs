/*
 * Links an in value to an out value and carries an owner string and a SetDStat number.
 */
namespace Selvador.Data;

public sealed class DialogueLinkData
{
    public int In { get; set; }
    public int Out { get; set; }
    public string Owner { get; set; } = string.Empty;
    public int SetDStat { get; set; }
}
