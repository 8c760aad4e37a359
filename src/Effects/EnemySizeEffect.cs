using System.Threading.Tasks;

namespace RE3DotNet_CC.Effects
{
    /// <summary>
    /// One instance per code (enemy_giant, enemy_tiny), each bound to its factor.
    /// </summary>
    public class EnemySizeEffect : EffectBase
    {
        private readonly string _code;
        private readonly float _factor;
        private readonly bool _isLarger;

        public EnemySizeEffect(string code, float factor, bool isLarger)
        {
            _code = code;
            _factor = factor;
            _isLarger = isLarger;
        }

        public override string Code => _code;

        protected override Task<int> OnExecute(GameState gameState, CCRequest request)
        {
            // Refused while either code of the pair is still running.
            if (!gameState.StartEnemySize(_factor, DurationOf(request), _isLarger))
            {
                return Task.FromResult(CCResponse.RESULT_RETRY);
            }

            gameState.SetEnemySizeRequestId(request.Id, request.Id.ToString());
            return Task.FromResult(CCResponse.RESULT_OK);
        }
    }
}
