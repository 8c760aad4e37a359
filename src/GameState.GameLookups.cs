/*
 * Resolves the game objects GameState's commands act on, through REFramework. Singletons are
 * fetched by type name, and a method's presence on the type definition is checked before it is
 * called. Failures come back as null, -1 or false rather than exceptions. Update refreshes the
 * cached managers and status in a fixed order, then completes an enemy size restore that was put
 * off. The camera and aiming lookups reuse their last result for a short window. Several lookups
 * log only on the first occurrence or on a change, to keep the log quiet. Costume calls go through
 * CostumeManager, each checking support for its own method.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using REFrameworkNET;

namespace RE3DotNet_CC
{
    /// <summary>
    /// The game lookups the command layer rests on: managers, player, inventory, post effects,
    /// camera, transforms, lists and costumes.
    /// </summary>
    public partial class GameState
    {
        /// <summary>
        /// Re-fetched on every Update. The player lookups fetch it first when it is still null.
        /// </summary>
        private object _playerManager = null;
        private object _mainFlowManager = null;
        private object _currentPlayerCondition = null;
        private object _hitPointController = null;
        private ManagedObject? _currentPostEffectParam = null;
        private string? _currentPostEffectName = null;
        private string? _lastPostEffectListSignature = null;
        private string? _lastAccessoryListSignature = null;
        private string? _lastSceneRootLookupSignature = null;
        private HashSet<string>? _accessorySceneSnapshot = null;

        public bool IsGameReady => _isGameReady;
        public bool IsPlayerAlive => _isPlayerAlive;
        public bool IsOneHitKO => _isOneHitKO;
        public bool IsInvulnerable => _isInvulnerable;
        public bool IsScaleActive => _scaleActive;
        public float CurrentHealth => _currentHealth;
        public float MaxHealth => _maxHealth;

        private static void LogInfo(string message) => Logger.LogInfo(message);
        private static void LogWarning(string message) => Logger.LogWarning(message);
        private static void LogError(string message) => Logger.LogError(message);

        /// <summary>
        /// Refreshes the managers, the player condition, health and readiness, and finishes an
        /// enemy size restore that was deferred when the effect ended right after a pause.
        /// </summary>
        public void Update()
        {
            UpdatePlayerManager();
            UpdateMainFlowManager();
            UpdatePlayerCondition();
            UpdateHealth();
            UpdateGameReady();

            // The restore waits both for a ready game and for its deadline. The flag and time are
            // cleared before the restore, so it runs once even if the restore throws.
            if (_enemySizeRestorePending && _isGameReady && DateTime.UtcNow >= _enemySizeRestoreReadyAt)
            {
                _enemySizeRestorePending = false;
                _enemySizeRestoreReadyAt = null;
                RestoreAllEnemyScales();
            }
        }

        private void UpdatePlayerManager()
        {
            // The singleton is looked up by full type name on every call, not kept from an earlier
            // lookup.
            _playerManager = API.GetManagedSingleton("offline.PlayerManager");
        }

        private void UpdateMainFlowManager()
        {
            _mainFlowManager = API.GetManagedSingleton("offline.gamemastering.MainFlowManager");
        }

        private ManagedObject? GetInventory()
        {
            // A missing manager, a missing get_CurrentInventory or a result that isn't a
            // ManagedObject all give null. Exceptions are logged and give null too.
            try
            {
                var inventoryManager = API.GetManagedSingleton("offline.gamemastering.InventoryManager");
                if (inventoryManager?.GetTypeDefinition()?.FindMethod("get_CurrentInventory") == null)
                    return null;
                return inventoryManager.Call("get_CurrentInventory") as ManagedObject;
            }
            catch (Exception ex)
            {
                LogError($"GameState: Error getting inventory - {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// First blank slot; a big item needs that slot and the next one blank. -1 when none fits.
        /// </summary>
        private int FindEmptySlot(bool isBig)
        {
            // Unreadable slots also give -1.
            if (!TryGetInventorySlots(out var slotsObj, out int numSlots) || slotsObj == null)
                return -1;

            // Blank flags are gathered in a first pass so the second can look one slot ahead. A
            // slot whose IsBlank call returns null counts as occupied.
            var blank = new bool[numSlots];
            for (int i = 0; i < numSlots; i++)
            {
                var isBlank = GetSlotAtIndex(slotsObj, i)?.Call("get_IsBlank");
                blank[i] = isBlank != null && Convert.ToBoolean(isBlank);
            }

            for (int i = 0; i < numSlots; i++)
            {
                // For example, slots [used, blank, used, blank, blank] give 1 for a small item and
                // 3 for a big one. A blank last slot can never take a big item, because i + 1 must
                // stay inside the slots.
                if (blank[i] && (!isBig || (i + 1 < numSlots && blank[i + 1])))
                    return i;
            }

            return -1;
        }

        private ManagedObject? GetPostEffectCustomLayer()
        {
            var postEffectManager = API.GetManagedSingleton("offline.PostEffectManager");
            // Null when the manager or its get_CustomLayer method is absent.
            if (postEffectManager?.GetTypeDefinition()?.FindMethod("get_CustomLayer") == null)
                return null;
            return postEffectManager.Call("get_CustomLayer") as ManagedObject;
        }

        private List<ManagedObject> GetPostEffectFilterParams(ManagedObject customLayer)
        {
            if (customLayer.GetTypeDefinition()?.FindMethod("get_Params") == null)
                return new List<ManagedObject>();
            // Empty when the layer has no get_Params. Items that aren't ManagedObject are dropped.
            return EnumerateUnifiedList(customLayer.Call("get_Params")).OfType<ManagedObject>().ToList();
        }

        private static string? GetPostEffectParamName(ManagedObject param)
        {
            var paramType = param.GetTypeDefinition();
            // Prefers the get_Name method and falls back to the Name field when the type has no
            // such method.
            var name = paramType?.FindMethod("get_Name") != null ? param.Call("get_Name") : param.GetField("Name");
            return name?.ToString();
        }

        /// <summary>
        /// SceneManager main view's primary camera. A failed lookup within a second of a good one
        /// gives that camera again; failures are logged at most every five seconds.
        /// </summary>
        private object GetPrimaryCamera()
        {
            try
            {
                // A null camera without an exception also falls through to the cached answer at
                // the end.
                var sceneManager = API.GetNativeSingleton("via.SceneManager");
                var mainView = sceneManager?.Call("get_MainView") as UnifiedObject;
                var camera = mainView?.Call("get_PrimaryCamera");
                if (camera != null)
                {
                    _lastPrimaryCamera = camera;
                    _lastPrimaryCameraTime = DateTime.UtcNow;
                    return camera;
                }
            }
            catch (Exception ex)
            {
                // Failures are logged at most once per five seconds, however often lookups fail.
                if (DateTime.UtcNow - _lastCameraFailLog > TimeSpan.FromSeconds(5))
                {
                    _lastCameraFailLog = DateTime.UtcNow;
                    LogInfo($"GameState: Primary camera lookup failed - {ex.Message}");
                }
            }

            // For example, after a good lookup at time t, a failure at t + 0.5 s returns that
            // camera, while one at t + 1.5 s returns null.
            return DateTime.UtcNow - _lastPrimaryCameraTime < TimeSpan.FromSeconds(1) ? _lastPrimaryCamera : null;
        }

        private object GetPlayerTransform()
        {
            // Fetches the manager on demand, so this works before the first Update. It returns
            // null when there is no current player.
            if (_playerManager == null)
                UpdatePlayerManager();
            var player = (_playerManager as ManagedObject)?.Call("get_CurrentPlayer") as UnifiedObject;
            return player == null ? null : GetGameObjectTransform(player);
        }

        /// <summary>
        /// The condition's hold flag, read at most every 100 ms; the last answer stands between
        /// reads and while the flag can't be read.
        /// </summary>
        private bool IsPlayerAiming()
        {
            // For example, calls at 0, 50 and 120 ms read the flag at 0 and 120 and return the
            // cached answer at 50. Until a first successful read, every call reads again.
            if (_hasCachedAimingResult && DateTime.UtcNow - _lastAimingCheck < TimeSpan.FromMilliseconds(100))
                return _cachedAimingResult;

            // The time is set before reading, so an unreadable flag still starts a new 100 ms
            // window and the previous answer stands.
            _lastAimingCheck = DateTime.UtcNow;
            var hold = TryGetConditionHold();
            if (hold.HasValue)
            {
                _cachedAimingResult = hold.Value;
                _hasCachedAimingResult = true;
            }

            // Logs only when the answer changes, not on every call.
            if (_cachedAimingResult != _lastLoggedAimingState)
            {
                _lastLoggedAimingState = _cachedAimingResult;
                LogInfo($"GameState: Aiming={_cachedAimingResult}");
            }

            return _cachedAimingResult;
        }

        private UnifiedObject GetGameObjectTransform(UnifiedObject gameObject)
        {
            // Null for a null object or one whose type has no get_Transform.
            if (gameObject?.GetTypeDefinition()?.FindMethod("get_Transform") == null)
                return null;
            return gameObject.Call("get_Transform") as UnifiedObject;
        }

        /// <summary>
        /// Walks the child/next chain below the transform, yielding each child's GameObject.
        /// </summary>
        private IEnumerable<UnifiedObject> EnumerateChildGameObjectsRecursive(UnifiedObject transform, int maxDepth)
        {
            // maxDepth counts levels, so 1 yields only direct children. The walk is depth-first:
            // each child comes before its descendants, then siblings follow through get_Next.
            if (transform == null || maxDepth <= 0 || transform.GetTypeDefinition()?.FindMethod("get_Child") == null)
                yield break;

            var child = transform.Call("get_Child") as UnifiedObject;
            while (child != null)
            {
                yield return GetTransformGameObject(child);
                foreach (var nested in EnumerateChildGameObjectsRecursive(child, maxDepth - 1))
                    yield return nested;
                child = child.Call("get_Next") as UnifiedObject;
            }
        }

        /// <summary>
        /// Items of a game list (through its enumerator) or of a plain array or collection. A list
        /// type is logged once, with its enumerator methods.
        /// </summary>
        private IEnumerable<UnifiedObject> EnumerateUnifiedList(object listObj)
        {
            if (listObj is UnifiedObject unified)
            {
                var listType = unified.GetTypeDefinition();
                var signature = listType?.FullName ?? "unknown";
                // HashSet.Add is true only the first time, so each list type is logged once.
                if (_loggedListTypeSignatures.Add(signature))
                    LogInfo($"GameState: List type '{signature}' GetEnumerator={FindMethodWithSuffixes(listType, "GetEnumerator") != null}");
                // ToList runs the enumeration at once, so callers get a finished list rather than
                // a lazy walk over game objects.
                return EnumerateManagedList(unified, listType).ToList();
            }

            // Items of a plain collection that aren't UnifiedObject are dropped.
            return EnumerateManagedList(listObj).OfType<UnifiedObject>().ToList();
        }

        /// <summary>
        /// The first method named exactly as one of the names, else one whose name ends with it,
        /// as explicit interface methods are named.
        /// </summary>
        private static Method FindMethodWithSuffixes(TypeDefinition type, params string[] names)
        {
            if (type == null)
                return null;

            // Exact names are tried first, in the order given.
            foreach (var name in names)
            {
                var method = type.FindMethod(name);
                if (method != null)
                    return method;
            }

            // The "." prefix makes "GetEnumerator" match a name like
            // "System.Collections.IEnumerable.GetEnumerator" but not "MyGetEnumerator". The first
            // method in the type's order matching any name wins.
            return type.Methods.FirstOrDefault(m => names.Any(name => m.Name.EndsWith("." + name, StringComparison.Ordinal)));
        }

        public string GetPlayerCharacterName()
        {
            if (_playerManager == null)
                UpdatePlayerManager();
            var player = (_playerManager as ManagedObject)?.Call("get_CurrentPlayer") as UnifiedObject;
            var playerId = player != null ? GetGameObjectName(player) : null;
            // Mapped name first, then the raw object name when there is no mapping, and "Unknown"
            // when there is no player or no name.
            var name = playerId != null ? MapPlayerIdToCharacterName(playerId) ?? playerId : "Unknown";

            // Logs only when the id and name pair changes.
            if (_lastPlayerNameLog != $"{playerId}={name}")
            {
                _lastPlayerNameLog = $"{playerId}={name}";
                LogInfo($"GameState: Player {playerId ?? "none"} is {name}");
            }

            return name;
        }

        private ManagedObject? GetCostumeManager(string methodName)
        {
            var costumeManager = API.GetManagedSingleton("offline.CostumeManager");
            // Only the first call logs, whatever method it checked. Null is returned when the
            // requested method is missing, so each caller checks support for its own method.
            var supported = costumeManager?.GetTypeDefinition()?.FindMethod(methodName) != null;
            if (!_loggedCostumeSupport)
            {
                _loggedCostumeSupport = true;
                LogInfo($"GameState: CostumeManager found={costumeManager != null}, {methodName}={supported}");
            }
            return supported ? costumeManager : null;
        }

        public bool TryRequestCostumeChangeForCurrent(int costumeId)
        {
            try
            {
                var costumeManager = GetCostumeManager("requestCostumeChange");
                if (costumeManager == null)
                    return false;

                costumeManager.Call("requestCostumeChange", costumeId);
                var current = costumeManager.Call("get_CurrentCostumeID");
                // Success is read back right away: false unless the current id already equals
                // costumeId after the request.
                return current != null && Convert.ToInt32(current) == costumeId;
            }
            catch (Exception ex)
            {
                LogError($"GameState: Costume change failed - {ex.Message}");
                return false;
            }
        }

        public bool TryApplyCostumeParts(int bodyId, int headId, int hairId)
        {
            try
            {
                var costumeManager = GetCostumeManager("requestPartsChange");
                if (costumeManager == null)
                    return false;

                // True once the call returns without throwing. Nothing is read back.
                costumeManager.Call("requestPartsChange", bodyId, headId, hairId);
                return true;
            }
            catch (Exception ex)
            {
                LogError($"GameState: Costume parts change failed - {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Moves the manager to the costume after the current one, wrapping to the first.
        /// </summary>
        public bool TryCycleCostumeUsingManager(out string? newName)
        {
            // newName stays null on every failure path.
            newName = null;
            try
            {
                var costumeManager = GetCostumeManager("get_CostumeCount");
                if (costumeManager == null)
                    return false;

                // A null count converts to 0 and ends the attempt below.
                int count = Convert.ToInt32(costumeManager.Call("get_CostumeCount"));
                if (!_loggedCostumeDictionary)
                {
                    _loggedCostumeDictionary = true;
                    LogInfo($"GameState: CostumeManager holds {count} costumes");
                }
                if (count <= 0)
                    return false;

                // For example, with 3 costumes, current 2 gives 0 and current 0 gives 1.
                int next = (Convert.ToInt32(costumeManager.Call("get_CurrentCostumeID")) + 1) % count;
                if (!TryRequestCostumeChangeForCurrent(next))
                    return false;

                // newName may be null, with true still returned, when getCostumeName gives
                // nothing.
                newName = costumeManager.Call("getCostumeName", next)?.ToString();
                return true;
            }
            catch (Exception ex)
            {
                LogError($"GameState: Costume cycle failed - {ex.Message}");
                return false;
            }
        }
    }
}
