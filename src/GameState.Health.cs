/*
 * Reads and changes the player's health, readiness and screen filter through REFramework managed
 * objects, and adds two string lookup helpers. UpdatePlayerCondition caches the player condition
 * and its HitPointController from the PlayerManager. UpdateHealth reads current and default hit
 * points from that controller. UpdateGameReady then combines the main flow state, the cached alive
 * flag, the event flag and open GUI screens, so it depends on health having been read first. The
 * Can* checks gate effects on those cached values, while SetHealth and ForceKillPlayer write to
 * the controller, confirm death with IsPlayerDeadNow and only then update the cache.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Threading;
using REFrameworkNET;
using REFrameworkNET.Attributes;

namespace RE3DotNet_CC
{

    public partial class GameState
    {
        /// <summary>
        /// Returns false for a blank key, a missing custom layer, no matching filter, a missing
        /// applyPostEffectParam method or any exception. Returns true when the match was applied
        /// now or is already the current filter.
        /// </summary>
        public bool TryApplyPostEffectFilter(string filterKey)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(filterKey)) return false;

                var customLayer = GetPostEffectCustomLayer();
                if (customLayer == null)
                {
                    LogWarning("GameState: PostEffect custom layer not available");
                    return false;
                }

                // Walks every filter param once, collecting all non-empty names for the log while
                // keeping only the first one whose name contains the key, ignoring case; e.g. key
                // "abc" matches a param named "xAbCy", and later matches are ignored.
                var paramList = GetPostEffectFilterParams(customLayer);
                var names = new List<string>();
                ManagedObject? targetParam = null;
                string? targetName = null;

                foreach (var param in paramList)
                {
                    // A param without a name is left out of the list and can never become the
                    // target, since the match needs a non-null name.
                    var name = GetPostEffectParamName(param);
                    if (!string.IsNullOrEmpty(name)) names.Add(name);
                    if (targetParam == null && name != null && name.IndexOf(filterKey, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        targetParam = param;
                        targetName = name;
                    }
                }

                // Deduplicate per unique list contents - log at most once per change.
                var signature = string.Join("|", names);
                // The signature is the names joined by '|', so the full list is logged again only
                // when the names or their order change between calls.
                if (!string.Equals(_lastPostEffectListSignature, signature, StringComparison.Ordinal))
                {
                    _lastPostEffectListSignature = signature;
                    LogInfo($"GameState: Available filters ({names.Count}): {string.Join(", ", names)}");
                }

                if (targetParam == null)
                {
                    LogWarning($"GameState: Filter '{filterKey}' not found");
                    return false;
                }

                // Comparison is by reference, so only the very same managed param object counts as
                // already applied.
                if (_currentPostEffectParam != null && ReferenceEquals(_currentPostEffectParam, targetParam))
                {
                    // Already applied; skip re-invoking CustomLayer.applyPostEffectParam.
                    return true;
                }

                // Checking for the method first turns a missing method into a logged warning and a
                // false result instead of an exception.
                var customLayerType = customLayer.GetTypeDefinition();
                if (customLayerType?.FindMethod("applyPostEffectParam") == null)
                {
                    LogWarning("GameState: CustomLayer applyPostEffectParam not available");
                    return false;
                }

                // The param is applied before CurrentParam is set, and set_CurrentParam is called
                // only if the type has it; a type without it still counts as success.
                customLayer.Call("applyPostEffectParam", targetParam);
                // Also set CurrentParam when available.
                if (customLayerType.FindMethod("set_CurrentParam") != null)
                    customLayer.Call("set_CurrentParam", targetParam);

                // The cache is written only after both calls return, so a throwing apply leaves
                // the previous filter as current and a retry with the same key invokes the method
                // again.
                _currentPostEffectParam = targetParam;
                // targetName is always set together with targetParam in the loop, so the filterKey
                // fallback is never reached there.
                _currentPostEffectName = targetName ?? filterKey;
                LogInfo($"GameState: Applied filter {_currentPostEffectName}");
                return true;
            }
            catch (Exception ex)
            {
                // Exceptions raised before the caching step leave the cached filter param and name
                // unchanged.
                LogError($"GameState: Error applying filter - {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Turns user input into the Ac-prefixed form: whitespace is trimmed, whitespace-only input
        /// gives null, any case of the two-letter prefix becomes "Ac", and all-digit input is
        /// padded to four digits. E.g. "ac1251" gives "Ac1251", "12" gives "Ac0012", and "12345"
        /// gives "Ac12345", since PadLeft never truncates; other text is returned trimmed but
        /// otherwise unchanged.
        /// </summary>
        private static string? NormalizeAccessoryId(string accessoryId)
        {
            var trimmed = accessoryId.Trim();
            if (trimmed.Length == 0) return null;

            // Common user inputs:
            // - "Ac1251" (already canonical)
            // - "ac1251" (lowercase prefix)
            // - "1251" (digits only => Ac + 4-digit pad)
            if (trimmed.StartsWith("Ac", StringComparison.OrdinalIgnoreCase))
                return "Ac" + trimmed.Substring(2);
            if (trimmed.StartsWith("ac", StringComparison.OrdinalIgnoreCase))
                return "Ac" + trimmed.Substring(2);
            // char.IsDigit accepts any Unicode decimal digit, not only ASCII 0-9.
            if (trimmed.All(char.IsDigit))
                return "Ac" + trimmed.PadLeft(4, '0');

            return trimmed;
        }

        /// <summary>
        /// Gets the player head GameObject from PlayerCondition/Joint chain.
        /// Equivalent to: playerCon:get_HeadJoint():get_Owner():get_GameObject()
        /// </summary>
        private ManagedObject? GetPlayerHeadGameObject()
        {
            try
            {
                // Reads the condition cached by UpdatePlayerCondition, so this yields null until
                // that has run with a live player.
                var pc = _currentPlayerCondition as ManagedObject;
                if (pc == null) return null;

                // Reads the HeadJoint property's backing field directly. A null joint
                // short-circuits the following Call through ?. and leaves owner null.
                var headJoint = pc.GetField("<HeadJoint>k__BackingField") as ManagedObject;

                // Joint owner => GameObject.
                var owner = headJoint?.Call("get_Owner") as ManagedObject;
                ManagedObject? headGo = null;
                if (owner != null)
                {
                    // The owner's type is probed for a get_GameObject method first and an
                    // ownerGameObject field second, so either shape of owner yields a GameObject.
                    var ownerType = owner.GetTypeDefinition();
                    if (ownerType?.FindMethod("get_GameObject") != null)
                    {
                        headGo = owner.Call("get_GameObject") as ManagedObject;
                    }
                    else if (ownerType?.FindField("ownerGameObject") != null)
                    {
                        headGo = owner.GetField("ownerGameObject") as ManagedObject;
                    }
                }

                if (headGo != null) return headGo;

                // Fallback: player GameObject itself.
                var pm = API.GetManagedSingleton("offline.PlayerManager");
                var player = pm?.Call("get_CurrentPlayer") as ManagedObject;
                if (player == null) return null;
                var playerType = player.GetTypeDefinition();
                if (playerType?.FindMethod("get_GameObject") != null)
                {
                    return player.Call("get_GameObject") as ManagedObject;
                }
            }
            catch
            {
                // Any failure along the lookup chain is swallowed and reported as null.
                return null;
            }

            return null;
        }

        /// <summary>
        /// Maps an id of the form "pl" plus an integer to a name by testing ascending upper bounds,
        /// so the first bound above the number wins. E.g. "pl2050" fails the 1000 and 2000 tests
        /// and stops at 3000, giving "Jill"; "pl4150" gives "Tofu". "pl6500" and a non-numeric
        /// suffix give null, and since int.TryParse accepts a sign, "pl-5" gives "Jill".
        /// </summary>
        private static string? MapPlayerIdToCharacterName(string playerId)
        {
            if (!playerId.StartsWith("pl", StringComparison.OrdinalIgnoreCase)) return null;
            if (!int.TryParse(playerId.Substring(2), out var num)) return null;

            if (num < 1000) return "Jill";
            if (num < 2000) return "Carlos";
            if (num < 3000) return "Jill";
            if (num < 4000) return "Sherry";
            if (num < 4100) return "Hunk";
            if (num < 4200) return "Tofu";
            // The whole 4200-5099 span maps to "Kendo", including numbers between the 4xxx and
            // 5xxx series.
            if (num < 5100) return "Kendo";
            if (num < 5200) return "Irons";
            if (num < 5300) return "Ben";
            if (num < 5400) return "Annette";
            if (num < 5500) return "Chris";
            if (num < 5600) return "Ethan";
            if (num < 5700) return "USS";
            if (num < 5800) return "Marvin";
            if (num < 6100) return "William";
            if (num < 6500) return "Katherine";

            return null;
        }

        public bool IsWeaponAvailableForCharacter(string weaponKey)
        {
            return true;
        }

        public bool IsAmmoAvailableForCharacter(string ammoKey)
        {
            return true;
        }

        /// <summary>
        /// Clears both cached references before resolving them again, so an early return or a
        /// swallowed exception leaves them null rather than stale from an earlier player.
        /// </summary>
        private void UpdatePlayerCondition()
        {
            _currentPlayerCondition = null;
            _hitPointController = null;

            // A missing PlayerManager triggers one UpdatePlayerManager attempt within the same
            // call.
            if (_playerManager == null)
            {
                UpdatePlayerManager();
                if (_playerManager == null)
                {
                    // Don't spam log - this is called frequently
                    return;
                }
            }

            try
            {
                var playerManagerObj = _playerManager as REFrameworkNET.ManagedObject;
                if (playerManagerObj == null)
                {
                    return;
                }

                // The current player is only checked for presence; the condition itself is
                // requested separately from the manager.
                var currentPlayer = playerManagerObj.Call("get_CurrentPlayer");
                if (currentPlayer == null)
                {
                    // Don't log this repeatedly as it's expected when player doesn't exist
                    return;
                }

                var condition = playerManagerObj.Call("get_CurrentPlayerCondition");
                if (condition != null)
                {
                    _currentPlayerCondition = condition;

                    // Try to get HitPointController from the condition
                    try
                    {
                        var conditionObj = condition as REFrameworkNET.ManagedObject;
                        if (conditionObj != null)
                        {
                            // The controller is read from its backing field and cached only inside
                            // the branch where a condition was found, so a non-null controller
                            // always has a non-null condition cached beside it. A failure here
                            // still keeps the condition.
                            var hitPointControllerField = conditionObj.GetField("<HitPointController>k__BackingField");
                            if (hitPointControllerField != null)
                            {
                                _hitPointController = hitPointControllerField;
                            }
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Resets health, max and alive first, so readers see 0, 0 and false whenever the
        /// controller or either hit point value can't be read. CanHeal and CanHurt treat that 0/0
        /// pair as failed detection.
        /// </summary>
        private void UpdateHealth()
        {
            _currentHealth = 0;
            _maxHealth = 0;
            _isPlayerAlive = false;

            // Only a missing controller triggers UpdatePlayerCondition, which also re-resolves the
            // condition.
            if (_hitPointController == null)
            {
                // Try to get HitPointController if we don't have it
                UpdatePlayerCondition();
                if (_hitPointController == null)
                {
                    // Don't spam log - this is called frequently
                    return;
                }
            }

            try
            {
                var hitPointController = _hitPointController as REFrameworkNET.ManagedObject;
                // The null-forgiving operator assumes the cached controller is a ManagedObject;
                // anything else throws here and is swallowed, leaving the zeroed values.
                var currentHitPoint = hitPointController!.Call("get_CurrentHitPoint");
                var defaultHitPoint = hitPointController.Call("get_DefaultHitPoint");

                if (currentHitPoint != null && defaultHitPoint != null)
                {
                    _currentHealth = Convert.ToSingle(currentHitPoint);
                    // Max comes from DefaultHitPoint, and alive means strictly positive current
                    // HP; e.g. current 0 of max 1200 reads as dead.
                    _maxHealth = Convert.ToSingle(defaultHitPoint);
                    _isPlayerAlive = _currentHealth > 0;
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Applies its checks in order: main flow state, then the cached alive flag and condition,
        /// then the condition's IsEvent flag, then four GUIMaster open-screen getters. The first
        /// failing check sets false and returns. It uses _isPlayerAlive as last computed, so a
        /// stale health read carries into readiness.
        /// </summary>
        private void UpdateGameReady()
        {
            _isGameReady = false;

            // If we can't check MainFlowManager, fall back to player alive status
            // This allows commands to work even when MainFlowManager is unavailable
            if (_mainFlowManager == null)
            {
                // With no flow manager, readiness reduces to the alive flag alone, skipping the
                // condition, event and GUI checks.
                _isGameReady = _isPlayerAlive;
                return;
            }

            try
            {
                var mainFlowManagerObj = _mainFlowManager as REFrameworkNET.ManagedObject;
                var currentMainState = mainFlowManagerObj!.GetField("_CurrentMainState");
                if (currentMainState == null)
                {
                    // If we can't read the state, fall back to player alive status
                    _isGameReady = _isPlayerAlive;
                    return;
                }

                // Convert.ToInt32 handles a boxed enum or integer. A value that can't convert
                // throws into the catch, which falls back to the alive flag instead of false.
                var mainState = Convert.ToInt32(currentMainState);
                // Game Ready state is typically state 6
                if (mainState != 6) // Game Ready state
                {
                    _isGameReady = false;
                    return;
                }
            }
            catch (Exception)
            {
                // If we can't check MainFlowManager, fall back to player alive status
                _isGameReady = _isPlayerAlive;
                return;
            }

            // Extra checks: Make sure player exists and is alive
            if (!_isPlayerAlive || _currentPlayerCondition == null)
            {
                // Reached only when the main state was exactly 6.
                _isGameReady = false;
                return;
            }

            // Ensure control (not in an event/cutscene) - checked via IsEvent flag
            try
            {
                var playerCondition = _currentPlayerCondition as REFrameworkNET.ManagedObject;
                if (playerCondition != null)
                {
                    var isEvent = playerCondition.GetField("<IsEvent>k__BackingField");
                    // A null IsEvent value is treated as not being in an event.
                    if (isEvent != null && Convert.ToBoolean(isEvent))
                    {
                        _isGameReady = false;
                        return;
                    }
                }
            }
            catch (Exception)
            {
                // If we can't check IsEvent, continue - not a critical check
            }

            // Ensure inventory and map are not open via GUIMaster - wait if open
            try
            {
                var guiMasterObj = REFrameworkNET.API.GetManagedSingleton("offline.gui.GUIMaster") as REFrameworkNET.ManagedObject;
                if (guiMasterObj != null)
                {
                    // Each getter is called in turn, and the first one returning true blocks
                    // readiness. A null result counts as closed, and a missing GUIMaster singleton
                    // skips the whole check.
                    foreach (var methodName in new[] { "get_IsOpenInventory", "get_IsOpenMap", "get_IsOpenPause", "get_IsOpenPauseForEvent" })
                    {
                        var result = guiMasterObj.Call(methodName);
                        if (result != null && Convert.ToBoolean(result))
                        {
                            // GUI is open: block readiness
                            _isGameReady = false;
                            return;
                        }
                    }
                }
            }
            catch (Exception)
            {
            }

            // An exception in the GUI check also falls through to here, so readiness is granted
            // when GUIMaster can't be queried.
            _isGameReady = true;
        }

        public bool CanExecuteEffect(string effectCode)
        {
            // Update game state every time to ensure accuracy (cheap managed singleton lookups).
            Update();

            // Matching is exact and case-sensitive; any code other than the four listed requires
            // both readiness and a living player. CanHeal and CanHurt call Update again after the
            // call above.
            return effectCode switch
            {
                "heal" => CanHeal(),
                "hurt" or "damage" => CanHurt(),
                "kill" => CanKill(),
                _ => IsGameReady && IsPlayerAlive
            };
        }

        /// <summary>
        /// Returns false with no controller, true when health reads 0/0, false under OneHitKO or
        /// invulnerability, and otherwise true only below max. The 0/0 test comes before the mode
        /// test, so failed detection also bypasses OneHitKO and invulnerability. E.g. 800 of 1200
        /// allows healing, 1200 of 1200 doesn't.
        /// </summary>
        public bool CanHeal()
        {
            Update(); // Force update to get latest health values
            if (_hitPointController == null)
            {
                LogInfo("CanHeal: HitPointController is null");
                return false;
            }

            // Don't require IsGameReady - health detection works even when UI detection fails
            // This allows effects to work in more situations

            // Use normal condition checks
            // Allow heal if health detection is working OR if we can't detect health (fallback)
            // This prevents effects from being permanently blocked if detection fails
            if (_currentHealth == 0 && _maxHealth == 0)
            {
                // Health detection failed - allow the effect anyway
                LogInfo("CanHeal: Health detection not working, but allowing heal attempt");
                return true;
            }

            if (IsOneHitKO || IsInvulnerable)
            {
                LogInfo($"CanHeal: OneHitKO={IsOneHitKO}, Invulnerable={IsInvulnerable}");
                return false;
            }

            var result = _currentHealth < _maxHealth;
            LogInfo($"CanHeal: Current={_currentHealth}, Max={_maxHealth}, CanHeal={result}");
            return result;
        }

        /// <summary>
        /// Uses the same guards as CanHeal, then allows damage only while current HP exceeds an
        /// eighth of max. With max 1200, the damage amount is 300 and the threshold 150, so 151
        /// passes and 150 does not.
        /// </summary>
        public bool CanHurt()
        {
            Update(); // Force update to get latest health values
            if (_hitPointController == null)
            {
                LogInfo("CanHurt: HitPointController is null");
                return false;
            }

            // Don't require IsGameReady - health detection works even when UI detection fails
            // This allows effects to work in more situations

            // Use normal condition checks
            // Allow hurt if health detection is working OR if we can't detect health (fallback)
            // This prevents effects from being permanently blocked if detection fails
            if (_currentHealth == 0 && _maxHealth == 0)
            {
                // Health detection failed - allow the effect anyway
                LogInfo("CanHurt: Health detection not working, but allowing damage attempt");
                return true;
            }

            // Check OneHitKO/Invincible modes first
            if (IsOneHitKO || IsInvulnerable)
            {
                LogInfo($"CanHurt: OneHitKO={IsOneHitKO}, Invulnerable={IsInvulnerable}");
                return false;
            }

            // Calculate damage amount the same way as Apply()
            var damageAmount = _maxHealth / 4; // 25% of max health

            // Require current health above half the damage amount
            var canHurt = _currentHealth > (damageAmount / 2.0f);
            LogInfo($"CanHurt: Current={_currentHealth}, Max={_maxHealth}, DamageAmount={damageAmount}, CanHurt={canHurt}");
            return canHurt;
        }

        /// <summary>
        /// Calls no Update itself and relies on IsGameReady and IsPlayerAlive as currently exposed;
        /// CanExecuteEffect refreshes state before reaching here. The checks run in order: ready,
        /// alive, not invulnerable.
        /// </summary>
        public bool CanKill()
        {
            // Allow Kill only when game is ready and player alive
            if (!IsGameReady) 
            {
                return false;
            }
            
            if (!IsPlayerAlive)
            {
                return false;
            }
            
            // Check for invincibility - if active, we can't kill (doesn't set death state)
            if (IsInvulnerable)
            {
                LogInfo("CanKill: Invincibility is active, cannot kill");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Clamps the request, then branches: 0 runs the kill sequence, a higher value heals with
        /// recovery, a lower one damages with addDamage, and an equal one writes the value
        /// directly. The non-kill branches return true even when a fallback write was used. The
        /// kill branch returns true only when IsPlayerDeadNow confirms death.
        /// </summary>
        public bool SetHealth(float health)
        {
            Update(); // Force update to get latest health values
            if (_hitPointController == null)
            {
                LogError("GameState: Cannot set health - HitPointController not available");
                LogError($"GameState: PlayerManager={_playerManager != null}, Condition={_currentPlayerCondition != null}");

                // Try to update again - sometimes the controller takes a moment to initialize
                for (int retry = 0; retry < 3 && _hitPointController == null; retry++)
                {
                    // Up to three retries, each re-resolving manager and condition and sleeping 10
                    // ms on the calling thread after a miss, so a total miss blocks for about 30
                    // ms.
                    UpdatePlayerManager();
                    UpdatePlayerCondition();
                    if (_hitPointController != null)
                    {
                        break;
                    }
                    System.Threading.Thread.Sleep(10);
                }

                if (_hitPointController == null)
                {
                    LogError("GameState: HitPointController still not available after retries");
                    return false;
                }
            }

            try
            {
                var hitPointController = _hitPointController as REFrameworkNET.ManagedObject;
                // While max is still 0 (health unread), only the lower bound applies, so e.g. a
                // request of 5000 is passed on unchanged.
                var clampedHealth = Math.Max(0, health);

                if (_maxHealth > 0)
                {
                    clampedHealth = Math.Min(clampedHealth, _maxHealth);
                }

                LogInfo($"GameState: Setting health to {clampedHealth} (requested: {health}, max: {_maxHealth})");

                // Special handling for killing the player (setting health to 0)
                if (clampedHealth == 0)
                {
                    // The kill attempts run in a fixed order, each followed by IsPlayerDeadNow.
                    // The first confirmed death returns true, and an attempt that reports success
                    // without killing falls through to the next.
                    try
                    {
                        // FIRST: Check and disable invincibility flags BEFORE trying to kill
                        // Invincibility flags can block damage and prevent kills
                        try
                        {
                            // Check Invincible flag
                            var invincibleCheck = hitPointController.Call("get_Invincible");
                            var noDamageCheck = hitPointController.Call("get_NoDamage");
                            
                            if (invincibleCheck != null && Convert.ToBoolean(invincibleCheck))
                            {
                                LogInfo("GameState: Disabling Invincible flag");
                                hitPointController.Call("set_Invincible", false);
                            }
                            
                            if (noDamageCheck != null && Convert.ToBoolean(noDamageCheck))
                            {
                                LogInfo("GameState: Disabling NoDamage flag");
                                hitPointController.Call("set_NoDamage", false);
                            }
                        }
                        catch (Exception invEx)
                        {
                            LogInfo($"GameState: Could not check/disable invincibility flags - {invEx.Message}");
                        }
                        
                        // Check current health first
                        var currentHitPoint = hitPointController.Call("get_CurrentHitPoint");
                        // An unreadable hit point assumes max as current HP. This enters the
                        // damage paths when max is positive and the dead()-only branch when max is
                        // 0.
                        var currentHP = currentHitPoint != null ? Convert.ToInt32(currentHitPoint) : (int)_maxHealth;

                        if (currentHP > 0)
                        {
                            // Poison/damage tick path first
                            if (TryKillViaPoisonAndDamage(hitPointController, _currentPlayerCondition as ManagedObject))
                            {
                                if (IsPlayerDeadNow(hitPointController, _currentPlayerCondition as ManagedObject))
                                {
                                    _currentHealth = 0;
                                    _isPlayerAlive = false;
                                    LogInfo("GameState: Kill sequence completed via poison/damage tick");
                                    return true;
                                }
                                LogInfo("GameState: Poison/damage tick ran but player is still alive; continuing kill sequence");
                            }

                            // DamageParamEvent path
                            if (TryKillViaDamageParamAndHit(_currentPlayerCondition as ManagedObject))
                            {
                                if (IsPlayerDeadNow(hitPointController, _currentPlayerCondition as ManagedObject))
                                {
                                    _currentHealth = 0;
                                    _isPlayerAlive = false;
                                    LogInfo("GameState: Kill sequence completed via DamageParam/onHitDamage");
                                    return true;
                                }
                                LogInfo("GameState: DamageParam/onHitDamage ran but player is still alive; continuing kill sequence");
                            }

                            // PlayerManager damage path
                            if (TryDamageCurrentPlayer(999999))
                            {
                                if (IsPlayerDeadNow(hitPointController, _currentPlayerCondition as ManagedObject))
                                {
                                    _currentHealth = 0;
                                    _isPlayerAlive = false;
                                    LogInfo("GameState: Kill sequence completed via PlayerManager.damageCurrentPlayer");
                                    return true;
                                }
                                LogInfo("GameState: damageCurrentPlayer ran but player is still alive; continuing kill sequence");
                            }

                            // IMPORTANT: When HP is way overloaded (e.g., 1000), we need to first get HP to 0, then call dead()
                            // 
                            // Strategy: Use addDamage with a HUGE damage value to first deplete HP to 0
                            // Then call dead() once HP is <= 0

                            // Set HP to 1 first to avoid immediate validation issues
                            hitPointController.Call("set_CurrentHitPoint", 1);

                            // Use addDamage with a massive damage value to kill the player
                            var damageAmount = 999999; // Huge damage to ensure HP hits 0
                            LogInfo($"GameState: Using addDamage({damageAmount}) to kill player (current HP: {currentHP})");
                            // The sequence sets HP to 1, adds 999999 damage, then forces HP to 0,
                            // so the controller gets a damage call and still ends at 0 even if
                            // addDamage clamps or ignores the amount.
                            hitPointController.Call("addDamage", damageAmount);

                            // Check HP after damage
                            var hpAfterAddDamage = hitPointController.Call("get_CurrentHitPoint");
                            // -1 only marks an unreadable hit point in the log; it doesn't affect
                            // the outcome.
                            var hpAfterValue = hpAfterAddDamage != null ? Convert.ToInt32(hpAfterAddDamage) : -1;
                            LogInfo($"GameState: Health after addDamage: {hpAfterValue}");

                            // Now explicitly set it to 0 to make sure it's actually 0
                            hitPointController.Call("set_CurrentHitPoint", 0);

                            // Verify IsDead is true, then call dead()
                            var isDeadCheck = hitPointController.Call("get_IsDead");
                            var isDeadNow = isDeadCheck != null && Convert.ToBoolean(isDeadCheck);
                            LogInfo($"GameState: IsDead after setting HP to 0: {isDeadNow}");

                            // dead() is called only if IsDead is still false after HP was forced
                            // to 0.
                            if (!isDeadNow)
                            {
                                LogInfo("GameState: Player not dead after setting HP to 0, calling dead() directly");
                                hitPointController.Call("dead");
                            }

                            // Final check
                            var finalHP = hitPointController.Call("get_CurrentHitPoint");
                            var finalHPValue = finalHP != null ? Convert.ToInt32(finalHP) : -1;
                            var finalDeadCheck = hitPointController.Call("get_IsDead");
                            var finalDead = finalDeadCheck != null && Convert.ToBoolean(finalDeadCheck);
                            LogInfo($"GameState: Final state - HP: {finalHPValue}, IsDead: {finalDead}");

                            // Update internal state
                            if (IsPlayerDeadNow(hitPointController, _currentPlayerCondition as ManagedObject))
                            {
                                _currentHealth = 0;
                                _isPlayerAlive = false;
                                LogInfo("GameState: Kill sequence completed");
                                return true;
                            }

                            LogInfo("GameState: Kill sequence finished but player is still alive");
                            // Returning false here leaves the cached health and alive flag as they
                            // were before the kill.
                            return false;
                        }
                        else
                        {
                            // HP is already 0 or below, just call dead() directly
                            LogInfo("GameState: Player already at 0 HP, just calling dead()");
                            // When HP is already 0 or below, only dead() is tried, with none of
                            // the damage paths.
                            hitPointController.Call("dead");
                            if (IsPlayerDeadNow(hitPointController, _currentPlayerCondition as ManagedObject))
                            {
                                _currentHealth = 0;
                                _isPlayerAlive = false;
                                LogInfo("GameState: Kill sequence completed (already at 0 HP)");
                                return true;
                            }

                            LogInfo("GameState: Player still alive after dead() call at 0 HP");
                            return false;
                        }
                    }
                    catch (Exception deadEx)
                    {
                        // Any exception escaping the kill steps gets one more attempt, HP 0
                        // followed by dead(), with each failure only logged. The result still
                        // depends on IsPlayerDeadNow.
                        LogError($"GameState: Error in kill sequence - {deadEx.Message}, falling back to set_CurrentHitPoint");
                        // Fallback to setting HP to 0
                        try
                        {
                            hitPointController.Call("set_CurrentHitPoint", 0);
                            hitPointController.Call("dead");
                        }
                        catch (Exception fallbackEx)
                        {
                            LogError($"GameState: Fallback also failed - {fallbackEx.Message}");
                        }

                        // Check dead flag after fallback
                        if (IsPlayerDeadNow(hitPointController, _currentPlayerCondition as ManagedObject))
                        {
                            _currentHealth = 0;
                            _isPlayerAlive = false;
                            return true;
                        }
                        return false;
                    }
                }
                else if (clampedHealth > _currentHealth)
                {
                    // Healing - use recovery method instead of set_CurrentHitPoint
                    // recovery method properly handles health restoration without triggering damage/invincibility
                    // This avoids interfering with invincibility flags like get_Invincible()
                    var healAmount = (int)(clampedHealth - _currentHealth);
                    try
                    {
                        // The heal amount truncates toward zero; e.g. from 800.6 to 1200, the
                        // difference 399.4 becomes recovery(399). Afterwards the cache takes the
                        // clamped target rather than a re-read value.
                        LogInfo($"GameState: Using recovery({healAmount}) to heal player");
                        hitPointController.Call("recovery", healAmount);

                        // Update internal state from actual game state
                        _currentHealth = clampedHealth;
                        _isPlayerAlive = _currentHealth > 0;
                    }
                    catch (Exception recoveryEx)
                    {
                        LogError($"GameState: Error using recovery method - {recoveryEx.Message}, falling back to set_CurrentHitPoint");
                        // Fallback to set_CurrentHitPoint if recovery fails
                        hitPointController.Call("set_CurrentHitPoint", clampedHealth);
                        _currentHealth = clampedHealth;
                        _isPlayerAlive = _currentHealth > 0;
                    }
                }
                else if (clampedHealth < _currentHealth)
                {
                    // Damage reduction - use addDamage method instead of set_CurrentHitPoint
                    var damageAmount = (int)(_currentHealth - clampedHealth);
                    try
                    {
                        // CRITICAL: Check and disable invincibility flags before trying to damage
                        // Invincibility flags can block damage even when using addDamage
                        try
                        {
                            // This is the same flag clearing as in the kill branch, so a damage
                            // request also leaves Invincible and NoDamage switched off afterwards.
                            var invincibleCheck = hitPointController.Call("get_Invincible");
                            var noDamageCheck = hitPointController.Call("get_NoDamage");
                            
                            if (invincibleCheck != null && Convert.ToBoolean(invincibleCheck))
                            {
                                LogInfo("GameState: Disabling Invincible flag for damage");
                                hitPointController.Call("set_Invincible", false);
                            }
                            
                            if (noDamageCheck != null && Convert.ToBoolean(noDamageCheck))
                            {
                                LogInfo("GameState: Disabling NoDamage flag for damage");
                                hitPointController.Call("set_NoDamage", false);
                            }
                        }
                        catch (Exception invEx)
                        {
                            LogInfo($"GameState: Could not check/disable invincibility flags for damage - {invEx.Message}");
                        }
                        
                        // Use addDamage with the damage amount to reduce health
                        LogInfo($"GameState: Using addDamage({damageAmount}) to damage player");
                        hitPointController.Call("addDamage", damageAmount);

                        // Verify the damage was applied correctly
                        var verifyHealth = hitPointController.Call("get_CurrentHitPoint");
                        // An unreadable HP after damage counts as on target, so the fallback is
                        // skipped.
                        var actualHealth = verifyHealth != null ? Convert.ToSingle(verifyHealth) : clampedHealth;

                        // If the damage didn't reduce health as expected, fall back to direct set
                        if (Math.Abs(actualHealth - clampedHealth) > 1.0f)
                        {
                            // Tolerance is 1 HP; with a target of 900, a result of 901 is accepted
                            // while 905 triggers the direct set and a second read.
                            LogInfo($"GameState: addDamage resulted in {actualHealth}, expected {clampedHealth}, using direct set as fallback");
                            hitPointController.Call("set_CurrentHitPoint", clampedHealth);
                            verifyHealth = hitPointController.Call("get_CurrentHitPoint");
                            actualHealth = verifyHealth != null ? Convert.ToSingle(verifyHealth) : clampedHealth;
                        }

                        // Update internal state from actual game state
                        _currentHealth = actualHealth;
                        // The cache takes the HP read back from the controller, not the requested
                        // target.
                        _isPlayerAlive = _currentHealth > 0;
                    }
                    catch (Exception damageEx)
                    {
                        LogError($"GameState: Error using addDamage method - {damageEx.Message}, falling back to set_CurrentHitPoint");
                        // Fallback to set_CurrentHitPoint if addDamage fails
                        hitPointController.Call("set_CurrentHitPoint", clampedHealth);
                        _currentHealth = clampedHealth;
                        _isPlayerAlive = _currentHealth > 0;
                    }
                }
                else
                {
                    // Healthy (equal to current health) - still use set_CurrentHitPoint for fine-tuning
                    hitPointController.Call("set_CurrentHitPoint", clampedHealth);
                    // An equal value still writes HP and re-derives the alive flag from the
                    // clamped value.
                    _currentHealth = clampedHealth;
                    _isPlayerAlive = _currentHealth > 0;
                }

                LogInfo($"GameState: Health set successfully - Current: {_currentHealth}, Alive: {_isPlayerAlive}");
                return true;
            }
            catch (Exception ex)
            {
                // Logs the type and stack trace along with the message; the cache keeps whatever
                // values were written before the throw.
                LogError($"GameState: Error setting health - {ex.Message}");
                LogError($"GameState: Exception type: {ex.GetType().Name}");
                LogError($"GameState: Stack trace: {ex.StackTrace}");

                return false;
            }
        }

        /// <summary>
        /// Forces player death, trying several kill paths before falling back to the game-over flow.
        /// </summary>
        public bool ForceKillPlayer()
        {
            // Uses the same three-retry controller lookup as SetHealth, blocking for up to about
            // 30 ms.
            Update();
            if (_hitPointController == null)
            {
                for (int retry = 0; retry < 3 && _hitPointController == null; retry++)
                {
                    UpdatePlayerManager();
                    UpdatePlayerCondition();
                    if (_hitPointController != null) break;
                    System.Threading.Thread.Sleep(10);
                }

                if (_hitPointController == null)
                {
                    LogError("GameState: ForceKillPlayer failed - HitPointController not available");
                    return false;
                }
            }

            var hp = (ManagedObject)_hitPointController;
            var condition = _currentPlayerCondition as ManagedObject;
            LogInfo("GameState: ForceKillPlayer starting");

            try
            {
                // Clear invincibility flags that would block the kill.
                try
                {
                    // Both flags are cleared before any kill attempt, and any failure here is
                    // ignored so the kill still proceeds.
                    var invincible = hp.Call("get_Invincible");
                    var noDamage = hp.Call("get_NoDamage");
                    if (invincible != null && Convert.ToBoolean(invincible))
                        hp.Call("set_Invincible", false);
                    if (noDamage != null && Convert.ToBoolean(noDamage))
                        hp.Call("set_NoDamage", false);
                }
                catch
                {
                }

                // Clear poison state on the condition when supported.
                try
                {
                    // Poison is switched off only when the condition type exposes set_IsPoison.
                    if (condition != null && condition.GetTypeDefinition()?.FindMethod("set_IsPoison") != null)
                        condition.Call("set_IsPoison", false);
                }
                catch
                {
                }

                bool gameOverTriggered = false;
                bool done = false;

                // The condition death action runs first, but its result doesn't stop the chain.
                // Each later path runs only while death is unconfirmed, with IsPlayerDeadNow
                // checked after every path that reports success. The order is DamageParam hit,
                // addDamageHitPoint, PlayerManager damage, then the poison tick, which differs
                // from SetHealth.
                TryKillViaConditionDeadAction(condition);
                if (TryKillViaDamageParamAndHit(condition))
                {
                    done = IsPlayerDeadNow(hp, condition);
                    if (done) LogInfo("GameState: Kill sequence completed via DamageParam/onHitDamage");
                }
                if (!done && TryKillViaAddDamageHitPoint(condition))
                {
                    done = IsPlayerDeadNow(hp, condition);
                    if (done) LogInfo("GameState: Kill sequence completed via addDamageHitPoint");
                }
                if (!done && TryKillViaPlayerManagerDamage())
                {
                    done = IsPlayerDeadNow(hp, condition);
                    if (done) LogInfo("GameState: Kill sequence completed via PlayerManager.damageCurrentPlayer");
                }
                if (!done && TryKillViaPoisonAndDamage(hp, condition))
                {
                    done = IsPlayerDeadNow(hp, condition);
                    if (done) LogInfo("GameState: Kill sequence completed via poison/damage tick");
                }

                if (!done)
                {
                    // Last resort: damage via addDamage, then dead().
                    var currentHp = hp.Call("get_CurrentHitPoint");
                    // addDamage is skipped when HP can't be read or is already at most 0, but HP
                    // is forced to 0 either way.
                    if (currentHp != null && Convert.ToInt32(currentHp) > 0)
                    {
                        var damageAmount = 999999;
                        LogInfo($"GameState: Using addDamage({damageAmount}) to kill player");
                        hp.Call("addDamage", damageAmount);
                    }
                    hp.Call("set_CurrentHitPoint", 0);

                    // dead() is called directly only when TryForceDead returns false and the
                    // controller type has that method.
                    if (!TryForceDead(hp))
                    {
                        if (hp.GetTypeDefinition()?.FindMethod("dead") != null)
                            hp.Call("dead");
                    }

                    done = IsPlayerDeadNow(hp, condition);
                }

                if (!done)
                {
                    // The game-over flow is the last fallback, and its result alone decides
                    // success here, with no IsPlayerDeadNow check afterwards.
                    gameOverTriggered = TryTriggerGameOverFlow();
                    done = gameOverTriggered;
                }

                if (done)
                {
                    try
                    {
                        // On success, spawned enemies are cleared and the spawner's prefab cache
                        // is reset before the cache marks the player dead; failures there don't
                        // change the result.
                        EnemySpawnManager.ClearAll();
                        EnemySpawner.ResetPrefabCache();
                    }
                    catch
                    {
                    }
                    _currentHealth = 0;
                    _isPlayerAlive = false;
                }

                LogInfo($"GameState: ForceKillPlayer completed - dead={done}, gameOver={gameOverTriggered}");
                return done;
            }
            catch (Exception ex)
            {
                // An exception reports failure and leaves the cached health and alive flag
                // untouched.
                LogError($"GameState: ForceKillPlayer failed - {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Invokes any death methods and dead-flag setters found on the player condition.
        /// </summary>
        private bool TryKillViaConditionDeadAction(ManagedObject? conditionObj)
        {
            // Calls each of the five named death methods, then each of the three dead setters with
            // true, skipping names the condition type lacks, and returns true if at least one ran.
            // An exception part way through stops the remaining calls and returns false, even if
            // some calls already ran.
            if (conditionObj == null) return false;

            try
            {
                var typeDef = conditionObj.GetTypeDefinition();
                if (typeDef == null) return false;

                bool ran = false;
                foreach (var methodName in new[] { "dead", "requestDead", "forceDead", "onDead", "onDeath" })
                {
                    if (typeDef.FindMethod(methodName) == null) continue;
                    conditionObj.Call(methodName);
                    ran = true;
                }

                foreach (var setterName in new[] { "set_IsDead", "set_Dead", "set_isDead" })
                {
                    if (typeDef.FindMethod(setterName) == null) continue;
                    conditionObj.Call(setterName, true);
                    ran = true;
                }

                // Logged only when at least one method or setter was found and called.
                if (ran) LogInfo("GameState: Called SurvivorCondition death actions");
                return ran;
            }
            catch (Exception ex)
            {
                LogInfo($"GameState: SurvivorCondition death actions failed - {ex.Message}");
                return false;
            }
        }
    }
}
