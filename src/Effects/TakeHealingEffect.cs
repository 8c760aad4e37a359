/*
 * Takes a healing item GameState picks at random. It answers RETRY when none could be taken and
 * logs the item id on success.
 */
using System.Threading.Tasks;

namespace RE3DotNet_CC.Effects
{
    public class TakeHealingEffect : EffectBase
    {
        public override string Code => "take_healing";

        protected override Task<int> OnExecute(GameState gameState, CCRequest request)
        {
            if (!gameState.TryTakeRandomHealingItem(out var itemId))
            {
                return Task.FromResult(CCResponse.RESULT_RETRY);
            }

            // itemId is used only for this log line.
            Logger.LogInfo($"TakeHealingEffect: Took healing item {itemId}");
            return Task.FromResult(CCResponse.RESULT_OK);
        }
    }
}
