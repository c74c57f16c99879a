/*
 * Coordinate helpers of the map editor. The editor lays the rooms out as a grid of GridWidth by
 * GridHeight cells, each the size of GameplayRect, in row-major id order, and draws that grid in a
 * batch scaled by the zoom and moved to GetEditorRoomOrigin, the screen point of cell (0, 0).
 * Three spaces meet here: editor space (the batch's own units, cell (col, row) starting at
 * col * width, row * height), world space (editor space shifted by GameplayRect's top-left, as
 * TryGetMouseWorldPosition returns it) and room space (a room's own tile and entity coordinates,
 * which cover GameplayRect as in play). A room's content is drawn at its room position plus
 * GetRoomDrawOffset. UpdateGridLinksForRoom points a room's four exits at the grid neighbours
 * that exist in the world.
 */
using Microsoft.Xna.Framework;
using Selvador.World;

namespace Selvador;

public partial class Take1Game
{
    /// <summary>
    /// The screen point of editor-space (0, 0). The view centre (the middle of the area below the
    /// top panel) shows _editorWorldCenter moved by _editorPan, matching the Ctrl+wheel zoom
    /// maths. The centre starts, on the first call, at the middle of the room passed in.
    /// </summary>
    private Vector2 GetEditorRoomOrigin(Room room, float zoom)
    {
        if (!_editorWorldCenterInitialized)
        {
            _editorWorldCenter = new Vector2(room.Id % GridWidth * GameplayRect.Width + GameplayRect.Center.X, room.Id / GridWidth * GameplayRect.Height + GameplayRect.Center.Y);
            _editorWorldCenterInitialized = true;
        }

        var center = new Vector2(_vr.VirtualWidth / 2f, EditorPanelHeight + (_vr.VirtualHeight - EditorPanelHeight) / 2f);
        return center + _editorPan - (_editorWorldCenter - new Vector2(GameplayRect.X, GameplayRect.Y)) * zoom;
    }

    /// <summary>
    /// The offset that moves room coordinates of the room whose cell starts at roomWorld (editor
    /// space) onto that cell: room content covers GameplayRect, so its top-left is taken off.
    /// </summary>
    private Vector2 RoomToEditorOffset(Vector2 roomWorld)
    {
        return roomWorld - new Vector2(GameplayRect.X, GameplayRect.Y);
    }

    /// <summary>Draw offset of a room's content in editor space, from its grid cell.</summary>
    private Vector2 GetRoomDrawOffset(Room room)
    {
        return RoomToEditorOffset(new Vector2(room.Id % GridWidth * GameplayRect.Width, room.Id / GridWidth * GameplayRect.Height));
    }

    /// <summary>
    /// Finds the grid cell under a world position. positionInRoom is the editor-space position,
    /// which EditorToRoomPosition turns into that room's coordinates. False outside the grid.
    /// </summary>
    private bool TryGetRoomAtWorldPosition(Vector2 worldPosition, out int roomId, out Vector2 positionInRoom)
    {
        positionInRoom = worldPosition - new Vector2(GameplayRect.X, GameplayRect.Y);
        int col = (int)MathF.Floor(positionInRoom.X / GameplayRect.Width);
        int row = (int)MathF.Floor(positionInRoom.Y / GameplayRect.Height);
        roomId = -1;
        if (col < 0 || row < 0 || col >= GridWidth || row >= GridHeight)
        {
            return false;
        }

        roomId = row * GridWidth + col;
        return true;
    }

    /// <summary>True when the world position lies inside the room's cell; see TryGetRoomAtWorldPosition.</summary>
    private bool TryGetPositionInRoom(Room room, Vector2 worldPosition, out Vector2 positionInRoom)
    {
        return TryGetRoomAtWorldPosition(worldPosition, out int roomId, out positionInRoom) && roomId == room.Id;
    }

    /// <summary>
    /// Editor space to the coordinates of the room whose cell holds the point, so (0, 0) of a cell
    /// gives GameplayRect's top-left.
    /// </summary>
    private Vector2 EditorToRoomPosition(Vector2 editorPosition)
    {
        float cellX = MathF.Floor(editorPosition.X / GameplayRect.Width) * GameplayRect.Width;
        float cellY = MathF.Floor(editorPosition.Y / GameplayRect.Height) * GameplayRect.Height;
        return new Vector2(editorPosition.X - cellX + GameplayRect.X, editorPosition.Y - cellY + GameplayRect.Y);
    }

    /// <summary>Each exit gets the neighbour's id when that room exists in the world, otherwise -1.</summary>
    private void UpdateGridLinksForRoom(int roomId)
    {
        if (_world == null || !_world.TryGetRoom(roomId, out var room))
        {
            return;
        }

        int Link(Direction direction) => TryGetNeighborId(roomId, direction, out int id) && _world.TryGetRoom(id, out _) ? id : -1;
        room.SetWest(Link(Direction.West));
        room.SetEast(Link(Direction.East));
        room.SetNorth(Link(Direction.North));
        room.SetSouth(Link(Direction.South));
    }
}
