/*
 * Holds one room's id, localized name, neighbouring room ids, tilemap, entities and pixel size,
 * and drives per-frame entity updates and layered drawing. It also builds two per-pixel boolean
 * masks by drawing parts of layer 2 into an off-screen target and reading alpha back: one from
 * layer 2 tiles other than the cloud tilesheet, and one from the cloud tiles only. Each mask is
 * cached and rebuilt only when the room size or the tilesheet name changes, or after its
 * Invalidate call, and mask lookups count as misses until a mask is built. Every entity loop here
 * skips entities whose RoomId differs from this room or that are not visible.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Selvador.Entities;

namespace Selvador.World;

public sealed class Room
{
	/// <summary>
	/// Fallback name; never null, because the constructor and SetName turn null into an empty
	/// string.
	/// </summary>
	private string _name;
	private Dictionary<string, string>? _namesByLanguage;
	private string _currentLanguage = "ENGLISH";

	public int Id { get; }
	/// <summary>
	/// Tries the current language, then ENGLISH, then the plain name; with names {ENGLISH: Cave,
	/// FRENCH: Grotte} and current language german, this returns Cave.
	/// </summary>
	public string Name
	{
		get
		{
			if (_namesByLanguage == null || _namesByLanguage.Count <= 0)
			{
				return _name;
			}

			if (!_namesByLanguage.TryGetValue(_currentLanguage, out var localized))
			{
				return _namesByLanguage.TryGetValue("ENGLISH", out var fallback) ? fallback : _name;
			}

			return localized;
		}
	}

	public int East { get; private set; }
	public int West { get; private set; }
	public int North { get; private set; }
	public int South { get; private set; }

	public List<Entity> Entities { get; } = new();
	public Tilemap Map { get; }

	public int PixelWidth { get; }
	public int PixelHeight { get; }

	public Room(int id, string name, int east, int west, int north, int south, Tilemap map, int pixelWidth, int pixelHeight)
	{
		Id = id;
		_name = name ?? string.Empty;
		East = east;
		West = west;
		North = north;
		South = south;
		Map = map;
		PixelWidth = pixelWidth;
		PixelHeight = pixelHeight;
	}

	public void SetEast(int roomId) => East = roomId;
	public void SetWest(int roomId) => West = roomId;
	public void SetNorth(int roomId) => North = roomId;
	public void SetSouth(int roomId) => South = roomId;
	/// <summary>
	/// The ENGLISH entry is updated only when localized names already exist; a later
	/// SetNamesByLanguage replaces the whole dictionary.
	/// </summary>
	public void SetName(string name)
	{
		_name = name ?? string.Empty;
		if (_namesByLanguage != null)
		{
			_namesByLanguage["ENGLISH"] = _name;
		}
	}

	public void SetNamesByLanguage(Dictionary<string, string> names)
	{
		// Copied with a case-insensitive comparer, so input keys that differ only by case make the
		// copy throw ArgumentException.
		_namesByLanguage = new Dictionary<string, string>(names, StringComparer.OrdinalIgnoreCase);
	}

	public void SetCurrentLanguage(string language)
	{
		// Null or empty resets to ENGLISH.
		_currentLanguage = string.IsNullOrEmpty(language) ? "ENGLISH" : language;
	}

	public void Update(GameTime gameTime)
	{
		// Walking from the end lets an update remove its own entity without skipping the rest;
		// entities appended during the loop are not updated this frame.
		var dt = (float)gameTime.ElapsedGameTime.TotalSeconds;
		for (var i = Entities.Count - 1; i >= 0; i--)
		{
			var entity = Entities[i];
			if (entity.RoomId != Id || !entity.Visible)
			{
				continue;
			}

			entity.Update(dt);
		}
	}

	/// <summary>
	/// Owned by the room: it is disposed when replaced, invalidated or when the room is disposed.
	/// </summary>
	private Texture2D? _cachedLayer1;
	/// <summary>
	/// Row-major, index y * width + x; width, height and source tilesheet are stored so the cache
	/// check can spot a stale mask.
	/// </summary>
	private bool[]? _layer2CollisionMask;
	private int _layer2CollisionWidth;
	private int _layer2CollisionHeight;
	private string? _layer2CollisionMaskSource;
	private bool[]? _cloudMask;
	private int _cloudMaskWidth;
	private int _cloudMaskHeight;
	private string? _cloudMaskSource;

	/// <summary>
	/// Only layers 1, 2 and 4 draw anything; any other value does nothing.
	/// </summary>
	public void DrawLayer(SpriteBatch spriteBatch, TilemapRenderer tilemapRenderer, int layer, GraphicsDevice graphicsDevice)
	{
		switch (layer)
		{
			case 1:
				// Draw cached Layer 1 texture if available, otherwise render layer1 tiles directly.
				if (_cachedLayer1 != null)
				{
					// Drawn at the origin with no tint, so the cached texture must already be in
					// room coordinates.
					spriteBatch.Draw(_cachedLayer1, Vector2.Zero, Color.White);
				}
				else
				{
					tilemapRenderer.DrawLayer(spriteBatch, Map, 1);
				}
				break;

			case 2:
				// Layer 2: render layer 2 tiles + entities
				tilemapRenderer.DrawLayer(spriteBatch, Map, 2);
				foreach (var entity in Entities)
				{
					if (entity.RoomId != Id || !entity.Visible)
						continue;
					// Item and animated entities are skipped in this pass.
					if (entity is ItemEntity || entity is AnimatedEntity)
						continue;
					entity.Draw(spriteBatch);
				}
				break;

			case 4:
				// Layer 4: render layer 4 tiles
				tilemapRenderer.DrawLayer(spriteBatch, Map, 4);
				break;
		}
	}

	/// <summary>
	/// Takes ownership of the texture and disposes the previous one.
	/// </summary>
	public void SetCachedLayer1(Texture2D texture)
	{
		_cachedLayer1?.Dispose();
		_cachedLayer1 = texture;
	}

	public void InvalidateLayer1Cache()
	{
		_cachedLayer1?.Dispose();
		_cachedLayer1 = null;
	}

	public void InvalidateLayer2CollisionMask()
	{
		_layer2CollisionMask = null;
		_layer2CollisionWidth = 0;
		_layer2CollisionHeight = 0;
		_layer2CollisionMaskSource = null;
	}

	/// <summary>
	/// Returns early on a cache hit, meaning the mask exists, its size matches and the source name
	/// matches ignoring case; a room size of zero or less leaves any old mask unchanged.
	/// </summary>
	public void EnsureLayer2CollisionMask(TilemapRenderer tilemapRenderer, GraphicsDevice graphicsDevice, SpriteBatch spriteBatch, string cloudTilesheet)
	{
		if (_layer2CollisionMask != null &&
			_layer2CollisionWidth == PixelWidth &&
			_layer2CollisionHeight == PixelHeight &&
			string.Equals(_layer2CollisionMaskSource, cloudTilesheet, StringComparison.OrdinalIgnoreCase))
		{
			return;
		}

		if (PixelWidth <= 0 || PixelHeight <= 0)
		{
			return;
		}

		// Saving the bound targets lets the caller's setup be restored after the off-screen draw.
		var previousTargets = graphicsDevice.GetRenderTargets();
		// Disposed when the method returns, after the pixels have been read back.
		using var renderTarget = new RenderTarget2D(graphicsDevice, PixelWidth, PixelHeight, false, SurfaceFormat.Color, DepthFormat.None);
		graphicsDevice.SetRenderTarget(renderTarget);
		// Clearing to transparent gives unpainted pixels alpha 0, which makes them non-solid.
		graphicsDevice.Clear(Color.Transparent);

		spriteBatch.Begin(
			sortMode: SpriteSortMode.Deferred,
			blendState: BlendState.AlphaBlend,
			samplerState: SamplerState.PointClamp,
			depthStencilState: DepthStencilState.None,
			rasterizerState: RasterizerState.CullNone);
		// Water, climbable and cloud-sheet tiles are left out, so only the remaining layer 2 tiles
		// block; clouds get their own mask.
		tilemapRenderer.DrawExactLayerExcludingSource(
			spriteBatch,
			Map,
			2,
			Vector2.Zero,
			Color.White,
			includeWater: false,
			includeClimbable: false,
			excludedSource: cloudTilesheet);
		spriteBatch.End();

		// With no earlier targets, null rebinds the back buffer.
		if (previousTargets != null && previousTargets.Length > 0)
		{
			graphicsDevice.SetRenderTargets(previousTargets);
		}
		else
		{
			graphicsDevice.SetRenderTarget(null);
		}

		var pixels = new Color[PixelWidth * PixelHeight];
		renderTarget.GetData(pixels);
		var mask = new bool[pixels.Length];
		for (var i = 0; i < pixels.Length; i++)
		{
			// Any alpha above zero counts, so semi-transparent edge pixels are solid too.
			mask[i] = pixels[i].A > 0;
		}

		_layer2CollisionMask = mask;
		_layer2CollisionWidth = PixelWidth;
		_layer2CollisionHeight = PixelHeight;
		_layer2CollisionMaskSource = cloudTilesheet;
	}

	public void InvalidateCloudMask()
	{
		_cloudMask = null;
		_cloudMaskWidth = 0;
		_cloudMaskHeight = 0;
		_cloudMaskSource = null;
	}

	/// <summary>
	/// A blank tilesheet name clears the mask and records that name, so IsCloudPixel then always
	/// returns false; this check comes before the cache test.
	/// </summary>
	public void EnsureCloudMask(TilemapRenderer tilemapRenderer, GraphicsDevice graphicsDevice, SpriteBatch spriteBatch, string cloudTilesheet)
	{
		if (string.IsNullOrWhiteSpace(cloudTilesheet))
		{
			_cloudMask = null;
			_cloudMaskWidth = 0;
			_cloudMaskHeight = 0;
			_cloudMaskSource = cloudTilesheet;
			return;
		}

		if (_cloudMask != null &&
			_cloudMaskWidth == PixelWidth &&
			_cloudMaskHeight == PixelHeight &&
			string.Equals(_cloudMaskSource, cloudTilesheet, StringComparison.OrdinalIgnoreCase))
		{
			return;
		}

		if (PixelWidth <= 0 || PixelHeight <= 0)
		{
			return;
		}

		var previousTargets = graphicsDevice.GetRenderTargets();
		using var renderTarget = new RenderTarget2D(graphicsDevice, PixelWidth, PixelHeight, false, SurfaceFormat.Color, DepthFormat.None);
		graphicsDevice.SetRenderTarget(renderTarget);
		graphicsDevice.Clear(Color.Transparent);

		spriteBatch.Begin(
			sortMode: SpriteSortMode.Deferred,
			blendState: BlendState.AlphaBlend,
			samplerState: SamplerState.PointClamp,
			depthStencilState: DepthStencilState.None,
			rasterizerState: RasterizerState.CullNone);
		// Only tiles from the cloud tilesheet are drawn into this mask.
		tilemapRenderer.DrawExactLayerClouds(
			spriteBatch,
			Map,
			2,
			Vector2.Zero,
			Color.White,
			cloudTilesheet);
		spriteBatch.End();

		if (previousTargets != null && previousTargets.Length > 0)
		{
			graphicsDevice.SetRenderTargets(previousTargets);
		}
		else
		{
			graphicsDevice.SetRenderTarget(null);
		}

		var pixels = new Color[PixelWidth * PixelHeight];
		renderTarget.GetData(pixels);
		var mask = new bool[pixels.Length];
		for (var i = 0; i < pixels.Length; i++)
		{
			mask[i] = pixels[i].A > 0;
		}

		_cloudMask = mask;
		_cloudMaskWidth = PixelWidth;
		_cloudMaskHeight = PixelHeight;
		_cloudMaskSource = cloudTilesheet;
	}

	/// <summary>
	/// Pixels outside the room are never solid; inside, the tile mask is checked first, then the
	/// bounds of visible, item-solid ItemEntity instances.
	/// </summary>
	public bool IsLayer2SolidPixel(int x, int y)
	{
		if (x < 0 || y < 0 || x >= PixelWidth || y >= PixelHeight)
		{
			return false;
		}

		// Check layer 2 cached mask (tiles)
		var hit = false;
		// The extra bounds check guards against a mask built for a different room size.
		if (_layer2CollisionMask != null && x < _layer2CollisionWidth && y < _layer2CollisionHeight)
		{
			var index = y * _layer2CollisionWidth + x;
			hit = _layer2CollisionMask[index];
		}

		if (hit)
		{
			return true;
		}

		// Check ItemEntity visuals
		foreach (var entity in Entities)
		{
			if (entity.RoomId != Id || !entity.Visible || !entity.ItemSolid)
			{
				continue;
			}

			if (entity is not ItemEntity)
			{
				continue;
			}

			// Bounds use half-open ranges, so a 16-wide entity at X 10 covers columns 10 to 25.
			if (entity.Bounds.Contains(x, y))
			{
				return true;
			}
		}

		return false;
	}

	/// <summary>
	/// Does nothing unless the buffer holds exactly PixelWidth * PixelHeight pixels; solid pixels
	/// become white and all others transparent.
	/// </summary>
	public void FillCollisionDebugPixels(Color[] buffer)
	{
		if (buffer == null || buffer.Length != PixelWidth * PixelHeight)
		{
			return;
		}

		var total = PixelWidth * PixelHeight;
		for (var i = 0; i < total; i++)
		{
			buffer[i] = Color.Transparent;
		}

		// The mask is copied only when its size matches the room exactly, since indexes are shared
		// with the buffer.
		if (_layer2CollisionMask != null &&
			_layer2CollisionWidth == PixelWidth &&
			_layer2CollisionHeight == PixelHeight)
		{
			for (var i = 0; i < total; i++)
			{
				if (_layer2CollisionMask[i])
				{
					buffer[i] = Color.White;
				}
			}
		}

		foreach (var entity in Entities)
		{
			if (entity.RoomId != Id || !entity.Visible || !entity.ItemSolid)
			{
				continue;
			}

			if (entity is not ItemEntity)
			{
				continue;
			}

			var bounds = entity.Bounds;
			// Entity bounds are clipped to the room on all four sides, so partly offscreen items
			// never write outside the buffer.
			for (var y = bounds.Top; y < bounds.Bottom && y < PixelHeight; y++)
			{
				if (y < 0)
				{
					continue;
				}

				for (var x = bounds.Left; x < bounds.Right && x < PixelWidth; x++)
				{
					if (x < 0)
					{
						continue;
					}

					var index = y * PixelWidth + x;
					buffer[index] = Color.White;
				}
			}
		}
	}

	public bool IsCloudPixel(int x, int y)
	{
		if (_cloudMask == null)
		{
			return false;
		}

		// Bounds are checked against the mask's own size, not the room's.
		if (x < 0 || y < 0 || x >= _cloudMaskWidth || y >= _cloudMaskHeight)
		{
			return false;
		}

		var index = y * _cloudMaskWidth + x;
		return _cloudMask[index];
	}

	/// <summary>
	/// Not cached: every call scans all tiles and every repeat copy, testing each copy's rotated
	/// bounding box with half-open edges.
	/// </summary>
	public bool IsWaterPixel(int x, int y)
	{
		foreach (var tile in Map.Tiles)
		{
			if (tile.Kind != TileKind.Water)
			{
				continue;
			}

			var size = TileRenderUtils.GetBaseSize(tile, null);
			foreach (var destination in TileRenderUtils.EnumerateTileDestinations(tile, size))
			{
				var bounds = TileRenderUtils.GetRotatedAABB(destination, tile.RotationDeg);
				if (x >= bounds.Left && x < bounds.Right && y >= bounds.Top && y < bounds.Bottom)
				{
					return true;
				}
			}
		}

		return false;
	}

	/// <summary>
	/// Unlike DrawLayer, this draws the whole map and every visible entity, items included.
	/// </summary>
	public void Draw(SpriteBatch spriteBatch, TilemapRenderer tilemapRenderer)
	{
		tilemapRenderer.Draw(spriteBatch, Map);
		foreach (var entity in Entities)
		{
			if (entity.RoomId != Id || !entity.Visible)
			{
				continue;
			}

			entity.Draw(spriteBatch);
		}
	}

	/// <summary>
	/// Only the layer-1 texture needs releasing; the masks are plain managed arrays.
	/// </summary>
	public void Dispose()
	{
		_cachedLayer1?.Dispose();
		_cachedLayer1 = null;
	}
}
