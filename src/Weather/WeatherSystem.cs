using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Selvador.Data;
using Selvador.World;

namespace Selvador.Weather;

/// <summary>
/// Manages the active weather simulation (Rain, Snow, Heat) and its effect on the world and player.
/// </summary>
public sealed class WeatherSystem
{
    // Screen-to-world conversion offsets for editor mode.
    // These values convert screen coordinates to room coordinates when drawing weather in the editor.
    private const int EditorYOffset = 67;  // Vertical offset from editor UI
    private const int EditorXOffset = 13;   // Horizontal offset from editor UI

    private WeatherData _data;
    private WeatherEffectData? _activeEffectCopy;
    private float _activeEffectRemainingTime;
    private float _minuteTimer;
    private float _heatTime; // For animating waves/shimmer
    private bool _isFadingOut;
    private bool _isRampingUp;
    private int _targetParticleCount;
    private float _rampUpTimer;
    private const float RampUpInterval = 0.05f; // Seconds between added particles during rain ramp-up
    public bool IsEditorMode { get; set; }


    private static readonly Rectangle GameplayRect = new(13, 78, 454, 190);
    
    // Gameplay Rain Density:
    // I1=2(R2), I2=4(R3), I3=7(R4), I4=10(R5), I5=15(R6), I6=27(R7), I7=49(R8), I8=89(R9), I9=161(R10), I10=292(R11), I11=529(R12), I12=960(R13)
    private static readonly int[] RainDropCounts = new[] 
    { 
        (int)(4 * 0.5f), (int)(8 * 0.5f), (int)(14 * 0.5f), (int)(20 * 0.5f), (int)(30 * 0.5f), 
        (int)(54 * 0.5f), (int)(98 * 0.5f), (int)(178 * 0.5f), (int)(322 * 0.5f), (int)(584 * 0.5f), 
        (int)(1058 * 0.5f), (int)(1920 * 0.5f) 
    };

    // Gameplay Snow Density:
    // I1=1, I2=2, I3=4, I4=7, I5=10, I6=18, I7=33, I8=59, I9=107, I10=195, I11=353, I12=640
    private static readonly int[] SnowFlakeCounts = new[] 
    { 
        1, 2, 4, 7, 10, 
        18, 33, 59, 107, 195, 
        353, 640 
    };

    public WeatherType? ActiveWeather => _activeEffectCopy?.Type;
    public bool IsRaining => _activeEffectCopy?.Type == WeatherType.Rain;
    public bool IsSnowing => _activeEffectCopy?.Type == WeatherType.Snow;
    public bool IsHeat => _activeEffectCopy?.Type == WeatherType.Heat;
    public bool IsRainingOnPlayer { get; private set; }
    public bool IsSnowingOnPlayer { get; private set; }
    
    // Weather hit tracking
    private const float WeatherHitFlagDuration = 5f; // Flag persists for 5 seconds after hit
    private float _timeSinceLastWeatherHit;
    public bool IsPlayerHitByWeather => _timeSinceLastWeatherHit < WeatherHitFlagDuration;

    // Debug counters
    private int _debugUpdateCount;
    private float _debugLogTimer;
    private Random _random;

    // Simulation state
    private List<RainDrop> _rainDrops = new();
    private List<Splash> _splashes = new();
    private List<SnowFlake> _snowFlakes = new();
    private Dictionary<Point, float> _snowAccumulation = new();
    private List<HeatShimmer> _heatShimmers = new();

    public WeatherSystem(WeatherData data)
    {
        _data = data;
        _random = new Random();
        _minuteTimer = 55f; // Trigger an early check
        _timeSinceLastWeatherHit = WeatherHitFlagDuration + 1f; // Start with flag off
    }

    public void UpdateData(WeatherData data)
    {
        _data = data;
    }

    public float ActiveEffectRemainingTime => _activeEffectCopy == null ? 0f : _activeEffectRemainingTime;

