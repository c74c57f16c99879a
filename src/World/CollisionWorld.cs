/*
 * Answers collision queries against a tilemap by scanning every tile and lazily yielding
 * world-space rectangles that intersect a caller's box. Sprite tiles are classed by name into
 * solid and one-way sets given at construction, and their rectangles come from TileRenderUtils
 * using the sprite definition lookup. Shape tiles contribute a rotated bounding box for each
 * repeat copy, while water, climbable, horizon, video and dynamic-light tiles are skipped. Every
 * query is an iterator, so nothing runs until enumerated and each enumeration rescans the whole
 * tile list.
 */
using Selvador.Data;
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Selvador.World;

public sealed class CollisionWorld
{
	/// <summary>
	/// Filled from the enumerable at construction, so later changes to the source don't show here;
	/// lookups use the default case-sensitive string comparison.
	/// </summary>
	private readonly HashSet<string> _solidSpriteNames;
	private readonly HashSet<string> _oneWaySpriteNames;
	/// <summary>
	/// Kept by reference rather than copied, so entries the caller adds later are visible to every
	/// query.
	/// </summary>
	private readonly Dictionary<string, SpriteDefinition> _spriteLookup;

	public CollisionWorld(IEnumerable<string> solidSpriteNames, IEnumerable<string> oneWaySpriteNames, Dictionary<string, SpriteDefinition> spriteLookup)
	{
		_solidSpriteNames = new HashSet<string>(solidSpriteNames);
		_oneWaySpriteNames = new HashSet<string>(oneWaySpriteNames);
		_spriteLookup = spriteLookup;
	}

	public bool IsSolid(string spriteName)
	{
		return _solidSpriteNames.Contains(spriteName);
	}

	public bool IsOneWay(string spriteName)
	{
		return _oneWaySpriteNames.Contains(spriteName);
	}

	/// <summary>
	/// Sprite tiles count only when their name has a definition and is in either set; non-sprite
	/// shape tiles count regardless of the sets.
	/// </summary>
	public IEnumerable<Rectangle> GetPotentialColliders(Tilemap map, Rectangle aabb)
	{
		foreach (var tile in map.Tiles)
		{
			if (tile.Kind == TileKind.Sprite)
			{
				if (_spriteLookup.TryGetValue(tile.SpriteName, out var spriteDef) && 
					(IsSolid(tile.SpriteName) || IsOneWay(tile.SpriteName)))
				{
					foreach (var rect in TileRenderUtils.EnumerateCollisionRects(tile, spriteDef))
					{
						if (rect.Intersects(aabb)) yield return rect;
					}
				}
				// Sprite tiles never reach the shape path, even when they have no definition or
				// belong to neither set.
				continue;
			}

			// Dynamic-light tiles are skipped whatever their kind, along with the kinds that carry
			// no solid geometry.
			if (tile.IsDynamicLight ||
				tile.Kind == TileKind.Water ||
				tile.Kind == TileKind.Climbable ||
				tile.Kind == TileKind.Horizon ||
				tile.Kind == TileKind.Video)
			{
				continue;
			}

			foreach (var rect in EnumerateShapeCollisionRects(tile))
			{
				if (rect.Intersects(aabb))
					yield return rect;
			}
		}
	}

	/// <summary>
	/// Only solid sprites are considered here; shape tiles and one-way sprites are left out, unlike
	/// GetPotentialColliders.
	/// </summary>
	public IEnumerable<Rectangle> GetPotentialSolidRects(Tilemap map, Rectangle aabb)
	{
		foreach (var tile in map.Tiles)
		{
			if (tile.Kind != TileKind.Sprite)
			{
				continue;
			}

			if (_spriteLookup.TryGetValue(tile.SpriteName, out var spriteDef) && IsSolid(tile.SpriteName))
			{
				foreach (var rect in TileRenderUtils.EnumerateCollisionRects(tile, spriteDef))
				{
					if (rect.Intersects(aabb)) yield return rect;
				}
			}
		}
	}

