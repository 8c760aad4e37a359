/*
 * Raises the player's health by a quarter of its maximum and answers RETRY when SetHealth reports
 * failure.
 */
using System.Threading.Tasks;

namespace RE3DotNet_CC.Effects
{
    public class HealEffect : EffectBase
    {
        public override string Code => "heal";

        protected override Task<int> OnExecute(GameState gameState, CCRequest request)
        {
            // A quarter of max health; SetHealth clamps at max.
            bool healed = gameState.SetHealth(gameState.CurrentHealth + gameState.MaxHealth / 4);
            // For example, with max 1000 and current 300 the target is 550.
            return Task.FromResult(healed ? CCResponse.RESULT_OK : CCResponse.RESULT_RETRY);
        }
    }
}