    public void ForceStartWeather(WeatherType type)
    {
        // Find an effect of this type in our data to use as a base
        WeatherEffectData? baseEffect = null;
        foreach (var e in _data.Effects)
        {
            if (e.Type == type && e.Enabled)
            {
                baseEffect = e;
                break;
            }
        }

        // If no enabled one exists, take any effect of this type
        if (baseEffect == null)
        {
            foreach (var e in _data.Effects)
            {
                if (e.Type == type)
                {
                    baseEffect = e;
                    break;
                }
            }
        }

        // If none exists at all, create a temporary one
        if (baseEffect == null)
        {
            baseEffect = new WeatherEffectData
            {
                Type = type,
                Enabled = true,
                ChancePerMinute = 1.0f,
                DurationMin = 30f,
                DurationMax = 60f,
                RainIntensity = 6,
                SnowIntensity = 6,
                HeatIntensity = 0.5f
            };
        }

        StartWeather(baseEffect);
    }

    public void ForceStartWeatherEffect(WeatherEffectData effect)
    {
        StartWeather(effect);
    }

    public void StopWeather()
    {
        _activeEffectCopy = null;
        _activeEffectRemainingTime = 0f;
        _isFadingOut = false;
        _isRampingUp = false;
        _targetParticleCount = 0;
        _rainDrops.Clear();
        _splashes.Clear();
        _snowFlakes.Clear();
        _snowAccumulation.Clear();
        _heatShimmers.Clear();
        IsRainingOnPlayer = false;
        IsSnowingOnPlayer = false;
    }

    public void Update(GameTime gameTime, Room room, CollisionWorld collision, Rectangle playerHitbox)
    {
        float dt = (float)gameTime.ElapsedGameTime.TotalSeconds;

        // Debug tracking
        _debugUpdateCount++;
        _debugLogTimer += dt;

        // Track time since last weather hit
        _timeSinceLastWeatherHit += dt;

        // 1. Update current weather duration
        if (_activeEffectCopy != null)
        {
            // We still decrement the clock during fade-out so particles can fall out
            _activeEffectRemainingTime -= dt;

            if (_activeEffectRemainingTime <= 0f && !_isFadingOut)
            {
                _isFadingOut = true;
            }

            if (_isFadingOut)
            {
                // Only clear once all particles are gone
                if (_rainDrops.Count == 0 && _snowFlakes.Count == 0 && _splashes.Count == 0 && _heatShimmers.Count == 0)
                {
                    _activeEffectCopy = null;
                    _isFadingOut = false;
                    _snowAccumulation.Clear();
                    IsRainingOnPlayer = false;
                    IsSnowingOnPlayer = false;
                }
            }
        }

        // 2. Minute timer - roll for new weather
        _minuteTimer += dt;
        if (_minuteTimer >= 60f)
        {
            _minuteTimer = 0f;
            TryStartNewWeather();
        }



        // 3. Simulate particles
        if (_activeEffectCopy != null)
        {
            switch (_activeEffectCopy.Type)
            {
                case WeatherType.Rain:
                    UpdateRain(dt, room, collision, playerHitbox);
                    break;
                case WeatherType.Snow:
                    UpdateSnow(dt, room, collision, playerHitbox);
                    break;
                case WeatherType.Heat:
                    UpdateHeat(dt);
                    break;
            }
        }
    }

    private void TryStartNewWeather()
    {
        if (_activeEffectCopy != null) return;

        var enabledEffects = new List<WeatherEffectData>();
        foreach (var e in _data.Effects)
        {
            if (e.Enabled && e.ChancePerMinute > 0)
            {
                enabledEffects.Add(e);
            }
        }

        if (enabledEffects.Count == 0) return;

        // Roll for each enabled weather type
        foreach (var effect in enabledEffects)
        {
            if (_random.NextSingle() < effect.ChancePerMinute)
            {
                StartWeather(effect);
                return;
            }
        }
    }

