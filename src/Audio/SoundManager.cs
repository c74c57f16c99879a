/*
 * Loads sound effects and .ogg songs from an audio folder under the application base directory,
 * caches them by file name and drives MonoGame's single MediaPlayer for background music.
 * PlayMusic starts a short fade-in, while StopMusic and CrossFadeTo start a fade-out. Update,
 * called each frame, advances these fades, starts a pending cross-fade track when its fade-out
 * ends and replays tracks that have a finite loop count. The music level is always a per-track
 * request times a global master. While the pause muffle is on, that level is cut to 40 percent
 * unless the pause menu preview is active. Sound effects scale by a separate global SFX volume.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Media;

namespace Selvador.Audio
{
    public sealed class SoundManager
    {
        /// <summary>
        /// Tells which way the single active fade moves; None always goes together with
        /// _musicFadeActive being false.
        /// </summary>
        private enum MusicFadeMode
        {
            None,
            FadeIn,
            FadeOut
        }

        /// <summary>
        /// Length of a fade-out started by StopMusic; cross-fades use the duration passed to
        /// CrossFadeTo.
        /// </summary>
        private const float MusicFadeOutDurationSeconds = 1.0f;
        private const float MusicFadeInDurationSeconds = 0.3f;

        private readonly string _audioDirectory;
        /// <summary>
        /// Caches are keyed by the file name exactly as passed in; a name is loaded once and reused
        /// until it is unloaded.
        /// </summary>
        private readonly Dictionary<string, SoundEffect> _sounds = new Dictionary<string, SoundEffect>();
        private readonly Dictionary<string, Song> _music = new Dictionary<string, Song>();
        /// <summary>
        /// Null whenever no track is owned; Update and SetGlobalMusicVolume skip music work while
        /// it is null.
        /// </summary>
        private string _currentMusicFile = null;
        /// <summary>
        /// Plays still owed after the current one on a finite loop; this is unused when
        /// _musicLoopInfinite is true.
        /// </summary>
        private int _musicLoopsRemaining = 0;
        private bool _musicLoopInfinite = false;
        /// <summary>
        /// Update raises this when a finite track ends with no plays left; it stays true until
        /// ClearMusicFinished or the next PlayMusic.
        /// </summary>
        public bool MusicFinished { get; private set; } = false;
        private bool _musicFadeActive = false;
        /// <summary>
        /// Seconds left in the current fade; Update counts it down and ends the fade at or below
        /// zero.
        /// </summary>
        private float _musicFadeRemaining = 0f;
        /// <summary>Full length of the current fade, used by Update to interpolate.</summary>
        private float _musicFadeTotalSeconds = 0f;
        private float _musicFadeStartVolume = 1f;
        private float _musicFadeTargetVolume = 0f;
        private MusicFadeMode _musicFadeMode = MusicFadeMode.None;
        /// <summary>
        /// The track, loop count and clamped volume to start when the current fade-out ends;
        /// StopMusicImmediate clears them.
        /// </summary>
        private string? _pendingCrossfadeFile = null;
        private int _pendingCrossfadeLoops = 0;
        private float _pendingCrossfadeVolume = 1f;
        /// <summary>
        /// The unmuffled effective level (request times master) that SetPauseMuffle restores when
        /// the muffle turns off.
        /// </summary>
        private float _preMuffleMusicVolume = 1f;
        /// <summary>Unmuffled baseline for global BGM master.</summary>
        private float _globalMusicVolume = 1f;
        private float _globalSfxVolume = 1f;
        /// <summary>
        /// Per-track request in the range 0..1; it is zeroed when a fade-out starts, so later
        /// recalculations aim at silence rather than back up.
        /// </summary>
        private float _musicVolumeRequested = 1f;
        private bool _pauseMuffleActive = false;
        /// <summary>While paused, pause menu controls may preview headroom without muffle until backing out.</summary>
        private bool _pauseMenuVolumePreviewActive = false;

        /// <summary>
        /// Stops the player at once and clears track, loop, fade and pending cross-fade state;
        /// volumes and MusicFinished are left as they are.
        /// </summary>
        private void StopMusicImmediate()
        {
            if (MediaPlayer.State != MediaState.Stopped)
            {
                MediaPlayer.Stop();
            }

            MediaPlayer.IsRepeating = false;
            _currentMusicFile = null;
            _musicLoopsRemaining = 0;
            _musicLoopInfinite = false;
            _musicFadeActive = false;
            _musicFadeRemaining = 0f;
            _musicFadeMode = MusicFadeMode.None;
            _pendingCrossfadeFile = null;
            _pendingCrossfadeLoops = 0;
            _pendingCrossfadeVolume = 1f;
        }

        public SoundManager(string audioDirectory = "Data/Audio")
        {
            _audioDirectory = audioDirectory;
        }

        /// <summary>
        /// Loads and caches an effect from base directory/audio directory/fileName. A name that is
        /// already cached returns true without touching disk, while a blank name, a missing file or
        /// any load exception returns false.
        /// </summary>
        public bool LoadSound(string fileName)
        {
            if (string.IsNullOrWhiteSpace(fileName))
                return false;

            if (_sounds.ContainsKey(fileName))
                return true;

            try
            {
                string baseDir = AppContext.BaseDirectory;
                // Normalize path separators for cross-platform compatibility
                string fullPath = Path.Combine(baseDir, _audioDirectory.Replace('/', Path.DirectorySeparatorChar), fileName);

                if (!File.Exists(fullPath))
                    return false;

                // The file stream is closed when the try block ends; only the decoded effect is
                // cached.
                using var stream = File.OpenRead(fullPath);
                var sound = SoundEffect.FromStream(stream);
                _sounds[fileName] = sound;
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Uses the same path rules as LoadSound, and the extension check ignores case, so
        /// Theme.OGG passes while theme.mp3 returns false.
        /// </summary>
        public bool LoadMusic(string fileName)
        {
            if (string.IsNullOrWhiteSpace(fileName))
                return false;

            if (_music.ContainsKey(fileName))
                return true;

            try
            {
                // Only .ogg is accepted for music
                string ext = Path.GetExtension(fileName);
                if (!string.Equals(ext, ".ogg", StringComparison.OrdinalIgnoreCase))
                {
                    return false; // Only .ogg format is supported
                }

                string baseDir = AppContext.BaseDirectory;
                // Normalize path separators for cross-platform compatibility
                string fullPath = Path.Combine(baseDir, _audioDirectory.Replace('/', Path.DirectorySeparatorChar), fileName);
                if (!File.Exists(fullPath))
                    return false;

                // The song is built from the absolute file URI and named by fileName.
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
        /// Play music. If loopCount &lt;= 0, the track repeats until stopped.
        /// For a single play, use loopCount = 1.
        /// </summary>
        public bool PlayMusic(string fileName, int loopCount = 0, float volume = 1.0f)
        {
            // Loads the track on demand, replaces whatever is playing without a fade, and fades
            // this track in from silence to request × master; it returns false only for a blank
            // name or a failed load.
            if (string.IsNullOrWhiteSpace(fileName))
                return false;

            if (!_music.TryGetValue(fileName, out Song? song))
            {
                if (!LoadMusic(fileName))
                    return false;
                song = _music[fileName];
            }

            // Stop current music immediately
            StopMusic(null, false);
            // A new track resets the finished flag even if it was never cleared.
            MusicFinished = false;

            _currentMusicFile = fileName;
            _musicVolumeRequested = Math.Clamp(volume, 0f, 1f);
            float targetVolume = _musicVolumeRequested * _globalMusicVolume;
            _musicFadeActive = true;
            _musicFadeMode = MusicFadeMode.FadeIn;
            _musicFadeRemaining = MusicFadeInDurationSeconds;
            _musicFadeTotalSeconds = _musicFadeRemaining;
            _musicFadeStartVolume = 0f;
            _musicFadeTargetVolume = targetVolume;
            // Starting at zero keeps the first frames silent until Update raises the level; the
            // fade target ignores the pause muffle, which Update applies when the fade-in ends.
            MediaPlayer.Volume = 0f;

            // Zero or negative counts repeat through the player itself, and Update never counts
            // them. With loopCount 3, two plays remain after this one, so Update replays the track
            // twice when the player stops, giving three plays in all.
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
                if (_musicLoopsRemaining > 0)
                    _musicLoopsRemaining--; // first play
            }

            MediaPlayer.Play(song);
            return true;
        }

        /// <summary>
        /// Fades the current track out and then starts fileName; with nothing playing or no current
        /// track it just calls PlayMusic. A call during a running fade-out only swaps the pending
        /// track and keeps that fade's timing, so the latest request wins.
        /// </summary>
        public void CrossFadeTo(string fileName, float crossfadeDurationSeconds = 1.0f, int loopCount = 0, float volume = 1.0f)
        {
            if (string.IsNullOrWhiteSpace(fileName))
                return;

            if (MediaPlayer.State == MediaState.Stopped || _currentMusicFile == null)
            {
                PlayMusic(fileName, loopCount, volume);
                return;
            }

            _pendingCrossfadeFile = fileName;
            _pendingCrossfadeLoops = loopCount;
            _pendingCrossfadeVolume = Math.Clamp(volume, 0f, 1f);

            if (!_musicFadeActive || _musicFadeMode != MusicFadeMode.FadeOut)
            {
                _musicFadeActive = true;
                _musicFadeMode = MusicFadeMode.FadeOut;
                // The 0.01 second floor makes a zero or negative duration still finish on the next
                // Update.
                _musicFadeRemaining = Math.Max(0.01f, crossfadeDurationSeconds);
                _musicFadeTotalSeconds = _musicFadeRemaining;
                _musicFadeStartVolume = MediaPlayer.Volume;
                _musicFadeTargetVolume = 0f;
                _musicVolumeRequested = 0f;
            }
        }

        /// <summary>
        /// Stop music. If fileName is provided, only stops if it matches the current music.
        /// </summary>
        public void StopMusic(string? fileName = null, bool fadeOut = true)
        {
            // A blank name means no filter; otherwise the name is compared to the current track
            // ignoring case.
            if (!string.IsNullOrWhiteSpace(fileName) && !string.Equals(fileName, _currentMusicFile, StringComparison.OrdinalIgnoreCase))
                return;

            // With the player already stopped there is nothing to fade, so only the state is
            // cleared.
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

            // A fade-out that is already running keeps its timing, and a pending cross-fade track
            // is dropped, so nothing starts when this fade-out ends.
            _pendingCrossfadeFile = null;
            if (!_musicFadeActive || _musicFadeMode != MusicFadeMode.FadeOut)
            {
                _musicFadeActive = true;
                _musicFadeMode = MusicFadeMode.FadeOut;
                _musicFadeRemaining = MusicFadeOutDurationSeconds;
                _musicFadeTotalSeconds = _musicFadeRemaining;
                _musicFadeStartVolume = MediaPlayer.Volume;
                _musicFadeTargetVolume = 0f;
                _musicVolumeRequested = 0f;
            }
        }

        /// <summary>
        /// Volume 0..1. Applies only if fileName matches the current music (or fileName is null).
        /// </summary>
        public void SetMusicVolume(float volume, string? fileName = null)
        {
            if (!string.IsNullOrWhiteSpace(fileName) && !string.Equals(fileName, _currentMusicFile, StringComparison.OrdinalIgnoreCase))
                return;

            // Setting a level cancels any fade, so a fade-out or cross-fade in progress stops
            // where it is and the track keeps playing. The new level also becomes the one restored
            // after the pause muffle.
            _musicVolumeRequested = Math.Clamp(volume, 0f, 1f);
            float effectiveUnmuffled = _musicVolumeRequested * _globalMusicVolume;
            _musicFadeActive = false;
            _musicFadeMode = MusicFadeMode.None;
            _preMuffleMusicVolume = effectiveUnmuffled;
            if (!_musicFadeActive)
            {
                MediaPlayer.Volume = MediaVolumeForPauseState(effectiveUnmuffled);
            }
        }

        /// <summary>
        /// Global BGM master, 0..1.
        /// Effective MediaPlayer volume = per-call volume request × this value.
        /// </summary>
        public void SetGlobalMusicVolume(float volume)
        {
            // The master is stored even with no track, so the next PlayMusic uses it. For example,
            // request 0.5 and master 0.8 give 0.4, or 0.16 while muffled.
            _globalMusicVolume = Math.Clamp(volume, 0f, 1f);
            float effectiveUnmuffled = _musicVolumeRequested * _globalMusicVolume;
            if (_currentMusicFile == null)
            {
                return;
            }

            // During a fade only the endpoint moves, so a fade-in lands on the new level; a
            // fade-out's request is zero, so its target stays zero.
            if (_musicFadeActive)
            {
                _musicFadeTargetVolume = effectiveUnmuffled;
            }

            _preMuffleMusicVolume = effectiveUnmuffled;
            if (!_musicFadeActive)
            {
                MediaPlayer.Volume = MediaVolumeForPauseState(effectiveUnmuffled);
            }
        }

        public void SetGlobalSfxVolume(float volume)
        {
            // Only later PlaySound calls are scaled; sounds that have already started keep their
            // level.
            _globalSfxVolume = Math.Clamp(volume, 0f, 1f);
        }

        /// <summary>
        /// Pause and resume act only from the matching player state, so repeated calls do nothing.
        /// Update still steps fades while paused, and the loop check waits because the state is
        /// Paused, not Stopped.
        /// </summary>
        public void PauseMusic()
        {
            if (MediaPlayer.State == MediaState.Playing)
            {
                MediaPlayer.Pause();
            }
        }

        public void ResumeMusic()
        {
            if (MediaPlayer.State == MediaState.Paused)
            {
                MediaPlayer.Resume();
            }
        }

        /// <summary>Reduces BGM while PAUSE menu is open.</summary>
        public void SetPauseMuffle(bool active)
        {
            if (active == _pauseMuffleActive)
            {
                return;
            }

            _pauseMuffleActive = active;
            if (!active)
            {
                _pauseMenuVolumePreviewActive = false;
            }

            if (active)
            {
                // Records request × master as the level to restore; during a fade the muffle is
                // left for Update to apply when a fade-in ends.
                _preMuffleMusicVolume = _musicVolumeRequested * _globalMusicVolume;
                if (!_musicFadeActive)
                {
                    MediaPlayer.Volume = MediaVolumeForPauseState(_preMuffleMusicVolume);
                }
            }
            else
            {
                // Turning the muffle off restores the recorded level directly, even during a fade,
                // and the next Update step then overwrites it.
                MediaPlayer.Volume = _preMuffleMusicVolume;
            }
        }

        /// <summary>While muffle is active, controls whether the pause menu applies full volume headroom for comfort.</summary>
        public void SetPauseMenuVolumePreviewActive(bool active)
        {
            // Preview matters only while the muffle is on, and outside it the call is ignored.
            // Turning preview on gives the full unmuffled level, and turning it off drops back to
            // 40 percent.
            if (!_pauseMuffleActive)
            {
                return;
            }

            if (_pauseMenuVolumePreviewActive == active)
            {
                return;
            }

            _pauseMenuVolumePreviewActive = active;
            float effectiveUnmuffled = _musicVolumeRequested * _globalMusicVolume;
            _preMuffleMusicVolume = effectiveUnmuffled;
            if (_currentMusicFile != null && !_musicFadeActive)
            {
                MediaPlayer.Volume = MediaVolumeForPauseState(effectiveUnmuffled);
            }
        }

        /// <summary>
        /// Maps an unmuffled level to the player volume. The level is unchanged unless the muffle
        /// is on without preview, when it drops to 40 percent, so 0.5 becomes 0.2. Negative input
        /// is floored at zero.
        /// </summary>
        private float MediaVolumeForPauseState(float effectiveUnmuffled)
        {
            if (!_pauseMuffleActive)
            {
                return Math.Max(0f, effectiveUnmuffled);
            }

            if (_pauseMenuVolumePreviewActive)
            {
                return Math.Max(0f, effectiveUnmuffled);
            }

            return Math.Max(0f, effectiveUnmuffled * 0.4f);
        }

        /// <summary>
        /// Advances the fade and ends it, and handles finite-loop replays and the finished flag;
        /// with no current track it does nothing.
        /// </summary>
        public void Update(float dt)
        {
            if (_currentMusicFile == null)
                return;

            if (_musicFadeActive)
            {
                float totalFadeSeconds = _musicFadeTotalSeconds;
                _musicFadeRemaining -= Math.Max(0f, dt);
                // t is the fraction of the fade that has elapsed. In a fade-in of 0.3 s total, a
                // dt of 0.1 leaves 0.2, so t is about 0.33 and the volume sits a third of the way
                // from start to target.
                float t = totalFadeSeconds <= 0f ? 1f : Math.Clamp(1f - (_musicFadeRemaining / totalFadeSeconds), 0f, 1f);
                MediaPlayer.Volume = MediaVolumeForPauseState(MathHelper.Lerp(_musicFadeStartVolume, _musicFadeTargetVolume, t));

                if (_musicFadeRemaining <= 0f)
                {
                    if (_musicFadeMode == MusicFadeMode.FadeOut)
                    {
                        // The pending values are copied first because StopMusicImmediate clears
                        // them. PlayMusic then starts the next track with its own fade-in, and the
                        // return skips this frame's loop check.
                        if (!string.IsNullOrEmpty(_pendingCrossfadeFile))
                        {
                            string nextFile = _pendingCrossfadeFile;
                            int nextLoops = _pendingCrossfadeLoops;
                            float nextVolume = _pendingCrossfadeVolume;

                            StopMusicImmediate();
                            PlayMusic(nextFile, nextLoops, nextVolume);
                            return;
                        }

                        StopMusicImmediate();
                        return;
                    }

                    // A finished fade-in settles on request × master, passed through the pause
                    // muffle in case it was turned on mid-fade.
                    _musicFadeActive = false;
                    _musicFadeMode = MusicFadeMode.None;
                    float effectiveUnmuffled = _musicVolumeRequested * _globalMusicVolume;
                    _preMuffleMusicVolume = effectiveUnmuffled;
                    MediaPlayer.Volume = MediaVolumeForPauseState(effectiveUnmuffled);
                }
            }

            // Endless tracks repeat through the player, so only finite ones are counted here.
            if (_musicLoopInfinite)
                return;

            // Check if current music finished
            if (MediaPlayer.State == MediaState.Stopped)
            {
                if (_musicLoopsRemaining > 0)
                {
                    _musicLoopsRemaining--;
                    // If the song is no longer cached, the track is stopped instead of replayed.
                    if (_music.TryGetValue(_currentMusicFile, out Song? song))
                    {
                        MediaPlayer.Play(song); // continue from top (whole track)
                    }
                    else
                    {
                        StopMusic(null, true);
                    }
                }
                else
                {
                    // No loops remaining: music finished playing
                    MusicFinished = true;
                    // The player is already stopped, so this clears the track at once; later
                    // Updates return early while MusicFinished stays true.
                    StopMusic(null, true);
                }
            }
        }

        /// <summary>Clears the MusicFinished flag after it's been handled.</summary>
        public void ClearMusicFinished()
        {
            MusicFinished = false;
        }

        /// <summary>
        /// Plays only an effect that is already loaded; unlike PlayMusic it never loads on demand,
        /// so an unknown name returns false. Volume is scaled by the SFX master, so 0.8 × 0.5 plays
        /// at 0.4, and any exception from playback returns false.
        /// </summary>
        public bool PlaySound(string fileName, float volume = 1.0f, float pitch = 0.0f, float pan = 0.0f)
        {
            if (!_sounds.TryGetValue(fileName, out SoundEffect? sound))
                return false;

            try
            {
                float originalVolume = volume;
                // Scale volume by global SFX volume
                float scaledVolume = originalVolume * _globalSfxVolume;
                sound.Play(scaledVolume, pitch, pan);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public bool IsSoundLoaded(string fileName)
        {
            return _sounds.ContainsKey(fileName);
        }

        /// <summary>
        /// Disposes and forgets one effect; an unknown name is ignored.
        /// </summary>
        public void UnloadSound(string fileName)
        {
            if (_sounds.TryGetValue(fileName, out SoundEffect? sound))
            {
                sound.Dispose();
                _sounds.Remove(fileName);
            }
        }

        /// <summary>
        /// Disposes every cached effect and song, and master volumes are kept. Music is stopped at
        /// once before the songs are disposed, so the player is not left on a disposed song. Later
        /// loads read from disk again.
        /// </summary>
        public void UnloadAll()
        {
            foreach (var sound in _sounds.Values)
            {
                sound.Dispose();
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
}
