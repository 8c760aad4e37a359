/*
 * Asks GameState to kill the player and answers RETRY when ForceKillPlayer reports failure.
 */
using System.Threading.Tasks;

namespace RE3DotNet_CC.Effects
{
    public class KillEffect : EffectBase
    {
        public override string Code => "kill";

        protected override Task<int> OnExecute(GameState gameState, CCRequest request)
        {
            bool killed = gameState.ForceKillPlayer();
            return Task.FromResult(killed ? CCResponse.RESULT_OK : CCResponse.RESULT_RETRY);
        }
    }
}
