/*
 * Kills, damages and changes the status of the current player by calling game methods by name
 * through REFramework managed objects. Almost every call is first checked with FindMethod, so a
 * missing method makes a step be skipped or the helper return false rather than throw. The kill
 * helpers use different routes (HitPoint damage, PlayerManager damage, forced game-over flow,
 * poison plus a damage tick, DamageParam plus onHitDamage), and IsPlayerDeadNow reports death if
 * any of three sources says so. The public status methods first call Update() to refresh cached
 * objects such as _currentPlayerCondition, then set poison, doping or burn flags and timers.
 * StartOHKO stores the original health and a timer in shared fields, sets health to 1, and resets
 * those fields if that fails.
 */
using REFrameworkNET;
using REFrameworkNET.Attributes;
using System;
using System.Reflection;

namespace RE3DotNet_CC;

public partial class GameState
{
    /// <summary>
    /// Try to kill player using HitPoint.addDamageHitPoint(999999)
    /// </summary>
    private bool TryKillViaAddDamageHitPoint(ManagedObject conditionObj)
    {
        // A null condition object returns false before any reflection call is made.
        if (conditionObj == null)
            return false;

        try
        {
            var type = conditionObj.GetTypeDefinition();
            // If the type lacks the method, or has no type definition (the ?. gives null), this
            // returns false so a caller can try another route.
            if (type?.FindMethod("addDamageHitPoint") == null)
                return false;

            // A return of true means only that the call did not throw, not that the player is
            // dead. IsPlayerDeadNow is the check for that.
            conditionObj.Call("addDamageHitPoint", 999999);
            return true;
        }
        catch (Exception ex)
        {
            LogInfo($"GameState: addDamageHitPoint kill failed - {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Try to kill the player via PlayerManager damage functions.
    /// </summary>
    private bool TryKillViaPlayerManagerDamage()
    {
        try
        {
            // The singleton is looked up by its full type name on each call. Unlike
            // TryDamageCurrentPlayer, the cached _playerManager is not consulted here.
            var playerManager = API.GetManagedSingleton("offline.PlayerManager");
            if (playerManager == null)
                return false;

            var typeDef = playerManager.GetTypeDefinition();
            if (typeDef?.FindMethod("damageCurrentPlayer") == null)
                return false;

            playerManager.Call("damageCurrentPlayer", 999999);
            return true;
        }
        catch (Exception ex)
        {
            LogInfo($"GameState: damageCurrentPlayer kill failed - {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Try to force a game over flow via MainFlowManager.
    /// </summary>
    private bool TryTriggerGameOverFlow()
    {
        try
        {
            // An empty cache is refilled first. The next line still falls back to a fresh
            // singleton lookup if the cached value is null or is not a ManagedObject.
            if (_mainFlowManager == null)
            {
                UpdateMainFlowManager();
            }

            var mainFlowManager = (_mainFlowManager as ManagedObject) ?? API.GetManagedSingleton("offline.gamemastering.MainFlowManager");
            if (mainFlowManager == null)
                return false;

            var typeDef = mainFlowManager.GetTypeDefinition();
            if (typeDef == null)
                return false;

            // The game-over and continue flags are set true, where their setters exist, before any
            // of the triggering calls below run.
            if (typeDef.FindMethod("set_UseGameOver") != null)
            {
                mainFlowManager.Call("set_UseGameOver", true);
            }

            if (typeDef.FindMethod("set_UseContinue") != null)
            {
                mainFlowManager.Call("set_UseContinue", true);
            }

            var triggered = false;
            // When requestSceneInSaveDataActor exists, it is the only trigger used. The method
            // returns true at once and skips the GameOver object path and the IsInGameOver log.
            if (typeDef.FindMethod("requestSceneInSaveDataActor") != null)
            {
                mainFlowManager.Call("requestSceneInSaveDataActor");
                return true;
            }

            ManagedObject gameOverFlow = null;
            // The GameOver flow object is read through its getter if one exists, otherwise from
            // the field. ExtractFromInvokeRet is tried when the raw result is not itself a
            // ManagedObject.
            if (typeDef.FindMethod("get_GameOver") != null)
            {
                var ret = mainFlowManager.Call("get_GameOver");
                gameOverFlow = ret as ManagedObject ?? ExtractFromInvokeRet(ret) as ManagedObject;
            }
            else
            {
                var ret = mainFlowManager.GetField("GameOver");
                gameOverFlow = ret as ManagedObject ?? ExtractFromInvokeRet(ret) as ManagedObject;
            }

            if (gameOverFlow != null)
            {
                var gofType = gameOverFlow.GetTypeDefinition();

                // Each of these three setters is guarded on its own, so a missing one is skipped
                // without affecting the others.
                if (gofType?.FindMethod("set_CacheIsContinue") != null)
                    gameOverFlow.Call("set_CacheIsContinue", true);

                if (gofType?.FindMethod("set_WaitToExitFlow") != null)
                    gameOverFlow.Call("set_WaitToExitFlow", false);

                if (gofType?.FindMethod("set_IsNeedEnd") != null)
                    gameOverFlow.Call("set_IsNeedEnd", false);

                // Only the first setup variant found is called: setupSimple, then setupWhite, then
                // the parameterless setup. The first two receive 0 and null as arguments.
                if (gofType?.FindMethod("setupSimple") != null)
                {
                    gameOverFlow.Call("setupSimple", 0, null);
                    triggered = true;
                }
                else if (gofType?.FindMethod("setupWhite") != null)
                {
                    gameOverFlow.Call("setupWhite", 0, null);
                    triggered = true;
                }
                else if (gofType?.FindMethod("setup") != null)
                {
                    gameOverFlow.Call("setup");
                    triggered = true;
                }

                // The exit flow is configured only after a setup variant actually ran.
                if (triggered && gofType?.FindMethod("setupExitFlow") != null)
                {
                    gameOverFlow.Call("setupExitFlow", false);
                }

                if (triggered)
                {
                    // The state is written as 0 through either the property setter or the method
                    // form. The log text calls this state INITIALIZE_SIMPLE. Then update is
                    // invoked once directly on the flow object.
                    if (gofType?.FindMethod("set_StateValue") != null)
                    {
                        gameOverFlow.Call("set_StateValue", 0);
                        LogInfo("GameState: GameOverFlow state forced to INITIALIZE_SIMPLE");
                    }
                    else if (gofType?.FindMethod("setStateValue") != null)
                    {
                        gameOverFlow.Call("setStateValue", 0);
                        LogInfo("GameState: GameOverFlow state forced to INITIALIZE_SIMPLE");
                    }

                    if (gofType?.FindMethod("update") != null)
                    {
                        gameOverFlow.Call("update");
                    }
                }
            }

            // If no setup variant ran, the manager's own goGameOver methods are tried, in the
            // order Simple, White, plain. Only the first one present is called.
            if (!triggered)
            {
                if (typeDef.FindMethod("goGameOverSimple") != null)
                {
                    mainFlowManager.Call("goGameOverSimple");
                    triggered = true;
                }
                else if (typeDef.FindMethod("goGameOverWhite") != null)
                {
                    mainFlowManager.Call("goGameOverWhite");
                    triggered = true;
                }
                else if (typeDef.FindMethod("goGameOver") != null)
                {
                    mainFlowManager.Call("goGameOver");
                    triggered = true;
                }
            }

            // IsInGameOver is read only for logging and does not change the return value.
            if (triggered && typeDef.FindMethod("get_IsInGameOver") != null)
            {
                var isInGameOver = mainFlowManager.Call("get_IsInGameOver");
                // The boxed result is converted with Convert.ToBoolean. A null result counts as
                // false.
                var inGameOver = isInGameOver != null && Convert.ToBoolean(isInGameOver);
                LogInfo($"GameState: GameOver triggered - IsInGameOver={inGameOver}");
            }

            return triggered;
        }
        catch (Exception ex)
        {
            // Any exception returns false. Setters and calls that already ran before the throw are
            // not undone.
            LogInfo($"GameState: GameOver trigger failed - {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// "Poison + damage tick" kill - sets poison status with minimal HP and forces damage tick
    /// </summary>
    private bool TryKillViaPoisonAndDamage(ManagedObject hitPointObj, ManagedObject conditionObj)
    {
        // hitPointObj is not null-checked. A null makes the first Call throw, which is caught
        // below and logged, and the method returns false. HP is set to 1 before the poison flag
        // and a poison tick, and then a 1-point addDamage follows.
        try
        {
            // Set HP to tiny value
            hitPointObj.Call("set_CurrentHitPoint", 1);

            // Set poison status if available
            if (conditionObj != null)
            {
                var conditionType = conditionObj.GetTypeDefinition();
                if (conditionType?.FindMethod("set_IsPoison") != null)
                {
                    conditionObj.Call("set_IsPoison", true);
                }
                if (conditionType?.FindMethod("updatePoisonDamage") != null)
                {
                    conditionObj.Call("updatePoisonDamage");
                }
            }

            // Direct damage
            hitPointObj.Call("addDamage", 1);

            // Success counts only when the HitPoint object itself reports IsDead. A kill call that
            // returns without error is not enough.
            if (IsHitPointDead(hitPointObj))
            {
                return true;
            }

            // This handles HP at or below zero while IsDead is still false. For example, HP set to
            // 1 and then 1 damage gives 0, which leads to TryForceDead.
            var hpCheckResult = hitPointObj.Call("get_CurrentHitPoint");
            if (hpCheckResult != null && Convert.ToInt32(hpCheckResult) <= 0)
            {
                if (TryForceDead(hitPointObj))
                {
                    return true;
                }
            }
        }
        catch (Exception ex)
        {
            LogInfo($"GameState: Poison/damage tick kill failed - {ex.Message}");
        }

        return false;
    }

    /// <summary>
    /// There is no FindMethod guard here, so a missing get_IsDead throws. Every caller in this file
    /// calls it inside a try block. A null return is treated as not dead.
    /// </summary>
    private static bool IsHitPointDead(ManagedObject hitPointObj)
    {
        var isDead = hitPointObj.Call("get_IsDead");
        return isDead != null && Convert.ToBoolean(isDead);
    }

    /// <summary>
    /// checkDead(999999) and then dead() are each called only if present, and the result is the
    /// re-read IsDead. Exceptions are swallowed without a log and give false.
    /// </summary>
    private static bool TryForceDead(ManagedObject hitPointObj)
    {
        try
        {
            var typeDef = hitPointObj.GetTypeDefinition();
            if (typeDef?.FindMethod("checkDead") != null)
            {
                hitPointObj.Call("checkDead", 999999);
            }

            if (typeDef?.FindMethod("dead") != null)
            {
                hitPointObj.Call("dead");
            }

            return IsHitPointDead(hitPointObj);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Try to kill player via DamageParam.set_DamageType(Dead) and HitController.damageCalcInfo kill.
    /// </summary>
    private bool TryKillViaDamageParamAndHit(ManagedObject conditionObj)
    {
        // A null condition object returns false at once.
        if (conditionObj == null)
            return false;

        try
        {
            var conditionType = conditionObj.GetTypeDefinition();
            if (conditionType == null)
                return false;

            // DamageParam kill flags
            ManagedObject damageParamObj = null;
            if (conditionType.FindMethod("get_DamageParam") != null)
            {
                var ret = conditionObj.Call("get_DamageParam");
                // The result is unwrapped only when it is non-null and not already a
                // ManagedObject. Otherwise damageParamObj stays null and the flag block is
                // skipped.
                damageParamObj = ret as ManagedObject ?? (ret != null ? ExtractFromInvokeRet(ret) as ManagedObject : null);
            }

            if (damageParamObj != null)
            {
                var dpType = damageParamObj.GetTypeDefinition();
                // The local holds 0 and is passed as the damage type value to whichever setter is
                // used.
                var damageTypeDead = 0;

                // The combined set(type, true) form is preferred. The separate DamageType and
                // IsDead setters are used only when it is absent.
                if (dpType?.FindMethod("set") != null)
                {
                    damageParamObj.Call("set", damageTypeDead, true);
                }
                else
                {
                    if (dpType?.FindMethod("set_DamageType") != null)
                    {
                        damageParamObj.Call("set_DamageType", damageTypeDead);
                    }
                    if (dpType?.FindMethod("set_IsDead") != null)
                    {
                        damageParamObj.Call("set_IsDead", true);
                    }
                }
            }

            // HitController damageCalcInfo kill
            ManagedObject hitController = null;
            if (conditionType.FindMethod("get_HitController") != null)
            {
                var ret = conditionObj.Call("get_HitController");
                hitController = ret as ManagedObject ?? (ret != null ? ExtractFromInvokeRet(ret) as ManagedObject : null);
            }

            ManagedObject damageCalcInfo = null;
            if (hitController != null)
            {
                var hcType = hitController.GetTypeDefinition();
                // The lower-case getter name is tried first, then the capitalised one. At most one
                // of them is called.
                if (hcType?.FindMethod("get_damageCalcInfo") != null)
                {
                    var ret = hitController.Call("get_damageCalcInfo");
                    damageCalcInfo = ret as ManagedObject ?? ExtractFromInvokeRet(ret) as ManagedObject;
                }
                else if (hcType?.FindMethod("get_DamageCalcInfo") != null)
                {
                    var ret = hitController.Call("get_DamageCalcInfo");
                    damageCalcInfo = ret as ManagedObject ?? ExtractFromInvokeRet(ret) as ManagedObject;
                }
            }

            // Each damage field is written only when its setter exists. The damage values and
            // ratio are fixed: 999999 damage and a ratio of 1.0.
            if (damageCalcInfo != null)
            {
                var calcType = damageCalcInfo.GetTypeDefinition();
                if (calcType?.FindMethod("set_OriginalDamage") != null)
                    damageCalcInfo.Call("set_OriginalDamage", 999999);
                if (calcType?.FindMethod("set_Damage") != null)
                    damageCalcInfo.Call("set_Damage", 999999);
                if (calcType?.FindMethod("set_DamageRatio") != null)
                    damageCalcInfo.Call("set_DamageRatio", 1.0f);
                if (calcType?.FindMethod("set_IsKill") != null)
                    damageCalcInfo.Call("set_IsKill", true);

                if (calcType?.FindMethod("set_DamageDir") != null)
                {
                    // A fresh engine vec3 value type is created with direction (0, 0, 1) and
                    // passed by value to the setter.
                    var dir = REFrameworkNET.ValueType.New<via.vec3>();
                    dir.x = 0f;
                    dir.y = 0f;
                    dir.z = 1f;
                    damageCalcInfo.Call("set_DamageDir", dir);
                }

                // The current player, from the cached PlayerManager or else the singleton, becomes
                // the attack owner when both the getter and the setter exist.
                var pm = (_playerManager as ManagedObject)
                         ?? API.GetManagedSingleton("offline.PlayerManager");
                if (pm != null)
                {
                    var pmType = pm.GetTypeDefinition();
                    if (pmType?.FindMethod("get_CurrentPlayer") != null)
                    {
                        var playerRet = pm.Call("get_CurrentPlayer");
                        if (playerRet != null && calcType?.FindMethod("set_AttackOwnerObject") != null)
                            damageCalcInfo.Call("set_AttackOwnerObject", playerRet);
                    }
                }
            }

            // The hit is delivered only when both onHitDamage and a damage info object are
            // available. In that case the method returns true right after the call.
            if (conditionType.FindMethod("onHitDamage") != null && damageCalcInfo != null)
            {
                LogInfo("GameState: Calling PlayerCondition.onHitDamage with DamageInfo");
                conditionObj.Call("onHitDamage", damageCalcInfo);
                return true;
            }

            // Otherwise the result is true only when a DamageParam was found, even though no hit
            // was delivered. With neither object found, it is false.
            return damageParamObj != null;
        }
        catch (Exception ex)
        {
            LogInfo($"GameState: DamageParam/onHitDamage kill failed - {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// The three death sources are each read in their own try block, so a failure in one, such as a
    /// null hitPointObj, counts only that source as false. All three are logged, and any true one
    /// means dead.
    /// </summary>
    private bool IsPlayerDeadNow(ManagedObject hitPointObj, ManagedObject conditionObj)
    {
        var hitPointDead = false;
        var conditionDead = false;
        var playerManagerDead = false;

        try
        {
            hitPointDead = IsHitPointDead(hitPointObj);
        }
        catch
        {
            hitPointDead = false;
        }

        if (conditionObj != null)
        {
            try
            {
                var conditionType = conditionObj.GetTypeDefinition();
                if (conditionType?.FindMethod("get_IsDead") != null)
                {
                    var isDead = conditionObj.Call("get_IsDead");
                    conditionDead = isDead != null && Convert.ToBoolean(isDead);
                }
            }
            catch
            {
                conditionDead = false;
            }
        }

        try
        {
            var pm = (_playerManager as ManagedObject) ?? API.GetManagedSingleton("offline.PlayerManager");
            if (pm != null)
            {
                var pmType = pm.GetTypeDefinition();
                if (pmType?.FindMethod("get_IsDead") != null)
                {
                    var isDead = pm.Call("get_IsDead");
                    playerManagerDead = isDead != null && Convert.ToBoolean(isDead);
                }
            }
        }
        catch
        {
            playerManagerDead = false;
        }

        LogInfo($"GameState: Kill verify - HitPointDead={hitPointDead}, ConditionDead={conditionDead}, PlayerManagerDead={playerManagerDead}");
        return hitPointDead || conditionDead || playerManagerDead;
    }

    /// <summary>
    /// Damage the current player using PlayerManager.damageCurrentPlayer.
    /// </summary>
    private bool TryDamageCurrentPlayer(int damageAmount)
    {
        try
        {
            // The cached _playerManager is preferred, and the singleton lookup is used only when
            // it is null or not a ManagedObject.
            var playerManager = (_playerManager as ManagedObject) ?? API.GetManagedSingleton("offline.PlayerManager");
            if (playerManager == null)
                return false;

            var typeDef = playerManager.GetTypeDefinition();
            if (typeDef?.FindMethod("damageCurrentPlayer") == null)
                return false;

            LogInfo($"GameState: Calling PlayerManager.damageCurrentPlayer({damageAmount})");
            // damageAmount is passed through unchanged, with no range check. Zero or negative
            // values go to the game method as given.
            playerManager.Call("damageCurrentPlayer", damageAmount);
            return true;
        }
        catch (Exception ex)
        {
            LogInfo($"GameState: damageCurrentPlayer failed - {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Apply a temporary poison status by setting PlayerCondition poison flags/timers.
    /// </summary>
    public bool TryApplyPoisonStatus(float durationSeconds = 10f)
    {
        // Update refreshes cached state so _currentPlayerCondition refers to the current player.
        // None of the public status methods here catch exceptions, so a throwing Call reaches the
        // caller.
        Update();

        var conditionObj = _currentPlayerCondition as ManagedObject;
        if (conditionObj == null)
            return false;

        var conditionType = conditionObj.GetTypeDefinition();
        var hasPoisonSetter = false;

        // The return value reflects only whether the IsPoison setter existed. The timers and the
        // damage tick are optional extras.
        if (conditionType?.FindMethod("set_IsPoison") != null)
        {
            conditionObj.Call("set_IsPoison", true);
            hasPoisonSetter = true;
        }

        if (conditionType?.FindMethod("set_PoisonTimer") != null)
        {
            // Both the poison timer and the auto-recovery timer receive the same durationSeconds
            // value.
            conditionObj.Call("set_PoisonTimer", durationSeconds);
        }

        if (conditionType?.FindMethod("set_PoisonAutoRecoveryTimer") != null)
        {
            conditionObj.Call("set_PoisonAutoRecoveryTimer", durationSeconds);
        }

        // One poison damage update is run immediately after the flags and timers are set.
        if (conditionType?.FindMethod("updatePoisonDamage") != null)
        {
            conditionObj.Call("updatePoisonDamage");
        }

        return hasPoisonSetter;
    }

    /// <summary>
    /// Clear poison status and timers on player condition.
    /// </summary>
    public bool TryClearPoisonStatus()
    {
        // Clearing mirrors the apply path, with false and zero timers, but does not run a poison
        // damage update.
        Update();

        var conditionObj = _currentPlayerCondition as ManagedObject;
        if (conditionObj == null)
            return false;

        var conditionType = conditionObj.GetTypeDefinition();
        var hasPoisonSetter = false;

        if (conditionType?.FindMethod("set_IsPoison") != null)
        {
            conditionObj.Call("set_IsPoison", false);
            hasPoisonSetter = true;
        }

        if (conditionType?.FindMethod("set_PoisonTimer") != null)
        {
            conditionObj.Call("set_PoisonTimer", 0f);
        }

        if (conditionType?.FindMethod("set_PoisonAutoRecoveryTimer") != null)
        {
            conditionObj.Call("set_PoisonAutoRecoveryTimer", 0f);
        }

        return hasPoisonSetter;
    }

    /// <summary>
    /// Apply a temporary Doping/High status by setting PlayerCondition.DopingTimer.
    /// </summary>
    public bool TryApplyDopingStatus(float durationSeconds = 15f)
    {
        Update();

        var conditionObj = _currentPlayerCondition as ManagedObject;
        if (conditionObj == null)
            return false;

        var conditionType = conditionObj.GetTypeDefinition();
        // Without a DopingTimer setter nothing is changed and the result is false.
        if (conditionType?.FindMethod("set_DopingTimer") == null)
            return false;

        conditionObj.Call("set_DopingTimer", durationSeconds);

        // conditionType is known to be non-null here because the FindMethod check above passed, so
        // no ?. is needed.
        if (conditionType.FindMethod("updateDopingTimer") != null)
        {
            conditionObj.Call("updateDopingTimer");
        }

        return true;
    }

    /// <summary>
    /// Clear Doping/High status by resetting DopingTimer to 0.
    /// </summary>
    public bool TryClearDopingStatus()
    {
        Update();

        var conditionObj = _currentPlayerCondition as ManagedObject;
        if (conditionObj == null)
            return false;

        var conditionType = conditionObj.GetTypeDefinition();
        if (conditionType?.FindMethod("set_DopingTimer") == null)
            return false;

        // A zero timer clears the status. updateDopingTimer then runs once so the change is
        // processed now.
        conditionObj.Call("set_DopingTimer", 0f);

        if (conditionType.FindMethod("updateDopingTimer") != null)
        {
            conditionObj.Call("updateDopingTimer");
        }

        return true;
    }

    /// <summary>
    /// Apply a temporary burn status by setting UserVariablesUpdater.Fire/Burn flags.
    /// </summary>
    public bool TryApplyBurnStatus()
    {
        // The burn flags live on the UserVariablesUpdater object, which is reached through the
        // player condition rather than set on the condition itself.
        Update();

        var conditionObj = _currentPlayerCondition as ManagedObject;
        if (conditionObj == null)
            return false;

        var uvUpdater = TryGetUserVariablesUpdater(conditionObj);
        var hasBurnSetter = false;

        // hasBurnSetter becomes true if either the Fire or the Burn setter exists. FireSlur set to
        // 1.0 does not affect the result.
        if (uvUpdater != null)
        {
            var uvType = uvUpdater.GetTypeDefinition();

            if (uvType?.FindMethod("set_Fire") != null)
            {
                uvUpdater.Call("set_Fire", true);
                hasBurnSetter = true;
            }

            if (uvType?.FindMethod("set_Burn") != null)
            {
                uvUpdater.Call("set_Burn", true);
                hasBurnSetter = true;
            }

            if (uvType?.FindMethod("set_FireSlur") != null)
            {
                uvUpdater.Call("set_FireSlur", 1.0f);
            }
        }

        var conditionType = conditionObj.GetTypeDefinition();
        // updateBurnTimer runs on the condition even when no updater was found, and its presence
        // does not change the return value.
        if (conditionType?.FindMethod("updateBurnTimer") != null)
        {
            conditionObj.Call("updateBurnTimer");
        }

        return hasBurnSetter;
    }

    /// <summary>
    /// Clear temporary burn status by resetting UserVariablesUpdater.Fire/Burn flags.
    /// </summary>
    public bool TryClearBurnStatus()
    {
        Update();

        var conditionObj = _currentPlayerCondition as ManagedObject;
        if (conditionObj == null)
            return false;

        var uvUpdater = TryGetUserVariablesUpdater(conditionObj);
        var cleared = false;

        // The clear path sets Fire and Burn to false and FireSlur to 0. It does not call
        // updateBurnTimer.
        if (uvUpdater != null)
        {
            var uvType = uvUpdater.GetTypeDefinition();

            if (uvType?.FindMethod("set_Fire") != null)
            {
                uvUpdater.Call("set_Fire", false);
                cleared = true;
            }

            if (uvType?.FindMethod("set_Burn") != null)
            {
                uvUpdater.Call("set_Burn", false);
                cleared = true;
            }

            if (uvType?.FindMethod("set_FireSlur") != null)
            {
                uvUpdater.Call("set_FireSlur", 0f);
            }
        }

        return cleared;
    }

    /// <summary>
    /// Returns null when the getter is missing, returns null, or yields something that cannot be
    /// unwrapped to a ManagedObject. Both burn methods handle a null result.
    /// </summary>
    private ManagedObject TryGetUserVariablesUpdater(ManagedObject conditionObj)
    {
        var conditionType = conditionObj.GetTypeDefinition();
        if (conditionType?.FindMethod("get_UserVariablesUpdater") == null)
            return null;

        var uvRet = conditionObj.Call("get_UserVariablesUpdater");
        if (uvRet == null)
            return null;

        return uvRet as ManagedObject ?? ExtractFromInvokeRet(uvRet) as ManagedObject;
    }

    /// <summary>
    /// Refreshes the cached state first, then returns the cached controller as a plain object,
    /// which may be null.
    /// </summary>
    public object GetHitPointController()
    {
        Update();
        return _hitPointController;
    }

    /// <summary>
    /// Only stores the flag. Nothing else is changed here.
    /// </summary>
    public void SetInvulnerable(bool invulnerable)
    {
        _isInvulnerable = invulnerable;
    }

    /// <summary>
    /// Setting this flag directly also makes a later StartOHKO refuse to start, because StartOHKO
    /// checks it first.
    /// </summary>
    public void SetOneHitKO(bool oneHitKO)
    {
        _isOneHitKO = oneHitKO;
    }

    public bool StartOHKO(float originalHealth, int durationMs)
    {
        // Only one OHKO may run at a time. A second start is rejected and the stored original
        // health is not overwritten.
        if (_isOneHitKO)
        {
            LogError("GameState: OHKO already active");
            return false;
        }

        _ohkoOriginalHealth = originalHealth;
        // The duration is converted from milliseconds to seconds, for example 5000 becomes 5.0.
        _ohkoTimer = durationMs / 1000.0f;
        _isOneHitKO = true;

        // The OHKO fields are set before the health change, so each failure path resets them:
        // original health to null, timer to -1, and the flag to false.
        if (!SetHealth(1.0f))
        {
            LogError("GameState: Failed to set health to 1 for OHKO");
            _ohkoOriginalHealth = null;
            _ohkoTimer = -1.0f;
            _isOneHitKO = false;
            return false;
        }

        // UpdateHealth re-reads _currentHealth. A value at or below zero leads to one retry of
        // setting health to 1.
        UpdateHealth();
        if (_currentHealth <= 0)
        {
            LogError($"GameState: OHKO health verification failed - health is {_currentHealth}, retrying...");
            if (!SetHealth(1.0f))
            {
                LogError("GameState: Failed to set health to 1 for OHKO on retry");
                _ohkoOriginalHealth = null;
                _ohkoTimer = -1.0f;
                _isOneHitKO = false;
                return false;
            }

            // Health is not checked again after the retry. The log below reports whatever value
            // was read.
            UpdateHealth();
        }

        LogInfo($"GameState: OHKO started - Original health: {originalHealth}, Current health: {_currentHealth}, Duration: {_ohkoTimer}s");
        return true;
    }
}
