/*
 * Starts timed invulnerability for the request's duration, or 15 s when none is given, and answers
 * RETRY when StartInvul refuses.
 */
using System.Threading.Tasks;

namespace RE3DotNet_CC.Effects
{
    public class InvulEffect : EffectBase
    {
        public override string Code => "invul";

        protected override Task<int> OnExecute(GameState gameState, CCRequest request)
        {
            if (!gameState.StartInvul(DurationOf(request)))
            {
                return Task.FromResult(CCResponse.RESULT_RETRY);
            }

            // Stored only after a successful start, so a refused request leaves the running
            // effect's id in place.
            gameState.SetInvulRequestId(request.Id, request.Id.ToString());
            return Task.FromResult(CCResponse.RESULT_OK);
        }
    }
}
