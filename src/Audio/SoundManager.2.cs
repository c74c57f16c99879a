using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Media;

namespace Selvador.Audio;

/// <summary>
/// SoundManager is responsible for loading and playing sound effects and background music.
/// It handles:
/// - Loading audio files from the audio directory
/// - Managing loaded sounds with filenames as keys
/// - Playing sound effects and music with volume control
/// - Supporting looping backgrounds with OGG format for optimal compression
/// 
/// The filename acts as a unique key for each sound, making it easy to reference
/// sounds throughout the game (e.g., "jump.ogg", "background.ogg").
/// </summary>
[SuppressMessage("ReSharper", "ClassNeverInstantiated.Global", Justification = "Instantiated by the game framework as part of the Selvador game loop.")]
[SuppressMessage("ReSharper", "UnusedType.Global", Justification = "Used by the game framework as part of the Selvador game loop.")]
public sealed class SoundManager
{
    private enum MusicFadeMode
    {
        None,
        FadeIn,
        FadeOut
    }

    private const float MusicFadeOutDurationSeconds = 1.0f;
    private const float MusicFadeInDurationSeconds = 0.3f;

    private float _preMuffleMusicVolume = 1.0f;
    private float _globalMusicVolume = 1.0f;
    private float _globalSfxVolume = 1.0f;
    private float _musicVolumeRequested = 1.0f;

    private readonly string _audioDirectory;
    private readonly Dictionary<string, SoundEffect> _sounds = new();
    private readonly Dictionary<string, Song> _music = new();
    private string? _currentMusicFile;
    private int _musicLoopsRemaining;
    private bool _musicLoopInfinite;
    private bool _musicFadeActive;
    private float _musicFadeRemaining;
    private float _musicFadeDuration;
    private float _musicFadeStartVolume;
    private float _musicFadeTargetVolume;
    private MusicFadeMode _musicFadeMode;
    private string? _pendingCrossfadeFile;
    private int _pendingCrossfadeLoops;
    private float _pendingCrossfadeVolume = 1.0f;
    private bool _pauseMuffleActive;

    /// <summary>
    /// True if music finished playing on this frame.
    /// </summary>
    public bool MusicFinished { get; private set; }

    /// <summary>
    /// Initializes a new instance of the SoundManager class.
    /// </summary>
    /// <param name="audioDirectory">Directory where audio files are located (default: Data/Audio).</param>
    public SoundManager(string audioDirectory = "Data/Audio")
    {
        _audioDirectory = audioDirectory;
    }