	/// <summary>
	/// Ignores the solid and one-way sets: any sprite on the given layer with a definition
	/// contributes, plus that layer's shape tiles.
	/// </summary>
	public IEnumerable<Rectangle> GetPotentialLayerRects(Tilemap map, Rectangle aabb, int layer)
	{
		foreach (var tile in map.Tiles)
		{
			if (tile.Layer != layer)
			{
				continue;
			}

			if (tile.Kind == TileKind.Sprite)
			{
				if (_spriteLookup.TryGetValue(tile.SpriteName, out var spriteDef))
				{
					foreach (var rect in TileRenderUtils.EnumerateCollisionRects(tile, spriteDef))
					{
						if (rect.Intersects(aabb)) yield return rect;
					}
				}
				continue;
			}

			if (tile.IsDynamicLight ||
				tile.Kind == TileKind.Water ||
				tile.Kind == TileKind.Climbable ||
				tile.Kind == TileKind.Horizon ||
				tile.Kind == TileKind.Video)
			{
				continue;
			}

			foreach (var rect in EnumerateShapeCollisionRects(tile))
			{
				if (rect.Intersects(aabb))
					yield return rect;
			}
		}
	}

	/// <summary>
	/// The Direction element is the tile's sprite name itself, so callers must read the direction
	/// out of that name.
	/// </summary>
	public IEnumerable<(Rectangle Bounds, string Direction)> GetPotentialOneWayRects(Tilemap map, Rectangle aabb)
	{
		foreach (var tile in map.Tiles)
		{
			if (tile.Kind != TileKind.Sprite)
			{
				continue;
			}

			if (_spriteLookup.TryGetValue(tile.SpriteName, out var spriteDef) && IsOneWay(tile.SpriteName))
			{
				foreach (var rect in TileRenderUtils.EnumerateCollisionRects(tile, spriteDef))
				{
					if (rect.Intersects(aabb)) yield return (rect, tile.SpriteName);
				}
			}
		}
	}

	/// <summary>
	/// Repeat counts below zero are clamped to zero and the loops are inclusive, so RepeatX 2
	/// yields three copies across; with width 32 and RepeatOffsetX 4 they start at X, X+36 and
	/// X+72.
	/// </summary>
	private IEnumerable<Rectangle> EnumerateShapeCollisionRects(TileInstance tile)
	{
		var size = TileRenderUtils.GetBaseSize(tile, null);
		var repeatX = Math.Max(0, tile.RepeatX);
		var repeatY = Math.Max(0, tile.RepeatY);
		var stepX = size.X + tile.RepeatOffsetX;
		var stepY = size.Y + tile.RepeatOffsetY;

		for (var y = 0; y <= repeatY; y++)
		{
			for (var x = 0; x <= repeatX; x++)
			{
				var destX = tile.X + x * stepX;
				var destY = tile.Y + y * stepY;

				switch (tile.Kind)
				{
					case TileKind.Rect:
						yield return GetRectCollisionBounds(tile, destX, destY, size);
						break;
					case TileKind.Ellipse:
						yield return GetEllipseCollisionBounds(tile, destX, destY, size);
						break;
					case TileKind.Bezier:
						yield return GetBezierCollisionBounds(tile, destX, destY);
						break;
					// Water, climbable and horizon yield nothing; Sprite and Video have no case
					// and also yield nothing.
					case TileKind.Water:
					case TileKind.Climbable:
					case TileKind.Horizon:
						break;
				}
			}
		}
	}

	private Rectangle GetRectCollisionBounds(TileInstance tile, float x, float y, Point size)
	{
		return TileRenderUtils.GetRotatedAABB(new Rectangle((int)x, (int)y, size.X, size.Y), tile.RotationDeg);
	}

	/// <summary>
	/// An ellipse uses the same box as a rect, so its collision area covers its full bounding box.
	/// </summary>
	private Rectangle GetEllipseCollisionBounds(TileInstance tile, float x, float y, Point size)
	{
		return TileRenderUtils.GetRotatedAABB(new Rectangle((int)x, (int)y, size.X, size.Y), tile.RotationDeg);
	}

