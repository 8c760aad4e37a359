/*
 * Changes every healing item one step up or down, depending on the flag given at construction, and
 * reports success only if something changed.
 */
using System.Threading.Tasks;

namespace RE3DotNet_CC.Effects
{
    /// <summary>
    /// One instance per code: "upgrade_healing" (true) or "downgrade_healing" (false).
    /// </summary>
    public class HealingItemsEffect : EffectBase
    {
        private readonly string _code;
        private readonly bool _upgrade;

        public HealingItemsEffect(string code, bool upgrade)
        {
            _code = code;
            _upgrade = upgrade;
        }

        public override string Code => _code;

        protected override Task<int> OnExecute(GameState gameState, CCRequest request)
        {
            int changed = _upgrade ? gameState.UpgradeHealingItems() : gameState.DowngradeHealingItems();
            // changed is the count GameState returns. Zero gives RETRY.
            return Task.FromResult(changed > 0 ? CCResponse.RESULT_OK : CCResponse.RESULT_RETRY);
        }
    }
}