    private void StartWeather(WeatherEffectData effect)
    {
        _isFadingOut = false;
        _rampUpTimer = 0f;
        
        // Handle missing or invalid duration values (e.g., 0 from old editor files)
        float durationMin = effect.DurationMin;
        float durationMax = effect.DurationMax;
        
        // If both are 0 or invalid, use default duration range
        if (durationMin <= 0f && durationMax <= 0f)
        {
            durationMin = 30f;
            durationMax = 60f;
        }
        else if (durationMin <= 0f)
        {
            durationMin = durationMax > 0f ? durationMax * 0.5f : 30f;
        }
        else if (durationMax <= 0f)
        {
            durationMax = durationMin * 2f;
        }
        
        _activeEffectCopy = new WeatherEffectData
        {
            Type = effect.Type,
            Enabled = effect.Enabled,
            ChancePerMinute = effect.ChancePerMinute,
            DurationMin = durationMin,
            DurationMax = durationMax,
            RainIntensity = effect.RainIntensity,
            SnowIntensity = effect.SnowIntensity,
            HeatIntensity = effect.HeatIntensity
        };

        float effectiveMax = Math.Max(durationMin, durationMax);
        float effectiveMin = durationMin;
        
        // Pick duration between min and max (guaranteed to be valid now)
        float rawDuration = effectiveMin + ((float)this._random.NextDouble() * (effectiveMax - effectiveMin));
        _activeEffectRemainingTime = Math.Max(5f, rawDuration); // Ensure at least 5 seconds

        _rainDrops.Clear();
        _splashes.Clear();
        _snowFlakes.Clear();
        _heatShimmers.Clear();
        IsRainingOnPlayer = false;
        IsSnowingOnPlayer = false;

        if (effect.Type == WeatherType.Rain)
        {
            InitializeRain(effect);
        }
        else if (effect.Type == WeatherType.Snow)
        {
            InitializeSnow(effect);
        }
        else if (effect.Type == WeatherType.Heat)
        {
            InitializeHeat(effect);
        }
    }
    
    // Droplet Fall Speed Constants:
    private const float RainDropletFallSpeed = 200.0f; // Droplets falling direction - base vertical speed (pixels/second)
    // Snow Flake Fall Speed Constants:
    private const float SnowFlakeFallSpeed = 30.0f; // Snow flakes falling direction - base vertical speed (pixels/second)
    
    private void InitializeRain(WeatherEffectData effect)
    {
        _rainDrops.Clear();
        _splashes.Clear();

        int intensityIndex = Math.Clamp(effect.RainIntensity, 1, 12) - 1;
        _targetParticleCount = RainDropCounts[intensityIndex];
        
        // Start gradual ramp-up
        _isRampingUp = true;
        _rampUpTimer = 0f;

        // Start with one particle
        _rainDrops.Add(CreateNewRainDrop());
    }
    
    private void InitializeSnow(WeatherEffectData effect)
    {
        _snowFlakes.Clear();
        _snowAccumulation.Clear();

        int intensityIndex = Math.Clamp(effect.SnowIntensity, 1, 12) - 1;
        _targetParticleCount = SnowFlakeCounts[intensityIndex];
        
        // Start gradual ramp-up
        _isRampingUp = true;
        _rampUpTimer = 0f;

        // Start with one particle
        _snowFlakes.Add(CreateNewSnowFlake());
    }
    
    private void InitializeHeat(WeatherEffectData effect)
    {
        _heatShimmers.Clear();
        _heatTime = 0f;

        // Target is HeatIntensity 0-1 to 20-100 shimmers
        int targetCount = (int)(20 + effect.HeatIntensity * 80);
        _targetParticleCount = targetCount;
        _isRampingUp = true;
        _rampUpTimer = 0f;

        // Start with one particle
        _heatShimmers.Add(CreateNewHeatShimmer());
    }
    
    private HeatShimmer CreateNewHeatShimmer()
    {
        return new HeatShimmer
        {
            Position = new Vector2(
                GameplayRect.X + _random.NextSingle() * GameplayRect.Width,
                GameplayRect.Bottom - 10 - _random.NextSingle() * 30f
            ),
            Life = 2f + _random.NextSingle() * 2f,
            Phase = _random.NextSingle() * MathF.PI * 2f,
            Speed = 15f + _random.NextSingle() * 25f
        };
    }