    /// <summary>
    /// Loads and stores a sound effect using the filename as a key.
    /// </summary>
    /// <param name="fileName">The filename to use as the key (e.g., "jump.wav").</param>
    /// <returns>True if the sound was successfully loaded; false otherwise.</returns>
    public bool LoadSound(string? fileName)
    {
        if (string.IsNullOrWhiteSpace(fileName))
        {
            return false;
        }

        if (_sounds.ContainsKey(fileName))
        {
            return true; // already loaded
        }

        try
        {
            var fullPath = Path.Combine(AppContext.BaseDirectory, _audioDirectory.Replace('/', Path.DirectorySeparatorChar), fileName);

            if (!File.Exists(fullPath))
            {
                return false;
            }

            using var source = File.OpenRead(fullPath);
            var sfx = SoundEffect.FromStream(source);
            _sounds[fileName] = sfx;
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Preloads a background music file into the cache.
    /// </summary>
    /// <param name="fileName">Filename to preload.</param>
    /// <returns>True when loaded; otherwise false.</returns>
    public bool LoadMusic(string? fileName)
    {
        if (string.IsNullOrWhiteSpace(fileName))
        {
            return false;
        }

        if (_music.ContainsKey(fileName))
        {
            return true;
        }

        try
        {
            if (!string.Equals(Path.GetExtension(fileName), ".ogg", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            var fullPath = Path.Combine(AppContext.BaseDirectory, _audioDirectory.Replace('/', Path.DirectorySeparatorChar), fileName);
            if (!File.Exists(fullPath))
            {
                return false;
            }

            var song = Song.FromUri(fileName, new Uri(fullPath));
            _music[fileName] = song;
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Plays background music for the game.
    /// This is optimized for large background files using OGG compression.
    /// After the specified loop count, background playback is automatically stopped.
    /// </summary>
    /// <param name="fileName">Filename of the music file to play (e.g., "background.ogg").</param>
    /// <param name="loopCount">Number of loop passes; 0 or less (the default) loops forever.</param>
    /// <param name="volume">Volume from 0.0 to 1.0 (default: 1.0).</param>
    public bool PlayMusic(string? fileName, int loopCount = 0, float volume = 1f)
    {
        if (string.IsNullOrWhiteSpace(fileName))
        {
            return false;
        }

        if (!_music.TryGetValue(fileName, out var song))
        {
            if (!LoadMusic(fileName))
            {
                return false;
            }

            song = _music[fileName];
        }

        StopMusic(null, false);
        MusicFinished = false;

        _currentMusicFile = fileName;
        _musicVolumeRequested = Math.Clamp(volume, 0f, 1f);

        var targetVolume = _musicVolumeRequested * _globalMusicVolume;

        _musicFadeActive = true;
        _musicFadeMode = MusicFadeMode.FadeIn;
        _musicFadeRemaining = MusicFadeInDurationSeconds;
        _musicFadeDuration = MusicFadeInDurationSeconds;
        _musicFadeStartVolume = 0f;
        _musicFadeTargetVolume = targetVolume;
        MediaPlayer.Volume = 0f;

        if (loopCount <= 0)
        {
            _musicLoopInfinite = true;
            _musicLoopsRemaining = 0;
            MediaPlayer.IsRepeating = true;
        }
        else
        {
            _musicLoopInfinite = false;
            _musicLoopsRemaining = Math.Max(0, loopCount);
            MediaPlayer.IsRepeating = false;
            // first play already counted
            if (_musicLoopsRemaining > 0)
            {
                _musicLoopsRemaining--;
            }
        }

        MediaPlayer.Play(song);
        return true;
    }

    public void CrossFadeTo(string? fileName, float crossfadeDurationSeconds = 1.0f, int loopCount = 0, float volume = 1.0f)
    {
        if (string.IsNullOrWhiteSpace(fileName))
        {
            return;
        }

        if (MediaPlayer.State == MediaState.Stopped || _currentMusicFile == null)
        {
            // If nothing's playing, just start the new track immediately.
            PlayMusic(fileName, loopCount, volume);
            return;
        }

        _pendingCrossfadeFile = fileName;
        _pendingCrossfadeLoops = loopCount;
        _pendingCrossfadeVolume = Math.Clamp(volume, 0f, 1f);

        // Begin fading out current music; Update() will switch when done.
        if (!_musicFadeActive || _musicFadeMode != MusicFadeMode.FadeOut)
        {
            _musicFadeActive = true;
            _musicFadeMode = MusicFadeMode.FadeOut;
            _musicFadeRemaining = Math.Max(0.01f, crossfadeDurationSeconds);
            _musicFadeDuration = _musicFadeRemaining;
            _musicFadeStartVolume = MediaPlayer.Volume;
            _musicFadeTargetVolume = 0f;
            _musicVolumeRequested = 0f;
        }
    }

    /// <summary>
    /// Stops background music playback.
    /// </summary>
    /// <param name="fileName">Optional filename to stop only if it matches the current track.</param>
    /// <param name="fadeOut">Whether to fade music out over one second.</param>
    public void StopMusic(string? fileName = null, bool fadeOut = true)
    {
        if (!string.IsNullOrWhiteSpace(fileName) &&
            !string.Equals(fileName, _currentMusicFile, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        if (MediaPlayer.State == MediaState.Stopped)
        {
            StopMusicImmediate();
            return;
        }

        if (!fadeOut)
        {
            StopMusicImmediate();
            return;
        }

        _pendingCrossfadeFile = null;

        if (!_musicFadeActive || _musicFadeMode != MusicFadeMode.FadeOut)
        {
            _musicFadeActive = true;
            _musicFadeMode = MusicFadeMode.FadeOut;
            _musicFadeRemaining = MusicFadeOutDurationSeconds;
            _musicFadeDuration = MusicFadeOutDurationSeconds;
            _musicFadeStartVolume = MediaPlayer.Volume;
            _musicFadeTargetVolume = 0f;
            _musicVolumeRequested = 0f;
        }
    }

    /// <summary>
    /// Sets the music volume.
    /// </summary>
    /// <param name="volume">Volume from 0.0 to 1.0.</param>
    /// <param name="fileName">Optional filename to apply only to a matching track.</param>
    public void SetMusicVolume(float volume, string? fileName = null)
    {
        if (!string.IsNullOrWhiteSpace(fileName) &&
            !string.Equals(fileName, _currentMusicFile, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        _musicVolumeRequested = Math.Clamp(volume, 0f, 1f);
        var effectiveVolume = _musicVolumeRequested * _globalMusicVolume;

        // When a fixed volume is set directly, cancel any ongoing music fade.
        _musicFadeActive = false;
        _musicFadeMode = MusicFadeMode.None;

        if (_pauseMuffleActive)
        {
            _preMuffleMusicVolume = effectiveVolume;
            MediaPlayer.Volume = Math.Max(0f, effectiveVolume * 0.4f);
        }
        else
        {
            MediaPlayer.Volume = effectiveVolume;
        }
    }

    /// <summary>
    /// Sets the global multiplier used for current and future music playback.
    /// </summary>
    /// <param name="volume">Volume from 0.0 to 1.0.</param>
    public void SetGlobalMusicVolume(float volume)
    {
        _globalMusicVolume = Math.Clamp(volume, 0f, 1f);
        var target = _musicVolumeRequested * _globalMusicVolume;

        // If there is no current music, nothing else to do.
        if (_currentMusicFile is null)
        {
            return;
        }

        if (_musicFadeActive)
        {
            // Let the fade continue from the current volume towards the updated target.
            _musicFadeTargetVolume = target;
        }

        if (_pauseMuffleActive)
        {
            _preMuffleMusicVolume = target;
            MediaPlayer.Volume = Math.Max(0f, target * 0.4f);
        }
        else
        {
            MediaPlayer.Volume = target;
        }
    }

    /// <summary>
    /// Sets the global multiplier used for sound effects.
    /// </summary>
    /// <param name="volume">Volume from 0.0 to 1.0.</param>
    public void SetGlobalSfxVolume(float volume)
    {
        _globalSfxVolume = Math.Clamp(volume, 0f, 1f);
    }

    /// <summary>
    /// Pauses background music playback.
    /// </summary>
    public void PauseMusic()
    {
        if (MediaPlayer.State == MediaState.Playing)
        {
            MediaPlayer.Pause();
        }
    }

    /// <summary>
    /// Resumes paused background music playback.
    /// </summary>
    public void ResumeMusic()
    {
        if (MediaPlayer.State == MediaState.Paused)
        {
            MediaPlayer.Resume();
        }
    }

    public void SetPauseMuffle(bool active)
    {
        if (active == _pauseMuffleActive)
        {
            return;
        }

        _pauseMuffleActive = active;

        if (active)
        {
            _preMuffleMusicVolume = _musicVolumeRequested * _globalMusicVolume;
            MediaPlayer.Volume = Math.Max(0f, _preMuffleMusicVolume * 0.4f);
        }
        else
        {
            MediaPlayer.Volume = _preMuffleMusicVolume;
        }
    }

    /// <summary>
    /// Update method to track when background music finishes the requested loop count.
    /// If a fade is active, advances it and clears the flag when complete.
    /// </summary>
    public void Update(float dt)
    {
        if (_currentMusicFile is null)
        {
            return;
        }

        if (_musicFadeActive)
        {
            var duration = _musicFadeDuration;

            _musicFadeRemaining -= Math.Max(0f, dt);
            var t = duration <= 0f ? 1f : Math.Clamp(1f - (_musicFadeRemaining / duration), 0f, 1f);
            var fadeVolume = MathHelper.Lerp(_musicFadeStartVolume, _musicFadeTargetVolume, t);
            if (_pauseMuffleActive)
            {
                _preMuffleMusicVolume = fadeVolume;
                fadeVolume = Math.Max(0f, fadeVolume * 0.4f);
            }
            MediaPlayer.Volume = fadeVolume;

            if (_musicFadeRemaining <= 0f)
            {
                if (_musicFadeMode == MusicFadeMode.FadeOut)
                {
                    var nextFile     = _pendingCrossfadeFile;
                    var nextLoops    = _pendingCrossfadeLoops;
                    var nextVolume   = _pendingCrossfadeVolume;

                    StopMusicImmediate();

                    if (!string.IsNullOrEmpty(nextFile))
                    {
                        PlayMusic(nextFile, nextLoops, nextVolume);
                    }

                    // After starting the new track (which sets its own state), there's nothing more to do this frame.
                    return;
                }

                _musicFadeActive = false;
                _musicFadeMode   = MusicFadeMode.None;
            }
        }

        if (_musicLoopInfinite)
        {
            return;
        }

        // If music has stopped and no loops remain, auto-stop.
        if (MediaPlayer.State == MediaState.Stopped)
        {
            if (_musicLoopsRemaining > 0)
            {
                _musicLoopsRemaining--;

                // Re-play song immediately (start next loop).
                if (_music.TryGetValue(_currentMusicFile, out var song))
                {
                    MediaPlayer.Play(song);
                }
                else
                {
                    // In case cache was cleared unexpectedly, stop silent.
                    StopMusic(null, true);
                }
            }
            else
            {
                MusicFinished = true;
                StopMusic(null, true);
            }
        }
    }

    /// <summary>
    /// Clears the MusicFinished flag from the prior frame.
    /// </summary>
    public void ClearMusicFinished()
    {
        MusicFinished = false;
    }

    private void StopMusicImmediate()
    {
        if (MediaPlayer.State != MediaState.Stopped)
        {
            MediaPlayer.Stop();
        }
        MediaPlayer.IsRepeating = false;

        _currentMusicFile        = null;
        _musicLoopsRemaining     = 0;
        _musicLoopInfinite       = false;
        _musicFadeActive         = false;
        _musicFadeRemaining      = 0f;
        _musicFadeMode           = MusicFadeMode.None;
        _pendingCrossfadeFile    = null;
        _pendingCrossfadeLoops   = 0;
        _pendingCrossfadeVolume  = 1f;
    }

    /// <summary>
    /// Plays a sound effect (one-shot) with the specified filename.
    /// The sound must have been previously loaded using LoadSound.
    /// </summary>
    /// <param name="fileName">The filename key used when loading (e.g., "jump.wav").</param>
    /// <param name="volume">Volume from 0.0 to 1.0 (default: 1.0).</param>
    /// <param name="pitch">Pitch from -1.0 to 1.0, with 0.0 being normal (default: 0.0).</param>
    /// <param name="pan">Pan from -1.0 (left) to 1.0 (right), with 0.0 being center (default: 0.0).</param>
    public bool PlaySound(string fileName, float volume = 1f, float pitch = 0f, float pan = 0f)
    {
        if (!_sounds.TryGetValue(fileName, out var sfx))
        {
            // Sound not loaded yet
            return false;
        }

        try
        {
            var effectiveVolume = volume * _globalSfxVolume;
            sfx.Play(effectiveVolume, pitch, pan);
            return true;
        }
        catch (Exception)
        {
            // Silently ignore playback errors
            return false;
        }
    }

    /// <summary>
    /// Gets whether a sound is currently loaded with the given filename..
    /// </summary>
    /// <param name="fileName">The filename key to check.</param>
    /// <returns>True if the sound is loaded; false otherwise.</returns>
    public bool IsSoundLoaded(string fileName)
    {
        return _sounds.ContainsKey(fileName);
    }

    /// <summary>
    /// Unloads a sound to free up memory.
    /// </summary>
    /// <param name="fileName">The filename key of the sound to unload.</param>
    public void UnloadSound(string fileName)
    {
        if (_sounds.TryGetValue(fileName, out var sfx))
        {
            sfx.Dispose();
            _sounds.Remove(fileName);
        }
    }

    /// <summary>
    /// Unloads all sounds to free up memory.
    /// </summary>
    public void UnloadAll()
    {
        foreach (var sfx in _sounds.Values)
        {
            sfx.Dispose();
        }

        _sounds.Clear();

        StopMusic(null, false);

        foreach (var song in _music.Values)
        {
            song.Dispose();
        }
        _music.Clear();
    }
}
