/*
 * Data model for a room's layout: Tilemap keeps an ordered list of TileInstance records, each a
 * sprite, shape, water, climbable, horizon or video element with its placement, repeat, transform,
 * colour, lighting and video settings. BezierPoint stores one anchor and its two handles for
 * Bezier shapes. These types only hold data, which collision and drawing code read.
 */
using System.Collections.Generic;

namespace Selvador.World;

/// <summary>
/// Only Sprite tiles take their collision from sprite definitions; Rect, Ellipse and Bezier
/// describe their own geometry.
/// </summary>
public enum TileKind
{
	Sprite,
	Rect,
	Ellipse,
	Bezier,
	Water,
	Climbable,
	Horizon,
	Video
}

public sealed class TileInstance
{
	/// <summary>
	/// Defaults to Sprite; other kinds must be set after construction.
	/// </summary>
	public TileKind Kind { get; set; } = TileKind.Sprite;
	public string TileId { get; set; } = string.Empty;
	public string SpriteName { get; set; } = string.Empty;
	public float X { get; set; }
	public float Y { get; set; }
	public int Layer { get; set; }
	public int StretchX { get; set; }
	public int StretchY { get; set; }
	public int SkewV { get; set; }
	public int SkewH { get; set; }
	public TileSkewEasing SkewEasing { get; set; }
	/// <summary>
	/// Number of extra copies beyond the first, so 0 means a single tile; collision treats negative
	/// values as 0.
	/// </summary>
	public int RepeatX { get; set; }
	public int RepeatY { get; set; }
	/// <summary>
	/// Added to the base size to give the step between copies, so a negative offset makes copies
	/// overlap.
	/// </summary>
	public int RepeatOffsetX { get; set; }
	public int RepeatOffsetY { get; set; }
	public bool FlipH { get; set; }
	public bool FlipV { get; set; }
	/// <summary>
	/// Degrees; the Bezier collision code converts them to radians.
	/// </summary>
	public float RotationDeg { get; set; }
	public float Hue { get; set; }
	public Microsoft.Xna.Framework.Color? TintColor { get; set; }
	public List<Selvador.Data.ColorReplaceData> ColorReplacements { get; set; } = new();
	public Microsoft.Xna.Framework.Color FillColor { get; set; } = Microsoft.Xna.Framework.Color.White;
	public ClimbableKind ClimbKind { get; set; }
	/// <summary>
	/// Reference size for Bezier stretch scaling; collision treats values below 1 as 1.
	/// </summary>
	public int ShapeWidth { get; set; }
	public int ShapeHeight { get; set; }
	public Microsoft.Xna.Framework.Color? StrokeColor { get; set; }
	/// <summary>
	/// When empty, Bezier collision falls back to the tile's base-size box.
	/// </summary>
	public List<BezierPoint> BezierPoints { get; set; } = new();
	public int HorizonCrevices { get; set; }
	public int HorizonSeed { get; set; } = 1;
	public int HorizonFlatness { get; set; } = 20;
	public int HorizonRoughness { get; set; } = 50;
	public bool Locked { get; set; }
	public bool Modifiable { get; set; }
	public LightingMode LightingMode { get; set; }
	/// <summary>
	/// Collision queries skip such tiles entirely, whatever their kind.
	/// </summary>
	public bool IsDynamicLight { get; set; }
	public bool IsDynamicLightSource { get; set; }
	public bool LightIgnoreCollision { get; set; }
	public float LightIntensity { get; set; } = 1f;
	public float LightRange { get; set; } = 160f;
	public float LightAngleDeg { get; set; } = 360f;
	public float LightRotationDeg { get; set; }
	public float LightCoreWidth { get; set; }
	public float LightCoreHeight { get; set; }
	public int BloomIntensity { get; set; }
	public string VideoPath { get; set; } = string.Empty;
	public bool VideoLoop { get; set; } = true;
	public Selvador.Data.VideoPlaylistData? VideoPlaylist { get; set; }
	public int? CropX { get; set; }
	public int? CropY { get; set; }
	public int? CropWidth { get; set; }
	public int? CropHeight { get; set; }

	/// <summary>
	/// Always creates a Sprite tile; every setting not listed keeps its property default.
	/// </summary>
	public TileInstance(string spriteName, float x, float y, int layer = 0, int stretchX = 0, int stretchY = 0, int repeatX = 0, int repeatY = 0, int repeatOffsetX = 0, int repeatOffsetY = 0, float rotationDeg = 0f)
	{
		Kind = TileKind.Sprite;
		SpriteName = spriteName;
		X = x;
		Y = y;
		Layer = layer;
		StretchX = stretchX;
		StretchY = stretchY;
		RepeatX = repeatX;
		RepeatY = repeatY;
		RepeatOffsetX = repeatOffsetX;
		RepeatOffsetY = repeatOffsetY;
		RotationDeg = rotationDeg;
	}
}

/// <summary>
/// Position and both handles share one coordinate space relative to the shape's origin; handles are
/// not offsets from their anchor.
/// </summary>
public sealed class BezierPoint
{
	public Microsoft.Xna.Framework.Vector2 Position { get; set; }
	public Microsoft.Xna.Framework.Vector2 HandleIn { get; set; }
	public Microsoft.Xna.Framework.Vector2 HandleOut { get; set; }
}

public sealed class Tilemap
{
	/// <summary>
	/// Exposed as a mutable list, so callers can add or remove tiles directly.
	/// </summary>
	public List<TileInstance> Tiles { get; }

	public Tilemap()
	{
		Tiles = new List<TileInstance>();
	}

	public Tilemap(List<TileInstance> tiles)
	{
		// A given list is kept by reference, so outside changes show through; null becomes an
		// empty list.
		Tiles = tiles ?? new List<TileInstance>();
	}

	public void AddTile(TileInstance tile)
	{
		Tiles.Add(tile);
	}
}
