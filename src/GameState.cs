/*
 * Holds the state for timed command effects and implements the enemy hit-point commands and the
 * enemy size and speed effects. Each timed effect follows one cycle: Start stores a target and
 * converts the duration from milliseconds to seconds, refusing while already active; Update runs
 * each tick with the elapsed time and a readiness flag, pausing while the game is not ready,
 * counting down, reapplying and stopping at zero. The request-id setters and getters keep both ids
 * for the response. The hit-point commands share one read-compute-adjust loop, and
 * EnumerateManagedList turns CLR or game-side collections into one sequence.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using REFrameworkNET;
using REFrameworkNET.Attributes;
using static REFrameworkNET.ManagedObject;
using System.Linq;

namespace RE3DotNet_CC
{
    /// <summary>
    /// Command Interface Layer for Resident Evil CC (RE3, 2, Biohazard, etc.)
    /// Provides command functions that can be called by other systems
    /// </summary>
    public partial class GameState
    {
        private bool _hadPlayerModel = false;
        private bool _playerModelMissingLogged = false;
        /// <summary>
        /// Keys are folder type names; LogFolderTypeMethodsIfNeeded adds to this set so each type's
        /// method list is logged once. Ordinal comparison keeps names that differ only in case as
        /// separate keys.
        /// </summary>
        private readonly HashSet<string> _loggedFolderTypeSignatures = new HashSet<string>(StringComparer.Ordinal);
        private readonly HashSet<string> _loggedListTypeSignatures = new HashSet<string>(StringComparer.Ordinal);
        // Player detection fields
        float _currentHealth = 0f;
        float _maxHealth = 0f;
        bool _isPlayerAlive = false;
        bool _isGameReady = false;
        private static string _lastPlayerNameLog = "";
        /// <summary>
        /// Membership is tested case-insensitively, so node names differing only in letter case
        /// count as the same node.
        /// </summary>
        private static readonly HashSet<string> MotionPauseNodes = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "STEP.STEP_UP",
            "STEP.STEP_DOWN",
            "RailWalk.Start",
            "RailWalk.End",
            "RailWalk.ButtonBackWalkIdle"
        };
        /// <summary>
        /// How long a deferred enemy scale restore waits: StopEnemySizeInternal with deferRestore
        /// sets _enemySizeRestoreReadyAt to the current UTC time plus this span.
        /// </summary>
        private static readonly TimeSpan EnemySizeRestoreDelay = TimeSpan.FromSeconds(2f);
        /// <summary>
        /// Matched as case-insensitive substrings by IsAccessoryObjectName, so adding an id here
        /// widens both accessory removal and the accessory logging.
        /// </summary>
        private static readonly string[] KnownAccessoryIds = new[]
        {
            "Ac0010", "Ac0011", "Ac0012", "Ac0013", "Ac0014",
            "Ac0015", "Ac0016", "Ac0017", "Ac0018", "Ac0019",
            "Ac0020", "Ac0021", "Ac0022", "Ac0030", "Ac0032"
        };
        
        // Godmode functionality
        bool _isInvulnerable = false;

        // OHKO functionality
        bool _isOneHitKO = false;
        /// <summary>
        /// Nullable so that no stored value stays distinct from a stored value of zero.
        /// </summary>
        private float? _ohkoOriginalHealth = null;
        float _ohkoTimer = -1f;
        /// <summary>
        /// Each effect keeps an int id and a string id side by side; for the enemy effects both are
        /// written together by the Set...RequestId method and read back by separate getters.
        /// </summary>
        int _ohkoRequestId = 0;
        string _ohkoRequestID = null;

        // Invul functionality (god mode with per-instance timer)
        private float? _invulOriginalHealth = null;
        float _invulTimer = -1f;
        int _invulRequestId = 0;
        string _invulRequestID = null;
        bool _invulWasPaused = false;
        bool _ohkoWasPaused = false;

        // FOV/Zoom functionality
        private float? _originalFOV = null;
        float _fovTimer = -1f;
        int _fovRequestId = 0;
        string _fovRequestID = null;
        bool _fovWasPaused = false;
        float _targetFOV = 81f;
        bool _fovActive = false;

        // Scale/Head Size functionality (character mesh scale)
        private float? _originalScale = null;
        float _scaleTimer = -1f;
        int _scaleRequestId = 0;
        string _scaleRequestID = null;
        bool _scaleWasPaused = false;
        float _scaleResumeDelay = 0f;
        bool _scalePausedForLadder = false;
        bool _scalePausedForMotion = false;
        float _targetScale = 1.0f;
        bool _scaleActive = false;
        bool _isGiant = false;

        // Aiming zoom offset
        private float? _originalCameraY = null;
        private object _cameraTransform = null;
        private bool _cameraTransformErrorLogged = false;
        bool _cameraHeightAdjustmentLogged = false;
        // Camera stability field for productCameraScreen handling
        private object _lastPrimaryCamera = null;
        private DateTime _lastPrimaryCameraTime = DateTime.MinValue;
        
        // Throttle productCameraScreen fail logging to reduce noise
        private DateTime _lastCameraFailLog = DateTime.MinValue;
        
        // Aim zoom tracking fields
        private float _aimZoomOffset = 0f;
        private float _aimForwardX = 0f;
        private float _aimForwardZ = 0f;
        private float _aimBlend = 0f;
        private DateTime _lastAimingCheck = DateTime.MinValue;
        private bool _cachedAimingResult = false;
        private bool _hasCachedAimingResult = false;
        private bool _lastLoggedAimingState = false;

        // Speed functionality (PlaySpeedManager)
        private float? _originalSpeed = null;
        float _speedTimer = -1f;
        int _speedRequestId = 0;
        string _speedRequestID = null;
        bool _speedWasPaused = false;
        float _targetSpeed = 1.0f;
        bool _speedActive = false;
        bool _isFast = false;
        bool _wasReloading = false;
        bool _speedPausedForMotion = false;
        private string _lastMotionNodeSignature = "";
        private string _lastMotionSource = "";
        private bool _motionPauseActive = false;

        // Enemy Size functionality (RE.EnemyManager.getEnemyList scale)
        float _enemySizeTimer = -1f;
        /// <summary>
        /// Set together by SetEnemySizeRequestId and returned unchanged by the two getters below.
        /// </summary>
        int _enemySizeRequestId = 0;
        string _enemySizeRequestID = null;
        bool _enemySizeWasPaused = false;
        /// <summary>
        /// Seconds still to wait after the game becomes ready again before resuming;
        /// UpdateEnemySize sets it to 2 when a pause begins.
        /// </summary>
        float _enemySizeResumeDelay = 0f;
        float _targetEnemySize = 1.0f;
        bool _enemySizeActive = false;
        bool _isEnemyGiant = false;
        /// <summary>
        /// Set with _enemySizeRestoreReadyAt only by a deferred stop, and cleared by StartEnemySize
        /// and by an immediate stop.
        /// </summary>
        bool _enemySizeRestorePending = false;
        DateTime? _enemySizeRestoreReadyAt = null;

        // Enemy Speed functionality (RE.EnemyManager.getEnemyList motion speed)
        float _enemySpeedTimer = -1f;
        int _enemySpeedRequestId = 0;
        string _enemySpeedRequestID = null;
        bool _enemySpeedWasPaused = false;
        float _targetEnemySpeed = 1.0f;
        bool _enemySpeedActive = false;
        bool _isEnemyFast = false;

        // Throttle debug logging to prevent console spam
        DateTime _lastUpdate = DateTime.MinValue;
        DateTime _lastLogTime = DateTime.MinValue;
        private bool _loggedCostumeSupport = false;
        private bool _loggedCostumeDictionary = false;
        private readonly Random _random = new Random();

        public GameState()
        {
        }

        // ========== ENEMY MANAGEMENT ==========

        /// <summary>
        /// Damage all enemies (reduce HP by 25% of default HP, but not if already below 12.5% of default HP)
        /// </summary>
        public bool DamageAllEnemies()
        {
            try
            {
                // Returning false when the enemy list is null lets the caller tell that no enemies
                // could be read.
                var enemyList = GetAllActiveEnemies();
                if (enemyList == null) return false;

                bool successfulAdjust = false;
                foreach (var enemyObj in enemyList)
                {
                    try
                    {
                        var enemy = enemyObj as ManagedObject;
                        if (enemy == null) continue;

                        // The hit-point object is read from the field named
                        // <HitPoint>k__BackingField rather than through a getter.
                        var hitPointObj = enemy.GetField("<HitPoint>k__BackingField");
                        if (hitPointObj == null) continue;

                        var hitPoint = hitPointObj as ManagedObject;
                        if (hitPoint == null) continue;

                        var currentHPObj = hitPoint.Call("get_CurrentHitPoint");
                        var defaultHPObj = hitPoint.Call("get_DefaultHitPoint");

                        if (currentHPObj == null || defaultHPObj == null) continue;

                        float currentHP = Convert.ToSingle(currentHPObj);
                        float defaultHP = Convert.ToSingle(defaultHPObj);

                        // Damage only if current HP >= 12.5% of default HP
                        float damage = defaultHP * 0.25f; // 25% of default HP
                        // The check is currentHP >= 12.5% of default. With a default of 100 the
                        // damage is 25: current 60 becomes 35, current 20 (within the 12.5..25
                        // band) becomes 1 rather than going below it, and current 10 is skipped.
                        if (currentHP >= damage / 2) // Current HP is at least half of the damage amount
                        {
                            float newHP;
                            if (currentHP <= damage)
                            {
                                newHP = 1f; // Reduce to 1 HP
                            }
                            else
                            {
                                newHP = currentHP - damage; // Damage by 25%
                            }
                            // The result turns true once any enemy is adjusted; an empty list or
                            // enemies that are all skipped leave it false.
                            if (TryAdjustEnemyHitPoint(hitPoint, currentHP, newHP))
                                successfulAdjust = true;
                        }
                    }
                    catch
                    {
                        // Continue on errors
                    }
                }

                return successfulAdjust;
            }
            catch (Exception ex)
            {
                LogError($"GameState: Error damaging enemies - {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Heal all enemies (increase HP by 25% of default HP, but not if already above 87.5% of default HP)
        /// </summary>
        public bool HealAllEnemies()
        {
            try
            {
                var enemyList = GetAllActiveEnemies();
                if (enemyList == null) return false;

                bool successfulAdjust = false;
                foreach (var enemyObj in enemyList)
                {
                    try
                    {
                        var enemy = enemyObj as ManagedObject;
                        if (enemy == null) continue;

                        var hitPointObj = enemy.GetField("<HitPoint>k__BackingField");
                        if (hitPointObj == null) continue;

                        var hitPoint = hitPointObj as ManagedObject;
                        if (hitPoint == null) continue;

                        var currentHPObj = hitPoint.Call("get_CurrentHitPoint");
                        var defaultHPObj = hitPoint.Call("get_DefaultHitPoint");

                        if (currentHPObj == null || defaultHPObj == null) continue;

                        float currentHP = Convert.ToSingle(currentHPObj);
                        float defaultHP = Convert.ToSingle(defaultHPObj);

                        // Heal only if current HP <= 87.5% of default HP
                        float heal = defaultHP * 0.25f; // 25% of default HP
                        // The check is currentHP <= 87.5% of default. With a default of 100 and a
                        // heal of 25: current 50 becomes 75, current 80 is capped at 100, and
                        // current 90 is skipped.
                        if (currentHP <= (defaultHP - heal / 2)) // Current HP is at least half a heal below default HP
                        {
                            float newHP;
                            if (currentHP + heal > defaultHP)
                            {
                                newHP = defaultHP; // Cap at default HP
                            }
                            else
                            {
                                newHP = currentHP + heal; // Heal by 25%
                            }
                            if (TryAdjustEnemyHitPoint(hitPoint, currentHP, newHP))
                                successfulAdjust = true;
                        }
                    }
                    catch
                    {
                        // Continue on errors
                    }
                }

                return successfulAdjust;
            }
            catch (Exception ex)
            {
                LogError($"GameState: Error healing enemies - {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Set all enemies to 1 HP
        /// </summary>
        public bool SetAllEnemiesToOneHP()
        {
            try
            {
                var enemyList = GetAllActiveEnemies();
                if (enemyList == null) return false;

                bool successfulAdjust = false;
                foreach (var enemyObj in enemyList)
                {
                    try
                    {
                        var enemy = enemyObj as ManagedObject;
                        if (enemy == null) continue;

                        var hitPointObj = enemy.GetField("<HitPoint>k__BackingField");
                        if (hitPointObj == null) continue;

                        var hitPoint = hitPointObj as ManagedObject;
                        if (hitPoint == null) continue;

                        var currentHPObj = hitPoint.Call("get_CurrentHitPoint");
                        var defaultHPObj = hitPoint.Call("get_DefaultHitPoint");

                        if (currentHPObj == null || defaultHPObj == null) continue;

                        float currentHP = Convert.ToSingle(currentHPObj);
                        float defaultHP = Convert.ToSingle(defaultHPObj);

                        // Only set to 1 if the enemy is not already at 1 HP
                        if (currentHP > 1f)
                        {
                            if (TryAdjustEnemyHitPoint(hitPoint, currentHP, 1.0f))
                                successfulAdjust = true;
                        }
                    }
                    catch
                    {
                        // Continue on errors
                    }
                }

                return successfulAdjust;
            }
            catch (Exception ex)
            {
                LogError($"GameState: Error setting enemies to 1 HP - {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Fully heal all enemies
        /// </summary>
        public bool FullHealAllEnemies()
        {
            try
            {
                var enemyList = GetAllActiveEnemies();
                if (enemyList == null) return false;

                bool successfulAdjust = false;
                foreach (var enemyObj in enemyList)
                {
                    try
                    {
                        var enemy = enemyObj as ManagedObject;
                        if (enemy == null) continue;

                        var hitPointObj = enemy.GetField("<HitPoint>k__BackingField");
                        if (hitPointObj == null) continue;

                        var hitPoint = hitPointObj as ManagedObject;
                        if (hitPoint == null) continue;

                        var currentHPObj = hitPoint.Call("get_CurrentHitPoint");
                        var defaultHPObj = hitPoint.Call("get_DefaultHitPoint");

                        if (currentHPObj == null || defaultHPObj == null) continue;

                        float currentHP = Convert.ToSingle(currentHPObj);
                        float defaultHP = Convert.ToSingle(defaultHPObj);

                        // Only heal if not already at full health
                        if (currentHP < defaultHP)
                        {
                            if (TryAdjustEnemyHitPoint(hitPoint, currentHP, defaultHP))
                                successfulAdjust = true;
                        }
                    }
                    catch
                    {
                        // Continue on errors
                    }
                }

                return successfulAdjust;
            }
            catch (Exception ex)
            {
                LogError($"GameState: Error fully healing enemies - {ex.Message}");
                return false;
            }
        }
        

        // ========== ENEMY SIZE FUNCTIONALITY ==========
        /// <summary>
        /// Start enemy size effect
        /// </summary>
        public bool StartEnemySize(float scale, int durationMs, bool isGiant)
        {
            // A second request while the effect runs is refused instead of replacing the target or
            // extending the timer. The duration is converted to seconds, so 15000 ms becomes 15.
            // Any deferred restore left by an earlier run is cleared so it does not act on this
            // one.
            if (_enemySizeActive) return false;

            _targetEnemySize = scale;
            _enemySizeTimer = durationMs / 1000.0f;
            _enemySizeActive = true;
            _isEnemyGiant = isGiant;
            _enemySizeWasPaused = false; // Will be set if game goes to title
            _enemySizeResumeDelay = 0f; // Reset delay timer
            _enemySizeRestorePending = false;
            _enemySizeRestoreReadyAt = null;
            return true;
        }

        /// <summary>
        /// Stop enemy size effect
        /// </summary>
        public void StopEnemySize()
        {
            StopEnemySizeInternal(deferRestore: false);
        }

        /// <summary>
        /// Does nothing when the effect is not active. It resets the effect fields, then either
        /// restores every enemy scale now or, with deferRestore, marks a restore as pending with a
        /// ready time EnemySizeRestoreDelay from now.
        /// </summary>
        private void StopEnemySizeInternal(bool deferRestore)
        {
            if (!_enemySizeActive)
                return;

            _enemySizeActive = false;
            _enemySizeTimer = -1f;
            _targetEnemySize = 1.0f;
            _isEnemyGiant = false;
            _enemySizeWasPaused = false;
            _enemySizeResumeDelay = 0f;

            if (deferRestore)
            {
                _enemySizeRestorePending = true;
                _enemySizeRestoreReadyAt = DateTime.UtcNow + EnemySizeRestoreDelay;
            }
            else
            {
                _enemySizeRestorePending = false;
                _enemySizeRestoreReadyAt = null;
                RestoreAllEnemyScales();
            }
        }

        /// <summary>
        /// Set enemy size effect request ID and ID for response sending
        /// </summary>
        public void SetEnemySizeRequestId(int requestId, string requestID)
        {
            _enemySizeRequestId = requestId;
            _enemySizeRequestID = requestID;
        }

        /// <summary>
        /// Apply enemy size to all enemies.
        /// </summary>
        public void ApplyEnemySize()
        {
            // Sets every enemy returned by GetAllActiveEnemies to a uniform LocalScale of the
            // target size, for example 2.0 on x, y and z. UpdateEnemySize calls it on each active
            // tick, so the scale is reapplied every tick while the effect runs.
            if (!_enemySizeActive) return;
            
            // Wrap entire method in try-catch to prevent game crashes
            try
            {
                var enemyList = GetAllActiveEnemies();
                if (enemyList == null) return;

                foreach (var enemyObj in enemyList)
                {
                    try
                    {
                        var enemy = enemyObj as ManagedObject;
                        if (enemy == null) continue;

                        // Get GameObject from enemy
                        var gameObjectObj = enemy.Call("get_GameObject");
                        // Each link from enemy to game object to transform is checked, and an
                        // enemy is skipped when any link is missing or of the wrong kind.
                        if (gameObjectObj == null) continue;

                        var gameObject = gameObjectObj as ManagedObject;
                        if (gameObject == null) continue;

                        // Get Transform component from GameObject
                        var transformObj = gameObject.Call("get_Transform");
                        if (transformObj == null) continue;

                        var transform = transformObj as ManagedObject;
                        if (transform == null) continue;

                        // Set LocalScale
                        var scaleValue = REFrameworkNET.ValueType.New<via.vec3>();
                        scaleValue.x = _targetEnemySize;
                        scaleValue.y = _targetEnemySize;
                        scaleValue.z = _targetEnemySize;
                        
                        transform.Call("set_LocalScale", scaleValue);
                    }
                    catch
                    {
                        // Continue on errors
                    }
                }
            }
            catch (Exception ex)
            {
                LogError($"GameState: Error applying enemy size - {ex.Message}");
            }
        }

        /// <summary>
        /// Restore all enemy scales to normal (1.0)
        /// </summary>
        private void RestoreAllEnemyScales()
        {
            // Sets every listed enemy's scale to exactly 1.0 on all axes, whatever its scale was
            // before the effect. One vector value is built once and reused for all enemies.
            try
            {
                var enemyList = GetAllActiveEnemies();
                if (enemyList == null) return;

                var normalScale = REFrameworkNET.ValueType.New<via.vec3>();
                normalScale.x = 1.0f;
                normalScale.y = 1.0f;
                normalScale.z = 1.0f;

                foreach (var enemyObj in enemyList)
                {
                    try
                    {
                        var enemy = enemyObj as ManagedObject;
                        if (enemy == null) continue;

                        var gameObjectObj = enemy.Call("get_GameObject");
                        if (gameObjectObj == null) continue;

                        var gameObject = gameObjectObj as ManagedObject;
                        if (gameObject == null) continue;

                        var transformObj = gameObject.Call("get_Transform");
                        if (transformObj == null) continue;

                        var transform = transformObj as ManagedObject;
                        if (transform == null) continue;

                        transform.Call("set_LocalScale", normalScale);
                    }
                    catch
                    {
                        // Continue on errors
                    }
                }
            }
            catch (Exception ex)
            {
                LogError($"GameState: Error restoring enemy scales - {ex.Message}");
            }
        }

        // ========== ENEMY SPEED FUNCTIONALITY ==========
        /// <summary>
        /// Start enemy speed effect
        /// </summary>
        public bool StartEnemySpeed(float speedMultiplier, int durationMs, bool isFast)
        {
            // Same refusal and millisecond-to-second conversion as StartEnemySize; this effect has
            // no resume delay or deferred restore state to reset.
            if (_enemySpeedActive) return false;

            _targetEnemySpeed = speedMultiplier;
            _enemySpeedTimer = durationMs / 1000.0f;
            _enemySpeedActive = true;
            _isEnemyFast = isFast;
            _enemySpeedWasPaused = false; // Will be set if game goes to title
            return true;
        }

        /// <summary>
        /// Stop enemy speed effect
        /// </summary>
        public void StopEnemySpeed()
        {
            // Unlike the size effect, speed is always restored immediately when stopped.
            if (!_enemySpeedActive) return;

            _enemySpeedActive = false;
            _enemySpeedTimer = -1f;
            _targetEnemySpeed = 1.0f;
            _isEnemyFast = false;
            _enemySpeedWasPaused = false;

            RestoreAllEnemySpeeds();
        }

        /// <summary>
        /// Set enemy speed effect request ID and ID for response sending
        /// </summary>
        public void SetEnemySpeedRequestId(int requestId, string requestID)
        {
            _enemySpeedRequestId = requestId;
            _enemySpeedRequestID = requestID;
        }

        /// <summary>
        /// Apply enemy speed to all enemies.
        /// </summary>
        public void ApplyEnemySpeed()
        {
            // For each enemy, looks up the via.motion.Motion component through getComponent and
            // sets its SecondaryPlaySpeed to the target, so a multiplier of 2.0 writes 2.0. The
            // type lookup is repeated for every enemy, and if it fails that enemy is skipped.
            if (!_enemySpeedActive) return;
            
            // Wrap entire method in try-catch to prevent game crashes
            try
            {
                var enemyList = GetAllActiveEnemies();
                if (enemyList == null) return;

                foreach (var enemyObj in enemyList)
                {
                    try
                    {
                        var enemy = enemyObj as ManagedObject;
                        if (enemy == null) continue;

                        // Get GameObject from enemy
                        var gameObjectObj = enemy.Call("get_GameObject");
                        if (gameObjectObj == null) continue;

                        var gameObject = gameObjectObj as ManagedObject;
                        if (gameObject == null) continue;

                        // Get Motion component using getComponent method
                        var tdb = API.GetTDB();
                        if (tdb == null) continue;

                        var motionType = tdb.FindType("via.motion.Motion");
                        if (motionType == null) continue;

                        var motionObj = gameObject.Call("getComponent", motionType);
                        if (motionObj == null) continue;

                        var motion = motionObj as ManagedObject;
                        if (motion == null) continue;

                        // Set SecondaryPlaySpeed
                        motion.Call("set_SecondaryPlaySpeed", _targetEnemySpeed);
                    }
                    catch
                    {
                        // Continue on errors
                    }
                }
            }
            catch (Exception ex)
            {
                LogError($"GameState: Error applying enemy speed - {ex.Message}");
            }
        }

        /// <summary>
        /// Restore all enemy speeds to normal (1.0)
        /// </summary>
        private void RestoreAllEnemySpeeds()
        {
            // The type database and the Motion type are looked up once before the loop; if either
            // is missing no enemy is restored. Each enemy's SecondaryPlaySpeed is set back to 1.0.
            try
            {
                var enemyList = GetAllActiveEnemies();
                if (enemyList == null) return;

                var tdb = API.GetTDB();
                if (tdb == null) return;

                var motionType = tdb.FindType("via.motion.Motion");
                if (motionType == null) return;

                foreach (var enemyObj in enemyList)
                {
                    try
                    {
                        var enemy = enemyObj as ManagedObject;
                        if (enemy == null) continue;

                        var gameObjectObj = enemy.Call("get_GameObject");
                        if (gameObjectObj == null) continue;

                        var gameObject = gameObjectObj as ManagedObject;
                        if (gameObject == null) continue;

                        var motionObj = gameObject.Call("getComponent", motionType);
                        if (motionObj == null) continue;

                        var motion = motionObj as ManagedObject;
                        if (motion == null) continue;

                        // Restore normal speed
                        motion.Call("set_SecondaryPlaySpeed", 1.0f);
                    }
                    catch
                    {
                        // Continue on errors
                    }
                }
            }
            catch (Exception ex)
            {
                LogError($"GameState: Error restoring enemy speeds - {ex.Message}");
            }
        }

        // ========== TIMER MANAGEMENT ==========

        /// <summary>
        /// Update enemy size with pause/resume support
        /// </summary>
        public bool UpdateEnemySize(float deltaTime, bool isGameReady, out bool wasPaused, out bool justResumed)
        {
            // Returns true while the effect should still count as running, including while paused
            // or during the resume delay, and false once it has ended or was never active. The
            // timer does not run down while paused or delayed, so a 10-second effect still gets 10
            // seconds of ready time.
            wasPaused = false;
            justResumed = false;

            if (!_enemySizeActive || _enemySizeTimer <= 0)
                return false;

            if (!isGameReady)
            {
                // Game went to title or became not ready
                if (!_enemySizeWasPaused)
                {
                    _enemySizeWasPaused = true;
                    wasPaused = true;
                    // Start delay timer (2 seconds)
                    _enemySizeResumeDelay = 2.0f;
                    // Restore enemy scales when paused
                    RestoreAllEnemyScales();
                }
                return true; // Effect is still active but paused
            }

            if (_enemySizeWasPaused)
            {
                // Game is ready but effect was paused - check delay timer
                if (_enemySizeResumeDelay > 0)
                {
                    _enemySizeResumeDelay -= deltaTime;
                    return true; // Effect is still active but in delay
                }
                
                // Delay completed, resume effect
                _enemySizeResumeDelay = 0f;
                _enemySizeWasPaused = false;
                justResumed = true;
            }

            // Decrement timer
            _enemySizeTimer -= deltaTime;
            
            // Apply size during timer
            ApplyEnemySize();
            
            // Check if effect should end after timer update
            if (_enemySizeTimer <= 0)
            {
                // wasPaused is set only on the not-ready path, which has already returned, so the
                // restore is deferred only when the effect ended on the same tick it resumed.
                StopEnemySizeInternal(deferRestore: justResumed || wasPaused);
                return false; // Effect ended
            }

            return true; // Effect still active
        }

        /// <summary>
        /// Get enemy size request ID
        /// </summary>
        public int GetEnemySizeRequestId()
        {
            return _enemySizeRequestId;
        }

        /// <summary>
        /// Get enemy size request ID string
        /// </summary>
        public string GetEnemySizeRequestID()
        {
            return _enemySizeRequestID;
        }

        /// <summary>
        /// Update enemy speed with pause/resume support
        /// </summary>
        public bool UpdateEnemySpeed(float deltaTime, bool isGameReady, out bool wasPaused, out bool justResumed)
        {
            // Same contract as UpdateEnemySize, but speed resumes on the first ready tick with no
            // delay, and nothing is restored while paused.
            wasPaused = false;
            justResumed = false;

            if (!_enemySpeedActive || _enemySpeedTimer <= 0)
                return false;

            if (!isGameReady)
            {
                // Game went to title or became not ready
                if (!_enemySpeedWasPaused)
                {
                    _enemySpeedWasPaused = true;
                    wasPaused = true;
                }
                return true; // Effect is still active but paused
            }

            if (_enemySpeedWasPaused)
            {
                // Game is ready but effect was paused - resume effect
                _enemySpeedWasPaused = false;
                justResumed = true;
            }

            // Decrement timer
            _enemySpeedTimer -= deltaTime;
            
            // Apply speed during timer
            ApplyEnemySpeed();
            
            // Check if effect should end after timer update
            if (_enemySpeedTimer <= 0)
            {
                // Ending through the timer restores normal speed at once through StopEnemySpeed.
                StopEnemySpeed();
                return false; // Effect ended
            }

            return true; // Effect still active
        }

        /// <summary>
        /// Get enemy speed request ID
        /// </summary>
        public int GetEnemySpeedRequestId()
        {
            return _enemySpeedRequestId;
        }

        /// <summary>
        /// Get enemy speed request ID string
        /// </summary>
        public string GetEnemySpeedRequestID()
        {
            return _enemySpeedRequestID;
        }

        /// <summary>
        /// Lazily yields the items of a list whatever its form: a CLR array, any other IEnumerable,
        /// or a game-side object (directly or unwrapped by ExtractFromInvokeRet) driven through its
        /// own GetEnumerator, MoveNext and get_Current. Null or anything unrecognized yields
        /// nothing. Nothing runs until the caller starts enumerating.
        /// </summary>
        private IEnumerable<object> EnumerateManagedList(object listObj)
        {
            if (listObj == null)
                yield break;

            if (listObj is Array array)
            {
                foreach (var item in array)
                    yield return item;
                yield break;
            }

            if (listObj is System.Collections.IEnumerable enumerable)
            {
                foreach (var item in enumerable)
                    yield return item;
                yield break;
            }

            var managed = listObj as ManagedObject ?? ExtractFromInvokeRet(listObj) as ManagedObject;
            if (managed == null)
                yield break;

            var listType = managed.GetTypeDefinition();
            var getEnumerator = listType?.FindMethod("GetEnumerator");
            if (getEnumerator == null)
                yield break;

            // The call sits in its own try block because C# does not allow yield return inside a
            // try that has a catch, so the result is stored here and used outside it.
            ManagedObject enumerator = null;
            try
            {
                enumerator = managed.Call("GetEnumerator") as ManagedObject ?? ExtractFromInvokeRet(managed.Call("GetEnumerator")) as ManagedObject;
            }
            catch
            {
                yield break;
            }

            if (enumerator == null)
                yield break;

            while (true)
            {
                object moveNextRet = null;
                try
                {
                    // A throwing MoveNext ends the sequence quietly, but get_Current below is
                    // unguarded and its exceptions reach the consumer.
                    moveNextRet = enumerator.Call("MoveNext");
                }
                catch
                {
                    break;
                }

                // A null MoveNext result is taken as the end of the list.
                bool moved = moveNextRet != null && Convert.ToBoolean(moveNextRet);
                if (!moved)
                    break;

                yield return enumerator.Call("get_Current");
            }
        }
    }
}