    private void UpdateRain(float dt, Room room, CollisionWorld collision, Rectangle playerHitbox)
    {
        if (_activeEffectCopy == null) 
        {
            return;
        }
        
        // Gradual ramp-up: add more droplets over time
        if (_isRampingUp && !_isFadingOut)
        {
            const float rampUpInterval = 0.05f; // Add particles every 0.05 seconds
            _rampUpTimer += dt;
            
            // Fill bucket: add all particles that should exist by now
            // We don't break the loop so it can fill in one frame if the timer is high
            while (_rampUpTimer >= rampUpInterval && _rainDrops.Count < _targetParticleCount)
            {
                _rampUpTimer -= rampUpInterval;
                _rainDrops.Add(CreateNewRainDrop());
            }
            
            if (_rainDrops.Count >= _targetParticleCount)
            {
                _isRampingUp = false;
            }
        }

        IsRainingOnPlayer = CheckRainOnPlayer(playerHitbox, room, collision);

        for (int i = _rainDrops.Count - 1; i >= 0; i--)
        {
            var drop = _rainDrops[i];
            drop.Position += drop.Velocity * dt;
            drop.Life -= dt * 0.5f;

            int px = (int)drop.Position.X;
            int py = (int)drop.Position.Y;

            // Track whether this rain drop hits the player hitbox
            if (playerHitbox.Contains(px, py))
            {
                _timeSinceLastWeatherHit = 0f;
            }

            // Check screen bounds (cover top/left/right)
            if (px < GameplayRect.Left || px >= GameplayRect.Right || py >= GameplayRect.Bottom)
            {
                // Respawn at top if still active, remove if fading
                if (_isFadingOut)
                {
                    _rainDrops.RemoveAt(i);
                    continue;
                }
                
                RespawnRainDrop(drop);
                continue; // Skip other checks since we respawned
            }
            else if (room.IsLayer2SolidPixel(px, py))
            {
                // Solid on Layer2 - create splash effect
                _splashes.Add(new Splash
                {
                    Position = drop.Position,
                    Life = 0.3f,
                    Size = 1.0f + _random.NextSingle() * 2f
                });
                
                // Respawn at top if still active, remove if fading
                if (_isFadingOut)
                {
                    _rainDrops.RemoveAt(i);
                    continue;
                }
                
                _rainDrops.RemoveAt(i);
                _rainDrops.Add(CreateNewRainDrop()); // Replace with new drop
            }
            else if (room.IsWaterPixel(px, py))
            {
                // Hit water - create ripple effect
                _splashes.Add(new Splash
                {
                    Position = drop.Position,
                    Life = 0.2f,
                    Size = 0.5f + _random.NextSingle() * 1f
                });
                
                // Respawn at top if still active, remove if fading
                if (_isFadingOut)
                {
                    _rainDrops.RemoveAt(i);
                    continue;
                }
                
                _rainDrops.RemoveAt(i);
                _rainDrops.Add(CreateNewRainDrop());
            }
        }

        // Update splashes
        for (int i = _splashes.Count - 1; i >= 0; i--)
        {
            var s = _splashes[i];
            s.Life -= dt;
            if (s.Life <= 0) _splashes.RemoveAt(i);
        }
    }
    
    private void RespawnRainDrop(RainDrop drop)
    {
        drop.Position = new Vector2(
            GameplayRect.X + _random.NextSingle() * GameplayRect.Width,
            GameplayRect.Y - 10
        );
        drop.Velocity = new Vector2(-30f + _random.NextSingle() * 60f, RainDropletFallSpeed + _random.NextSingle() * 300f);
        drop.Life = 1.0f;
    }
    
    private RainDrop CreateNewRainDrop()
    {
        // Spawn above the gameplay area
        return new RainDrop
        {
            Position = new Vector2(
                GameplayRect.X + _random.NextSingle() * GameplayRect.Width,
                GameplayRect.Y - 10 // Start above gameplay area
            ),
            Velocity = new Vector2(-30f + _random.NextSingle() * 60f, RainDropletFallSpeed + _random.NextSingle() * 300f),
            Life = 1.0f
        };
    }

