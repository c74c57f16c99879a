/*
 * Owns six render targets of the given size, addressed by indices 1 to 6. Callers can redirect
 * drawing into one of them, or clear one while keeping the current binding, and then composite all
 * six with one SpriteBatch. DrawLayers issues only Draw calls, so the caller must already have
 * begun the batch.
 */
using System;
using Xna = Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Selvador.Graphics;

public sealed class LayerRenderer : IDisposable
{
    private readonly RenderTarget2D[] _layers;
    private readonly GraphicsDevice _graphicsDevice;

    public LayerRenderer(GraphicsDevice graphicsDevice, int width, int height)
    {
        _graphicsDevice = graphicsDevice;
        _layers = new RenderTarget2D[6];

        // Create 6 render targets (one per layer)
        for (int i = 0; i < 6; i++)
        {
            _layers[i] = new RenderTarget2D(
                graphicsDevice,
                width,
                height,
                false,
                SurfaceFormat.Color,
                DepthFormat.None,
                0,
                RenderTargetUsage.PreserveContents
            );
        }
    }

    public RenderTarget2D GetLayer(int layerIndex)
    {
        if (layerIndex < 1 || layerIndex > 6)
            throw new ArgumentOutOfRangeException(nameof(layerIndex), "Layer must be between 1 and 6");

        // Indices are one-based, so layer 1 is array slot 0.
        return _layers[layerIndex - 1];
    }

    public void SetRenderTarget(int layerIndex)
    {
        if (layerIndex < 1 || layerIndex > 6)
            throw new ArgumentOutOfRangeException(nameof(layerIndex), "Layer must be between 1 and 6");

        _graphicsDevice.SetRenderTarget(_layers[layerIndex - 1]);
    }

    public void ClearLayer(int layerIndex, Xna.Color color)
    {
        // The current bindings are saved first so that clearing a layer does not leave later
        // drawing redirected into it.
        var previousTargets = _graphicsDevice.GetRenderTargets();
        SetRenderTarget(layerIndex);
        _graphicsDevice.Clear(color);
        RestoreRenderTarget(previousTargets);
    }

    public void RestoreRenderTarget(RenderTargetBinding[] previousTargets)
    {
        // An empty binding list means the back buffer was active, and setting null restores it.
        if (previousTargets != null && previousTargets.Length > 0)
            _graphicsDevice.SetRenderTargets(previousTargets);
        else
            _graphicsDevice.SetRenderTarget(null);
    }

    public void DrawLayers(SpriteBatch spriteBatch)
    {
        // Layer 1 is drawn first, so higher layers paint over lower ones; each is drawn at the
        // origin, unscaled and untinted.
        for (int i = 0; i < 6; i++)
        {
            spriteBatch.Draw(_layers[i], Xna.Vector2.Zero, Xna.Color.White);
        }
    }

    public void Dispose()
    {
        foreach (var layer in _layers)
        {
            layer?.Dispose();
        }
    }
}
