using System.Threading.Tasks;

namespace RE3DotNet_CC.Effects
{
    /// <summary>
    /// One instance per status code ("poison", "doping", "burn"); the status clears when the
    /// request's time runs out.
    /// </summary>
    public class StatusEffect : EffectBase
    {
        private readonly string _code;

        public StatusEffect(string code)
        {
            _code = code;
        }

        public override string Code => _code;

        protected override Task<int> OnExecute(GameState gameState, CCRequest request)
        {
            if (!gameState.StartStatus(_code, DurationOf(request)))
            {
                return Task.FromResult(CCResponse.RESULT_RETRY);
            }

            gameState.SetStatusRequestId(_code, request.Id);
            return Task.FromResult(CCResponse.RESULT_OK);
        }
    }
}