    private void UpdateSnow(float dt, Room room, CollisionWorld collision, Rectangle playerHitbox)
    {
        if (_activeEffectCopy == null) return;
        
        // Gradual ramp-up: add more snow flakes over time
        if (_isRampingUp && !_isFadingOut)
        {
            const float rampUpInterval = 0.1f; // Add snow flakes slightly slower than rain
            _rampUpTimer += dt;
            
            // Fill bucket
            while (_rampUpTimer >= rampUpInterval && _snowFlakes.Count < _targetParticleCount)
            {
                _rampUpTimer -= rampUpInterval;
                _snowFlakes.Add(CreateNewSnowFlake());
            }
            
            if (_snowFlakes.Count >= _targetParticleCount)
            {
                _isRampingUp = false;
            }
        }

        IsSnowingOnPlayer = CheckSnowOnPlayer(playerHitbox, room, collision);

        for (int i = _snowFlakes.Count - 1; i >= 0; i--)
        {
            var flake = _snowFlakes[i];
            
            // Snow floats differently - more swing
            flake.Position += flake.Velocity * dt;
            flake.Velocity.X += (float)Math.Sin(_heatTime * 2f + flake.Position.X * 0.01f) * 10f * dt; // Snow swing
            flake.Life -= dt * 0.2f;

            int px = (int)flake.Position.X;
            int py = (int)flake.Position.Y;

            // Track whether this snow flake hits the player hitbox
            if (playerHitbox.Contains(px, py))
            {
                _timeSinceLastWeatherHit = 0f;
            }

            // Check screen bounds (cover top/left/right)
            if (px < GameplayRect.Left || px >= GameplayRect.Right || py >= GameplayRect.Bottom)
            {
                if (_isFadingOut)
                {
                    _snowFlakes.RemoveAt(i);
                    continue;
                }
                
                RespawnSnowFlake(flake);
                continue;
            }
            else if (room.IsWaterPixel(px, py))
            {
                _snowFlakes.RemoveAt(i);
                
                if (!_isFadingOut)
                {
                    _snowFlakes.Add(CreateNewSnowFlake());
                }
            }
            else if (room.IsLayer2SolidPixel(px, py))
            {
                var pt = new Point(px, py);
                if (!_snowAccumulation.ContainsKey(pt)) _snowAccumulation[pt] = 0;
                
                const float accumulationRate = 0.1f;
                const float maxAccumulationHeight = 3f;
                if (_snowAccumulation[pt] < maxAccumulationHeight)
                {
                    _snowAccumulation[pt] += accumulationRate * dt;
                    if (_snowAccumulation[pt] > maxAccumulationHeight) _snowAccumulation[pt] = maxAccumulationHeight;
                }
                
                _snowFlakes.RemoveAt(i);
                if (!_isFadingOut)
                {
                    _snowFlakes.Add(CreateNewSnowFlake());
                }
            }
        }
    }
    
    private void RespawnSnowFlake(SnowFlake flake)
    {
        flake.Position = new Vector2(
            GameplayRect.X + _random.NextSingle() * GameplayRect.Width,
            GameplayRect.Y - 10
        );
        flake.Velocity = new Vector2(-20f + _random.NextSingle() * 40f, SnowFlakeFallSpeed + _random.NextSingle() * 50f);
        flake.Size = 1f + _random.NextSingle() * 2f;
        flake.Life = 1.0f;
    }
    
    private SnowFlake CreateNewSnowFlake()
    {
        return new SnowFlake
        {
            Position = new Vector2(
                GameplayRect.X + _random.NextSingle() * GameplayRect.Width,
                GameplayRect.Y - 10
            ),
            Velocity = new Vector2(-20f + _random.NextSingle() * 40f, SnowFlakeFallSpeed + _random.NextSingle() * 50f),
            Size = 1f + _random.NextSingle() * 2f,
            Life = 1.0f
        };
    }

