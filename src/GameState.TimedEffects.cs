using System;
using System.Collections.Generic;
using REFrameworkNET;

namespace RE3DotNet_CC
{
    /// <summary>
    /// The timed effects' ends: OHKO, invulnerability, player scale and the player statuses, each
    /// paused while the game isn't ready and ended when its timer runs out.
    /// </summary>
    public partial class GameState
    {
        private sealed class StatusTimer
        {
            public float Timer;
            public int RequestId;
            public bool WasPaused;
        }

        private readonly Dictionary<string, StatusTimer> _statusTimers = new Dictionary<string, StatusTimer>();

        /// <summary>
        /// Counts the timer down while the game is ready, flagging the frame it pauses and the one
        /// it resumes. False once the timer has run out.
        /// </summary>
        private static bool AdvanceTimer(ref float timer, ref bool pausedFlag, float deltaTime, bool isGameReady, out bool wasPaused, out bool justResumed)
        {
            wasPaused = false;
            justResumed = false;
            if (!isGameReady)
            {
                if (!pausedFlag)
                {
                    pausedFlag = true;
                    wasPaused = true;
                }
                return true;
            }

            if (pausedFlag)
            {
                pausedFlag = false;
                justResumed = true;
            }

            timer -= deltaTime;
            return timer > 0;
        }

        /// <summary>
        /// Ends OHKO when its time runs out: the flag clears and a living player gets the original
        /// health back.
        /// </summary>
        public bool UpdateOHKO(float deltaTime, bool isGameReady, out bool wasPaused, out bool justResumed)
        {
            wasPaused = false;
            justResumed = false;
            if (!_isOneHitKO || _ohkoTimer <= 0)
                return false;
            if (AdvanceTimer(ref _ohkoTimer, ref _ohkoWasPaused, deltaTime, isGameReady, out wasPaused, out justResumed))
                return true;

            _isOneHitKO = false;
            _ohkoTimer = -1f;
            _ohkoWasPaused = false;
            if (_ohkoOriginalHealth.HasValue && _isPlayerAlive)
                SetHealth(_ohkoOriginalHealth.Value);
            LogInfo($"GameState: OHKO ended - restored health {_ohkoOriginalHealth}");
            _ohkoOriginalHealth = null;
            return false;
        }

        public void SetOHKORequestId(int requestId, string requestID)
        {
            _ohkoRequestId = requestId;
            _ohkoRequestID = requestID;
        }

        public int GetOHKORequestId()
        {
            return _ohkoRequestId;
        }

        /// <summary>
        /// Refuses while already invulnerable; otherwise keeps the current health to hold it at.
        /// </summary>
        public bool StartInvul(int durationMs)
        {
            if (_isInvulnerable)
            {
                LogError("GameState: Invulnerability already active");
                return false;
            }

            _invulOriginalHealth = _currentHealth;
            _invulTimer = durationMs / 1000.0f;
            _invulWasPaused = false;
            SetInvulnerable(true);
            LogInfo($"GameState: Invulnerability started - holding health {_currentHealth} for {_invulTimer}s");
            return true;
        }

        /// <summary>
        /// While running, health lost by a living player is given back; at the end the flag clears.
        /// </summary>
        public bool UpdateInvul(float deltaTime, bool isGameReady, out bool wasPaused, out bool justResumed)
        {
            wasPaused = false;
            justResumed = false;
            if (!_isInvulnerable || _invulTimer <= 0)
                return false;
            if (AdvanceTimer(ref _invulTimer, ref _invulWasPaused, deltaTime, isGameReady, out wasPaused, out justResumed))
            {
                if (isGameReady && _isPlayerAlive && _currentHealth < _invulOriginalHealth)
                    SetHealth(_invulOriginalHealth.Value);
                return true;
            }

            SetInvulnerable(false);
            _invulTimer = -1f;
            _invulOriginalHealth = null;
            _invulWasPaused = false;
            LogInfo("GameState: Invulnerability ended");
            return false;
        }

        public void SetInvulRequestId(int requestId, string requestID)
        {
            _invulRequestId = requestId;
            _invulRequestID = requestID;
        }

        public int GetInvulRequestId()
        {
            return _invulRequestId;
        }

