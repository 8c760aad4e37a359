/*
 * Runs the Crowd Control link inside the game. Main builds the effect table keyed by effect code
 * and starts a client on a local port. OnFrame, a pre callback of UpdateBehavior, drives the rest:
 * it refreshes the GameState, ticks the input hooks, answers every queued request through
 * HandleRequest, then steps the timed effects. Timed effects report pause, resume and finish to
 * the app under the request id they were started with, and that id is cleared once the finish goes
 * out. All of this state is static and shared by these methods.
 */
using System.Collections.Generic;
using REFrameworkNET.Attributes;
using REFrameworkNET.Callbacks;
using RE3DotNet_CC.Effects;

namespace RE3DotNet_CC
{
    /// <summary>
    /// The plug-in's start: REFramework.NET calls Main once, then OnFrame on the game's thread
    /// every frame.
    /// </summary>
    public class RE3CrowdControlPlugin
    {
        /// <summary>
        /// Matches UpdateOHKO, UpdateInvul, UpdateScale and the other update methods: it returns
        /// true while the effect still runs, and its out flags mark the frame it pauses and the
        /// frame it resumes.
        /// </summary>
        private delegate bool TimedUpdate(float deltaTime, bool isGameReady, out bool wasPaused, out bool justResumed);

        /// <summary>
        /// Keyed by IEffect.Code; Main fills it through the indexer, so a later effect with the
        /// same code replaces an earlier one.
        /// </summary>
        private static readonly Dictionary<string, IEffect> Effects = new Dictionary<string, IEffect>();
        private static GameState _gameState = new GameState();
        private static CrowdControlClient? _client;
        /// <summary>
        /// MinValue means no frame has run yet, so the first frame gets a delta of 0.
        /// </summary>
        private static DateTime _lastFrame = DateTime.MinValue;

        [PluginEntryPoint]
        public static void Main()
        {
            // Resetting every static here means a second call to Main starts with a fresh
            // GameState, an empty table and no previous frame time.
            _gameState = new GameState();
            _lastFrame = DateTime.MinValue;
            Effects.Clear();
            foreach (var effect in CreateEffects())
                Effects[effect.Code] = effect;

            _client = new CrowdControlClient("127.0.0.1", 58430);
            _client.Start();
            Logger.LogInfo($"RE3CrowdControlPlugin: Started with {Effects.Count} effects");
        }

        [PluginExitPoint]
        public static void OnUnload()
        {
            // With _client null, OnFrame stops dequeuing and UpdateTimed stops sending, because
            // both check it.
            _client?.Stop();
            _client = null;
        }

        /// <summary>
        /// Costume swaps wait while the player's scale is changed, since the new model would drop it.
        /// </summary>
        public static bool AllowCostumeSwap(GameState gameState) => !gameState.IsScaleActive;

        /// <summary>
        /// The 29 listed effects plus 7 ammo and 12 weapon effects make 48. Main's logged count is
        /// lower only if two of them share a code.
        /// </summary>
        private static IEnumerable<IEffect> CreateEffects()
        {
            var effects = new List<IEffect>
            {
                new InvertControlsEffect(),
                new PostEffectFilterEffect("filter_classic", "Classic"),
                new PostEffectFilterEffect("filter_noir", "Noir"),
                new PostEffectFilterEffect("filter_vivid", "Vivid"),
                new SpawnCostumeEffect(),
                new HealEffect(),
                new HurtEffect("hurt"),
                new HurtEffect("damage"),
                new KillEffect(),
                new OHKOEffect(),
                new InvulEffect(),
                new StatusEffect("poison"),
                new StatusEffect("doping"),
                new StatusEffect("burn"),
                new EnemyHealthEffect("enemy_damage", gameState => gameState.DamageAllEnemies()),
                new EnemyHealthEffect("enemy_heal", gameState => gameState.HealAllEnemies()),
                new EnemyHealthEffect("enemy_one_hp", gameState => gameState.SetAllEnemiesToOneHP()),
                new EnemyHealthEffect("enemy_full_heal", gameState => gameState.FullHealAllEnemies()),
                new EnemySizeEffect("enemy_giant", 2.0f, true),
                new EnemySizeEffect("enemy_tiny", 0.5f, false),
                new EnemySpeedEffect("enemy_fast", 2.0f, true),
                new EnemySpeedEffect("enemy_slow", 0.5f, false),
                new PlayerScaleEffect("player_giant", 2.0f, true),
                new PlayerScaleEffect("player_tiny", 0.5f, false),
                new TakeAmmoEffect(),
                new TakeHealingEffect(),
                new RemoveWeaponEffect(),
                new HealingItemsEffect("downgrade_healing", false),
                new HealingItemsEffect("upgrade_healing", true)
            };
            foreach (var ammoKey in ItemData.AmmoItems.Keys)
                effects.Add(new GiveAmmoEffect(ammoKey));
            foreach (var weaponKey in ItemData.Weapons.Keys)
                effects.Add(new GiveWeaponEffect(weaponKey));
            return effects;
        }

