/*
 * Applies one post-effect filter, chosen by the key given at construction, under a code also
 * supplied by the caller, so a single class can back several differently coded filter effects. It
 * runs only when the game is ready and the player is alive.
 */
using System.Threading.Tasks;

namespace RE3DotNet_CC.Effects
{
    public class PostEffectFilterEffect : EffectBase
    {
        private readonly string _code;
        private readonly string _filterKey;

        public PostEffectFilterEffect(string code, string filterKey)
        {
            _code = code;
            _filterKey = filterKey;
        }

        public override string Code => _code;

        protected override bool CanExecute(GameState gameState, CCRequest request)
        {
            return gameState.IsGameReady && gameState.IsPlayerAlive;
        }

        protected override Task<int> OnExecute(GameState gameState, CCRequest request)
        {
            bool applied = gameState.TryApplyPostEffectFilter(_filterKey);
            // A filter that could not be applied is reported as RETRY rather than an outright
            // failure.
            return Task.FromResult(applied ? CCResponse.RESULT_OK : CCResponse.RESULT_RETRY);
        }
    }
}
