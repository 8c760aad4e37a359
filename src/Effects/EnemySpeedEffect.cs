using System.Threading.Tasks;

namespace RE3DotNet_CC.Effects
{
    /// <summary>
    /// One instance per code (enemy_fast, enemy_slow), each bound to its factor.
    /// </summary>
    public class EnemySpeedEffect : EffectBase
    {
        private readonly string _code;
        private readonly float _factor;
        private readonly bool _isLarger;

        public EnemySpeedEffect(string code, float factor, bool isLarger)
        {
            _code = code;
            _factor = factor;
            _isLarger = isLarger;
        }

        public override string Code => _code;

        protected override Task<int> OnExecute(GameState gameState, CCRequest request)
        {
            // Refused while either code of the pair is still running.
            if (!gameState.StartEnemySpeed(_factor, DurationOf(request), _isLarger))
            {
                return Task.FromResult(CCResponse.RESULT_RETRY);
            }

            gameState.SetEnemySpeedRequestId(request.Id, request.Id.ToString());
            return Task.FromResult(CCResponse.RESULT_OK);
        }
    }
}
