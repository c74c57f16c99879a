/*
 * Plays short face animations on a player who stands still. NotifyPlayerMovement marks the player
 * as moving or still. Update, called each frame with elapsed seconds and the available animations,
 * waits through a stretch of stillness, picks one animation by weighted chance and steps through
 * its frames. IsPlayingAnimation and GetCurrentFrame expose the result. Movement cuts a playing
 * animation short, and an animation that finishes on its own sets a random cooldown before the
 * next can start.
 */
using System;
using System.Collections.Generic;
using Selvador.Data;

namespace Selvador.Player
{
    public sealed class IdleFaceAnimationSystem
    {
        private readonly Random _random;
        
        private float _idleTime;
        /// <summary>
        /// Idle seconds counted only after the idle threshold is passed, and only outside cooldown
        /// and playback. It is reset on every non-idle Update and at each start.
        /// </summary>
        private float _timeSinceLastAnimation;
        private bool _isIdle;
        
        private IdleFaceAnimationData? _currentAnimation;
        private int _currentFrameIndex;
        private float _currentFrameElapsed;
        private bool _animationPlaying;
        /// <summary>
        /// Set to 3 to 6 seconds when an animation finishes. It ticks down in every Update, even
        /// while the player moves.
        /// </summary>
        private float _cooldownRemaining;
        
        private const float IdleThresholdSeconds = 3f;
        private const float MinOccurrenceSeconds = 8f;
        private const float MinCooldownSeconds = 3f;
        private const float MaxCooldownSeconds = 6f;

        public IdleFaceAnimationSystem()
        {
            _random = new Random();
            _idleTime = 0f;
            _timeSinceLastAnimation = 0f;
            _isIdle = false;
        }

        public void NotifyPlayerMovement(bool isMoving)
        {
            if (isMoving)
            {
                _idleTime = 0f;
                _isIdle = false;
                // Stopping here sets no cooldown, unlike a natural finish.
                StopAnimation();
            }
            else
            {
                _isIdle = true;
            }
        }

        public void Update(float deltaTime, List<IdleFaceAnimationData>? animations)
        {
            if (_cooldownRemaining > 0f)
            {
                _cooldownRemaining -= deltaTime;
            }
            
            if (!_isIdle)
            {
                _timeSinceLastAnimation = 0f;
                return;
            }

            _idleTime += deltaTime;
            
            if (_idleTime < IdleThresholdSeconds)
                return;

            if (_animationPlaying && _currentAnimation != null)
            {
                UpdateCurrentAnimation(deltaTime);
                return;
            }

            if (_cooldownRemaining > 0f)
                return;

            // With these constants, the first animation after the player stops comes after about 3
            // s to reach the idle threshold plus 8 s of counting, roughly 11 s in all.
            _timeSinceLastAnimation += deltaTime;
            
            TryTriggerAnimation(animations);
        }

        private void TryTriggerAnimation(List<IdleFaceAnimationData>? animations)
        {
            if (animations == null || animations.Count == 0)
                return;

            int totalOccurrence = 0;
            var validAnimations = new List<IdleFaceAnimationData>();
            
            foreach (var anim in animations)
            {
                // Entries with no frames or a non-positive weight are left out, so they can never
                // be picked and do not change the odds of the others.
                if (anim.Frames.Count > 0 && anim.Occurrence > 0)
                {
                    validAnimations.Add(anim);
                    totalOccurrence += anim.Occurrence;
                }
            }

            if (validAnimations.Count == 0 || totalOccurrence <= 0)
                return;

            if (_timeSinceLastAnimation < MinOccurrenceSeconds)
                return;

            // Weights 1 and 3 give a total of 4 and a roll of 0 to 3. A roll of 0 falls below the
            // first cumulative value of 1 and picks the first entry; rolls 1 to 3 fall below 4 and
            // pick the second.
            int roll = _random.Next(0, totalOccurrence);
            int cumulative = 0;

            for (int i = 0; i < validAnimations.Count; i++)
            {
                cumulative += validAnimations[i].Occurrence;
                if (roll < cumulative)
                {
                    StartAnimation(validAnimations[i]);
                    return;
                }
            }
        }

        private void StartAnimation(IdleFaceAnimationData animation)
        {
            _currentAnimation = animation;
            _currentFrameIndex = 0;
            _currentFrameElapsed = 0f;
            _animationPlaying = true;
            _timeSinceLastAnimation = 0f;
        }

        private void UpdateCurrentAnimation(float deltaTime)
        {
            if (_currentAnimation == null || _currentAnimation.Frames.Count == 0)
            {
                StopAnimation();
                return;
            }

            var currentFrame = _currentAnimation.Frames[_currentFrameIndex];
            // Frame times are in milliseconds. Leftover time carries over, but at most one frame
            // advances per Update. Example: TimeMs 100, elapsed 90 and delta 0.016 s give 106, so
            // the index moves on and 6 ms carry into the next frame.
            _currentFrameElapsed += deltaTime * 1000f;

            if (_currentFrameElapsed >= currentFrame.TimeMs)
            {
                _currentFrameElapsed -= currentFrame.TimeMs;
                _currentFrameIndex++;

                if (_currentFrameIndex >= _currentAnimation.Frames.Count)
                {
                    StopAnimation();
                    
                    // Add cooldown so animation doesn't restart immediately
                    _cooldownRemaining = MinCooldownSeconds + (float)_random.NextDouble() * (MaxCooldownSeconds - MinCooldownSeconds);
                }
            }
        }

        private void StopAnimation()
        {
            _currentAnimation = null;
            _currentFrameIndex = 0;
            _currentFrameElapsed = 0f;
            _animationPlaying = false;
        }

        public bool IsPlayingAnimation => _animationPlaying;
        
        public IdleFaceFrameData? GetCurrentFrame()
        {
            if (!_animationPlaying || _currentAnimation == null || _currentFrameIndex >= _currentAnimation.Frames.Count)
                return null;
                
            return _currentAnimation.Frames[_currentFrameIndex];
        }
    }
}