        /// <summary>
        /// Records the player's original scale and sets the target; refused while a scale runs or
        /// without a player transform.
        /// </summary>
        public bool StartScale(float scale, int durationMs, bool isGiant)
        {
            if (_scaleActive)
                return false;

            var transform = GetPlayerTransform() as ManagedObject;
            if (transform == null)
            {
                LogError("GameState: Cannot scale - player transform not available");
                return false;
            }

            _originalScale = transform.Call("get_LocalScale") is via.vec3 current ? current.x : 1.0f;
            _targetScale = scale;
            _isGiant = isGiant;
            _scaleTimer = durationMs / 1000.0f;
            _scaleWasPaused = false;
            _scaleResumeDelay = 0f;
            _scaleActive = true;
            LogInfo($"GameState: Scale started - {_originalScale} -> {scale} for {_scaleTimer}s");
            return true;
        }

        /// <summary>
        /// Shaped like UpdateEnemySize: a pause restores the original scale, a resume waits two
        /// seconds, each running frame applies the scale and the camera height, and the end is
        /// StopScale.
        /// </summary>
        public bool UpdateScale(float deltaTime, bool isGameReady, out bool wasPaused, out bool justResumed)
        {
            wasPaused = false;
            justResumed = false;

            if (!_scaleActive || _scaleTimer <= 0)
                return false;

            if (!isGameReady)
            {
                if (!_scaleWasPaused)
                {
                    _scaleWasPaused = true;
                    wasPaused = true;
                    _scaleResumeDelay = 2.0f;
                    RestoreScale();
                }
                return true;
            }

            if (_scaleWasPaused)
            {
                if (_scaleResumeDelay > 0)
                {
                    _scaleResumeDelay -= deltaTime;
                    return true;
                }

                _scaleResumeDelay = 0f;
                _scaleWasPaused = false;
                justResumed = true;
            }

            _scaleTimer -= deltaTime;
            if (_scaleTimer <= 0)
            {
                StopScale();
                return false;
            }

            ApplyScale();
            ApplyCameraHeight();
            return true;
        }

        private void ApplyScale()
        {
            try
            {
                var transform = GetPlayerTransform() as ManagedObject;
                if (transform == null)
                    return;

                var scaleValue = REFrameworkNET.ValueType.New<via.vec3>();
                scaleValue.x = _targetScale;
                scaleValue.y = _targetScale;
                scaleValue.z = _targetScale;
                transform.Call("set_LocalScale", scaleValue);

                // Kept so that StopScale can put the camera back at its original height.
                _cameraTransform ??= GetGameObjectTransform((GetPrimaryCamera() as UnifiedObject)?.Call("get_GameObject") as UnifiedObject);
            }
            catch (Exception ex)
            {
                LogError($"GameState: Error applying scale - {ex.Message}");
            }
        }

        private bool ApplyStatus(string status, float seconds) => status switch
        {
            "poison" => TryApplyPoisonStatus(seconds),
            "doping" => TryApplyDopingStatus(seconds),
            "burn" => TryApplyBurnStatus(),
            _ => false
        };

        private bool ClearStatus(string status) => status switch
        {
            "poison" => TryClearPoisonStatus(),
            "doping" => TryClearDopingStatus(),
            "burn" => TryClearBurnStatus(),
            _ => false
        };

        /// <summary>
        /// Applies poison, doping or burn and times it; refused while the same status runs.
        /// </summary>
        public bool StartStatus(string status, int durationMs)
        {
            if (_statusTimers.ContainsKey(status) || !ApplyStatus(status, durationMs / 1000.0f))
                return false;

            _statusTimers[status] = new StatusTimer { Timer = durationMs / 1000.0f };
            return true;
        }

        /// <summary>
        /// Clears the status when its time runs out.
        /// </summary>
        public bool UpdateStatus(string status, float deltaTime, bool isGameReady, out bool wasPaused, out bool justResumed)
        {
            wasPaused = false;
            justResumed = false;
            if (!_statusTimers.TryGetValue(status, out var timer))
                return false;
            if (AdvanceTimer(ref timer.Timer, ref timer.WasPaused, deltaTime, isGameReady, out wasPaused, out justResumed))
                return true;

            _statusTimers.Remove(status);
            ClearStatus(status);
            LogInfo($"GameState: Status {status} cleared");
            return false;
        }

        public void SetStatusRequestId(string status, int requestId)
        {
            if (_statusTimers.TryGetValue(status, out var timer))
                timer.RequestId = requestId;
        }

        public int GetStatusRequestId(string status)
        {
            return _statusTimers.TryGetValue(status, out var timer) ? timer.RequestId : 0;
        }
    }
}