    private void UpdateHeat(float dt)
    {
        if (_activeEffectCopy == null) return;
        _heatTime += dt;

        // Gradual ramp-up: add more shimmer spots over time
        if (_isRampingUp && !_isFadingOut)
        {
            const float rampUpInterval = 0.075f; // Add shimmers slightly slower
            _rampUpTimer += dt;
            
            // Fill bucket
            while (_rampUpTimer >= rampUpInterval && _heatShimmers.Count < _targetParticleCount)
            {
                _rampUpTimer -= rampUpInterval;
                _heatShimmers.Add(CreateNewHeatShimmer());
            }
            
            if (_heatShimmers.Count >= _targetParticleCount)
            {
                _isRampingUp = false;
            }
        }

        for (int i = _heatShimmers.Count - 1; i >= 0; i--)
        {
            var shimmer = _heatShimmers[i];
            shimmer.Position.Y -= shimmer.Speed * dt;
            shimmer.Position.X += MathF.Sin(_heatTime * 3f + shimmer.Phase) * 15f * dt;
            shimmer.Life -= dt;

            if (shimmer.Life <= 0 || shimmer.Position.Y < GameplayRect.Top)
            {
                // Respawn at bottom if still active, remove if fading
                if (_isFadingOut)
                {
                    _heatShimmers.RemoveAt(i);
                    continue;
                }
                
                RespawnHeatShimmer(shimmer);
            }
        }
    }
    
    private void RespawnHeatShimmer(HeatShimmer shimmer)
    {
        shimmer.Position = new Vector2(
            GameplayRect.X + _random.NextSingle() * GameplayRect.Width,
            GameplayRect.Bottom - 10 - _random.NextSingle() * 30
        );
        shimmer.Life = 2f + _random.NextSingle() * 2f;
        shimmer.Phase = _random.NextSingle() * MathF.PI * 2f;
        shimmer.Speed = 15f + _random.NextSingle() * 25f;
    }

    private bool CheckRainOnPlayer(Rectangle playerHitbox, Room room, CollisionWorld collision)
    {
        // Check if player hitbox is under a roof in Layer2.
        // We perform a simple ray check upwards from the player's center.
        int x = playerHitbox.X + playerHitbox.Width / 2;
        for (int y = playerHitbox.Top - 1; y >= 0; y--)
        {
            // If we hit something solid on Layer2 (Roof/Ceiling), player is shielded.
            if (room.IsLayer2SolidPixel(x, y))
            {
                return false;
            }
        }
        return true; // No roof above player
    }
    
    private bool CheckSnowOnPlayer(Rectangle playerHitbox, Room room, CollisionWorld collision)
    {
        // Same logic as rain
        return CheckRainOnPlayer(playerHitbox, room, collision);
    }

    public void DrawRain(SpriteBatch spriteBatch, Texture2D pixel)
    {
        if (!IsRaining || _activeEffectCopy == null) return;

        // Debug draw counter
        _drawDebugCounter++;

        // drop.Position is in full room coordinates (0-479, 0-269) from CreateNewRainDrop
        // Adjust for editor cameraOffset during drawing
        int drawXOffset = IsEditorMode ? -EditorXOffset : 0;
        int drawYOffset = IsEditorMode ? -EditorYOffset : 0;
        
        var dropRect = new Rectangle(0, 0, 1, 3); // Thin vertical line
        foreach (var drop in _rainDrops)
        {
            float alpha = MathF.Min(1.0f, drop.Life);
            Color col = new(150, 150, 255, (int)(200 * alpha));
            spriteBatch.Draw(pixel, new Vector2((int)drop.Position.X + drawXOffset, (int)drop.Position.Y + drawYOffset), dropRect, col);
        }

        foreach (var s in _splashes)
        {
            float alpha = MathF.Min(1.0f, s.Life / 0.3f);
            Color col = new(200, 200, 255, (int)(75 * alpha)); // 75 = 30% of 255
            int sz = (int)(s.Size * (1f - alpha));
            spriteBatch.Draw(pixel, new Vector2((int)s.Position.X + drawXOffset - sz, (int)s.Position.Y + drawYOffset - sz), new Rectangle(0, 0, sz * 2, sz * 2), col);
        }
    }

