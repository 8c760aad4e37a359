/*
 * Turns on input inversion through InputHooks for the request's duration, only while the player is
 * alive, and reports success as soon as inversion is enabled.
 */
using System.Threading.Tasks;

namespace RE3DotNet_CC.Effects
{
    public class InvertControlsEffect : EffectBase
    {
        public override string Code => "invert_controls";

        protected override bool CanExecute(GameState gameState, CCRequest request) => gameState.IsPlayerAlive;

        protected override Task<int> OnExecute(GameState gameState, CCRequest request)
        {
            // A zero or negative duration falls back to 15000 ms, so a request with Duration 0
            // inverts controls for 15 seconds.
            int durationMs = request.Duration > 0 ? request.Duration : 15000;
            InputHooks.EnableInvert(durationMs);
            Logger.LogInfo($"InvertControlsEffect: Inverting controls for {durationMs}ms");
            return Task.FromResult(CCResponse.RESULT_OK);
        }
    }
}
