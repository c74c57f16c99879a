/*
 * Read-only value that ties a list index and a room id to label text.
 */
namespace Selvador.UI;

public readonly struct EntityListEntry
{
    public int Index { get; }
    public int RoomId { get; }
    public string Label { get; }

    /// <summary>
    /// Stores the arguments as given, without validation.
    /// </summary>
    public EntityListEntry(int index, int roomId, string label)
    {
        Index = index;
        RoomId = roomId;
        Label = label;
    }
}