    public void DrawSnow(SpriteBatch spriteBatch, Texture2D pixel)
    {
        if (!IsSnowing || _activeEffectCopy == null) return;

        // snowFlake.Position is in full room coordinates (0-479, 0-269) from CreateNewSnowFlake
        // Adjust for editor cameraOffset during drawing
        int drawXOffset = IsEditorMode ? -EditorXOffset : 0;
        int drawYOffset = IsEditorMode ? -EditorYOffset : 0;

        foreach (var flake in _snowFlakes)
        {
            float alpha = MathF.Min(1.0f, flake.Life);
            Color col = new(255, 255, 255, (int)(255 * alpha));
            int sz = (int)flake.Size;
            spriteBatch.Draw(pixel, new Vector2((int)flake.Position.X + drawXOffset - sz, (int)flake.Position.Y + drawYOffset - sz), new Rectangle(0, 0, sz * 2, sz * 2), col);
        }

        var snowCol = new Color(255, 255, 255, 200);
        foreach (var kvp in _snowAccumulation)
        {
            if (kvp.Value > 0f)
            {
                int height = (int)kvp.Value;
                spriteBatch.Draw(pixel, new Vector2(kvp.Key.X + drawXOffset - 1, kvp.Key.Y + drawYOffset), new Rectangle(0, 0, 3, height), snowCol);
            }
        }
    }

    public void DrawHeat(SpriteBatch spriteBatch, Texture2D pixel)
    {
        if (!IsHeat || _activeEffectCopy == null) return;

        // Shimmer.Position is in full room coordinates from CreateNewHeatShimmer
        // Adjust for editor cameraOffset during drawing
        int drawXOffset = IsEditorMode ? -EditorXOffset : 0;
        int drawYOffset = IsEditorMode ? -EditorYOffset : 0;

        // Specialized heat shimmer effect: vertical heat waves with golden/orange colors
        // The effect is subtle and semi-transparent, creating a heat distortion visual

        float heatIntensity = _activeEffectCopy.HeatIntensity;

        var lineRect = new Rectangle(0, 0, 1, 1);  // 1x1 pixel for heat shimmer

        foreach (var shimmer in _heatShimmers)
        {
            float alpha = MathF.Min(1.0f, shimmer.Life / 1f);
            float shimmerAlpha = heatIntensity * 0.3f * alpha; // Heat shimmers are subtle
            
            // Heat shimmer color: warm golden/orange with high transparency
            Color shimmerColor = new(255, 200, 100, (int)(255 * shimmerAlpha));
            
            int x = (int)shimmer.Position.X + drawXOffset;
            int y = (int)shimmer.Position.Y + drawYOffset;
            
            // Draw a subtle vertical heat wave effect using multiple small vertical segments
            // This creates the "shimmering" appearance of heat waves
            // Each segment has a slight horizontal offset that varies over time to create wave motion
            int shimmerCount = 3 + (int)(shimmer.Phase % 3); // 3-5 vertical segments per shimmer
            for (int j = 0; j < shimmerCount; j++)
            {
                int vertOffset = j;
                // Horizontal wobble based on time and shimmer phase - creates the wave distortion effect
                int horzOffset = (int)(MathF.Sin(_heatTime * 5f + shimmer.Phase + j * 0.5f) * 2f);
                
                spriteBatch.Draw(pixel, 
                    new Vector2(x + horzOffset, y + vertOffset), 
                    lineRect, shimmerColor);
            }
        }
    }
    
    // Heat distortion offset for everything behind/in front of the gameplay area
    // This creates the actual heat shimmer visual effect (like looking through a mirage)
    public float GetHeatDistortionOffset(float x, float y)
    {
        if (!IsHeat || _activeEffectCopy == null) return 0f;
        
        float heatIntensity = _activeEffectCopy.HeatIntensity;
        
        // Simple sine wave distortion - points move slightly up/down based on sine wave
        // This makes everything appear wavy like heat rising from the ground
        return (float)(System.Math.Sin(_heatTime * 2f + x * 0.05f + y * 0.05f) * heatIntensity * 2f);
    }

    // Debug counter for draw calls
    private int _drawDebugCounter;
}

internal class RainDrop
{
    public Vector2 Position;
    public Vector2 Velocity;
    public float Life;
}

internal class Splash
{
    public Vector2 Position;
    public float Life;
    public float Size;
}

internal class SnowFlake
{
    public Vector2 Position;
    public Vector2 Velocity;
    public float Size;
    public float Life;
}

internal class HeatShimmer
{
    public Vector2 Position;
    public float Life;
    public float Phase;
    public float Speed;
}
