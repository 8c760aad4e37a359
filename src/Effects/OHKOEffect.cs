/*
 * Starts one-hit-KO for the request's duration and hands over the current health so it can be put
 * back later. The request id is stored only when the start succeeds.
 */
using System.Threading.Tasks;

namespace RE3DotNet_CC.Effects
{
    public class OHKOEffect : EffectBase
    {
        public override string Code => "ohko";

        protected override Task<int> OnExecute(GameState gameState, CCRequest request)
        {
            // The original health comes back when the time runs out (GameState.UpdateOHKO).
            if (!gameState.StartOHKO(gameState.CurrentHealth, DurationOf(request)))
            {
                // A refused start stores no id and leaves any running one-hit-KO as it is.
                return Task.FromResult(CCResponse.RESULT_RETRY);
            }

            gameState.SetOHKORequestId(request.Id, request.Id.ToString());
            return Task.FromResult(CCResponse.RESULT_OK);
        }
    }
}