        [Callback(typeof(UpdateBehavior), CallbackType.Pre)]
        public static void OnFrame()
        {
            var now = DateTime.UtcNow;
            // Delta is wall-clock time, not game time: a 16 ms gap gives 0.016 s.
            float deltaTime = _lastFrame == DateTime.MinValue ? 0f : (float)(now - _lastFrame).TotalSeconds;
            _lastFrame = now;

            // A throw here ends the frame's work, and the exception is logged. If Update throws,
            // this frame's requests stay queued and no timer advances.
            try
            {
                _gameState.Update();
                InputHooks.Tick();

                // Drains every queued request on the game's thread, so effects touch the game only
                // from here.
                while (_client != null && _client.TryDequeue(out var request))
                {
                    var response = HandleRequest(request);
                    if (response != null)
                        _client.Send(response);
                }

                // Runs after the requests, so a timer started this frame already loses this
                // frame's delta.
                UpdateTimedEffects(deltaTime);
            }
            catch (Exception ex)
            {
                Logger.LogError($"RE3CrowdControlPlugin: Frame failed - {ex.Message}");
            }
        }

        /// <summary>
        /// Runs a start request through its effect. An unknown code answers unavailable without
        /// running anything; other request types get no answer.
        /// </summary>
        private static CCResponse? HandleRequest(CCRequest request)
        {
            // Type 1 is a start request, the only type handled. Null means no reply is sent.
            if (request.Type != 1)
                return null;

            var response = new CCResponse { Id = request.Id };
            // An unknown code gets an unavailable reply and its message, and no effect runs.
            if (!Effects.TryGetValue(request.Code, out var effect))
            {
                response.Status = CCResponse.RESULT_UNAVAILABLE;
                response.Message = $"Unknown effect {request.Code}";
                return response;
            }

            try
            {
                // Blocks on the effect's task, so the frame waits for it to complete.
                response.Status = effect.ExecuteAsync(_gameState, request).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                Logger.LogError($"RE3CrowdControlPlugin: {request.Code} failed - {ex.Message}");
                response.Status = CCResponse.RESULT_FAILURE;
                response.Message = ex.Message;
            }

            // Only a success reports the requested duration as TimeRemaining; instant effects send
            // 0.
            if (response.Status == CCResponse.RESULT_OK)
                response.TimeRemaining = request.Duration;
            Logger.LogInfo($"RE3CrowdControlPlugin: {request.Code} from {request.Viewer} -> {response.Status}");
            return response;
        }

        private static void UpdateTimedEffects(float deltaTime)
        {
            var gameState = _gameState;
            // Read once, so every timed effect sees the same readiness this frame.
            bool ready = gameState.IsGameReady;
            // Each clear lambda sets the id to 0 after the finish is sent, so later frames report
            // nothing for it.
            UpdateTimed(gameState.GetOHKORequestId(), gameState.UpdateOHKO, () => gameState.SetOHKORequestId(0, null), deltaTime, ready);
            UpdateTimed(gameState.GetInvulRequestId(), gameState.UpdateInvul, () => gameState.SetInvulRequestId(0, null), deltaTime, ready);
            UpdateTimed(gameState.GetScaleRequestId(), gameState.UpdateScale, () => gameState.SetScaleRequestId(0, null), deltaTime, ready);
            UpdateTimed(gameState.GetEnemySizeRequestId(), gameState.UpdateEnemySize, () => gameState.SetEnemySizeRequestId(0, null), deltaTime, ready);
            UpdateTimed(gameState.GetEnemySpeedRequestId(), gameState.UpdateEnemySpeed, () => gameState.SetEnemySpeedRequestId(0, null), deltaTime, ready);
            // The lambda supplies the status name. The status request id lives in its StatusTimer,
            // which UpdateStatus removes at the end, so the id reads 0 afterwards and the clear
            // action needs to do nothing.
            foreach (var status in new[] { "poison", "doping", "burn" })
            {
                UpdateTimed(gameState.GetStatusRequestId(status),
                    (float dt, bool isReady, out bool paused, out bool resumed) => gameState.UpdateStatus(status, dt, isReady, out paused, out resumed),
                    () => { }, deltaTime, ready);
            }
        }

        /// <summary>
        /// Runs one timed effect's update and tells the app, under the effect's request id, when
        /// it pauses, resumes and finishes.
        /// </summary>
        private static void UpdateTimed(int requestId, TimedUpdate update, Action clearRequestId, float deltaTime, bool isGameReady)
        {
            // The update runs even when requestId is 0, so an effect without an id still counts
            // down and ends.
            bool active = update(deltaTime, isGameReady, out var wasPaused, out var justResumed);
            if (requestId == 0)
                return;

            // For example, a frame where the game isn't ready sends paused, and the first ready
            // frame sends resumed. The frame where the timer reaches 0 sends finished and clears
            // the id.
            if (wasPaused)
                _client?.Send(new CCResponse { Id = requestId, Status = CCResponse.RESULT_PAUSED });
            if (justResumed)
                _client?.Send(new CCResponse { Id = requestId, Status = CCResponse.RESULT_RESUMED });
            if (!active)
            {
                _client?.Send(new CCResponse { Id = requestId, Status = CCResponse.RESULT_FINISHED });
                clearRequestId();
            }
        }
    }
}