	/// <summary>
	/// With no points, falls back to the base-size box; otherwise the result bounds every anchor
	/// and both handles after stretching, rotating and placing them.
	/// </summary>
	private Rectangle GetBezierCollisionBounds(TileInstance tile, float x, float y)
	{
		if (tile.BezierPoints == null || tile.BezierPoints.Count == 0)
		{
			var baseSize = TileRenderUtils.GetBaseSize(tile, null);
			return TileRenderUtils.GetRotatedAABB(new Rectangle((int)x, (int)y, baseSize.X, baseSize.Y), tile.RotationDeg);
		}

		// Clamping to 1 keeps the scale division below from dividing by zero.
		float baseWidth = Math.Max(1, tile.ShapeWidth);
		float baseHeight = Math.Max(1, tile.ShapeHeight);
		var extraX = Math.Max(0, tile.StretchX);
		var extraY = Math.Max(0, tile.StretchY);
		// For example, ShapeWidth 100 and StretchX 50 give scaleX 1.5 and a pivot x of 75, the
		// centre of the stretched shape.
		float scaleX = (baseWidth + extraX) / baseWidth;
		float scaleY = (baseHeight + extraY) / baseHeight;
		float rotation = MathHelper.ToRadians(tile.RotationDeg);
		var pivot = new Vector2((baseWidth + extraX) * 0.5f, (baseHeight + extraY) * 0.5f);

		float minX = float.MaxValue, minY = float.MaxValue;
		float maxX = float.MinValue, maxY = float.MinValue;

		foreach (var point in tile.BezierPoints)
		{
			// Points are scaled first, then rotated about the stretched centre, then offset by the
			// copy's origin.
			var transformedPos = Rotate(new Vector2(point.Position.X * scaleX, point.Position.Y * scaleY) - pivot, rotation) + pivot;
			var worldPos = new Vector2(x, y) + transformedPos;

			minX = MathF.Min(minX, worldPos.X);
			minY = MathF.Min(minY, worldPos.Y);
			maxX = MathF.Max(maxX, worldPos.X);
			maxY = MathF.Max(maxY, worldPos.Y);

			var scaledHandleIn = new Vector2(
				point.HandleIn.X * scaleX,
				point.HandleIn.Y * scaleY);
			var scaledHandleOut = new Vector2(
				point.HandleOut.X * scaleX,
				point.HandleOut.Y * scaleY);
			// Handles are treated as positions in shape space, the same as anchors, not as offsets
			// from their anchor.
			var transformedHandleIn = Rotate(scaledHandleIn - pivot, rotation) + pivot;
			var transformedHandleOut = Rotate(scaledHandleOut - pivot, rotation) + pivot;
			var worldHandleIn = new Vector2(x, y) + transformedHandleIn;
			var worldHandleOut = new Vector2(x, y) + transformedHandleOut;

			minX = MathF.Min(minX, MathF.Min(worldHandleIn.X, worldHandleOut.X));
			minY = MathF.Min(minY, MathF.Min(worldHandleIn.Y, worldHandleOut.Y));
			maxX = MathF.Max(maxX, MathF.Max(worldHandleIn.X, worldHandleOut.X));
			maxY = MathF.Max(maxY, MathF.Max(worldHandleIn.Y, worldHandleOut.Y));
		}

		// Floor and ceiling widen the box to whole pixels: minX 10.4 and maxX 20.2 give left 10
		// and width 11.
		var left = (int)MathF.Floor(minX);
		var top = (int)MathF.Floor(minY);
		var width = (int)MathF.Ceiling(maxX) - left;
		var height = (int)MathF.Ceiling(maxY) - top;

		return new Rectangle(left, top, Math.Max(1, width), Math.Max(1, height));
	}

	/// <summary>
	/// Standard 2D rotation, counterclockwise in y-up terms, which appears clockwise on a y-down
	/// screen.
	/// </summary>
	private static Vector2 Rotate(Vector2 v, float rotation)
	{
		var s = MathF.Sin(rotation);
		var c = MathF.Cos(rotation);
		return new Vector2(v.X * c - v.Y * s, v.X * s + v.Y * c);
	}
}
