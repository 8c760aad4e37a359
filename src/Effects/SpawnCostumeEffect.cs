/*
 * Cycles the player character through its configured costume variants, one step per successful
 * request, and allows at most one successful change every two seconds. Each run picks the variant
 * after the last one applied for that character. It then tries a manager costume change by ID,
 * then direct part application, then a generic manager cycle, and returns RETRY if all of them
 * fail. The cooldown timestamp and the per-character positions are static, so they are shared by
 * every instance and code.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace RE3DotNet_CC.Effects
{
    public class SpawnCostumeEffect : EffectBase
    {
        private readonly string _code;

        public override string Code => _code;

        public SpawnCostumeEffect(string code = "spawn_costume")
        {
            _code = code;
        }

        protected override bool CanExecute(GameState gameState, CCRequest request)
        {
            return RE3CrowdControlPlugin.AllowCostumeSwap(gameState)
                && gameState.IsGameReady
                && gameState.IsPlayerAlive;
        }

        private const int CostumeCooldownMs = 2000;
        /// <summary>
        /// Time of the last successful change; starting at 0 means the first request is never held
        /// back by the cooldown.
        /// </summary>
        private static long _lastCostumeTickMs = 0;
        /// <summary>
        /// Index of the variant last applied, keyed by character name.
        /// </summary>
        private static readonly Dictionary<string, int> _lastIndexByCharacter = new();

        protected override Task<int> OnExecute(GameState gameState, CCRequest request)
        {
            long now = System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // Within 2000 ms of the last success the request gets RETRY; for example, a success at
            // t=10000 blocks requests until t=12000.
            if (now - _lastCostumeTickMs < CostumeCooldownMs)
            {
                return Task.FromResult(CCResponse.RESULT_RETRY);
            }

            string characterName = gameState.GetPlayerCharacterName();
            var variants = CostumeDefinitions.GetCostumesForCharacter(characterName);
            if (variants.Count == 0)
            {
                Logger.LogInfo($"{Code}: No costumes configured for {characterName}");
                return Task.FromResult(CCResponse.RESULT_UNAVAILABLE);
            }

            // A character with no record starts at -1, so the first pick is index 0; with 3
            // variants, the pick after index 2 wraps back to 0.
            int lastIndex = _lastIndexByCharacter.TryGetValue(characterName, out var idx) ? idx : -1;
            int nextIndex = (lastIndex + 1) % variants.Count;
            var variant = variants[nextIndex];

            // Prefer manager-driven costume change if available
            if (variant.CostumeId.HasValue && gameState.TryRequestCostumeChangeForCurrent(variant.CostumeId.Value))
            {
                _lastIndexByCharacter[characterName] = nextIndex;
                _lastCostumeTickMs = now;
                Logger.LogInfo($"{Code}: Requested costume change (manager) to '{variant.Name}' for {characterName}");
                return Task.FromResult(CCResponse.RESULT_OK);
            }

            // Fallback: apply the costume parts directly
            if (!gameState.TryApplyCostumeParts(variant.BodyId, variant.HeadId, variant.HairId))
            {
                // If the parts could not be applied, attempt a simple manager swap cycle
                if (gameState.TryCycleCostumeUsingManager(out var newName))
                {
                    // This path records the time but not the index, because the chosen variant was
                    // not the one applied.
                    _lastCostumeTickMs = now;
                    Logger.LogInfo($"{Code}: Requested costume change (manager) to '{newName ?? "unknown"}'");
                    return Task.FromResult(CCResponse.RESULT_OK);
                }

                Logger.LogInfo($"{Code}: Failed to apply costume '{variant.Name}' for {characterName}");
                // A failure leaves the index and the cooldown unchanged, so the next attempt
                // retries the same variant with no wait.
                return Task.FromResult(CCResponse.RESULT_RETRY);
            }

            // The index and the time are stored only after a change succeeds.
            _lastIndexByCharacter[characterName] = nextIndex;
            _lastCostumeTickMs = now;

            Logger.LogInfo($"{Code}: Applied '{variant.Name}' for {characterName}");
            return Task.FromResult(CCResponse.RESULT_OK);
        }
    }
}
