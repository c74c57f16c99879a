/*
 * Small editor helpers used by the built game files: the screen-space overlay of the selected
 * tiles (outlines, the transform handles laid out by TryGetTileScreenHandleRects and the Bezier
 * point handles), and the labels of entities, items and triggers in the trigger editor's lists.
 */
using Microsoft.Xna.Framework;
using Selvador.Data;
using Selvador.World;

namespace Selvador;

public partial class Take1Game
{
    /// <summary>
    /// Draws, in screen space, orange outlines for the other multi-selected tiles, a yellow
    /// outline for the selected tile, its Bezier handles, and its stretch, skew, tiling, rotation
    /// and flip handles. A handle under the cursor gets a red centre dot.
    /// </summary>
    private void DrawSelectedTileOverlayUi(Vector2 roomOffset, Vector2 origin, Point mousePos)
    {
        var tile = _selectedTile;
        if (_pixel == null || tile == null)
        {
            return;
        }

        foreach (var other in _selectedTiles)
        {
            if (other != tile)
            {
                TryGetTileSprite(other, out var otherSprite);
                DrawRectOutline(ToScreenRect(OffsetRect(GetTileSelectionBounds(other, otherSprite), roomOffset), origin), Color.Orange * 0.7f);
            }
        }

        TryGetTileSprite(tile, out var sprite);
        DrawRectOutline(ToScreenRect(OffsetRect(GetTileSelectionBounds(tile, sprite), roomOffset), origin), Color.Yellow);
        if (tile.Kind == TileKind.Bezier)
        {
            DrawBezierHandlesUi(tile, roomOffset, origin, mousePos);
        }

        if (!TryGetTileScreenHandleRects(tile, sprite, roomOffset, origin,
                out var stretch, out var skew, out var tiling, out var rotation, out var flipH, out var flipV))
        {
            return;
        }

        _spriteBatch.Draw(_pixel, stretch, Color.White * 0.8f);
        DrawRectOutline(stretch, Color.Black);
        DrawSkewHandleDiamond(skew);
        DrawRectOutline(tiling, Color.Orange);
        if (HasTileTiling(tile))
        {
            DrawTilingHandleDots(tiling);
        }
        DrawRotationHandleCircle(rotation);
        DrawFlipHandle(flipH, true, tile.FlipH);
        DrawFlipHandle(flipV, false, tile.FlipV);
        foreach (var handle in new[] { stretch, skew, tiling, rotation, flipH, flipV })
        {
            DrawHandleHoverIndicator(handle, mousePos);
        }
    }

    /// <summary>"Name (id) - room 3 @ 120,40", or the id alone in front when the name is blank or the id.</summary>
    private static string HumanizeEntityId(string id, string? name, int roomId, float x, float y)
    {
        return $"{HumanizeName(id, name)} - room {roomId} @ {(int)x},{(int)y}";
    }

    private static string HumanizeItemEntity(EntityData item) => HumanizeName(item.Id, item.Name);

    private static string HumanizeTriggerId(TriggerData trigger) => HumanizeName(trigger.Id, trigger.Name);

    private static string HumanizeName(string id, string? name)
    {
        return string.IsNullOrWhiteSpace(name) || string.Equals(name, id, StringComparison.OrdinalIgnoreCase) ? id : $"{name} ({id})";
    }
}
