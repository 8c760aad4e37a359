using System.Threading.Tasks;

namespace RE3DotNet_CC.Effects
{
    /// <summary>
    /// One instance per code ("hurt", "damage").
    /// </summary>
    public class HurtEffect : EffectBase
    {
        private readonly string _code;

        public HurtEffect(string code)
        {
            _code = code;
        }

        public override string Code => _code;

        protected override Task<int> OnExecute(GameState gameState, CCRequest request)
        {
            // A quarter of max health, or down to 1 where that would reach 0, as DamageAllEnemies
            // does for enemies.
            float damage = gameState.MaxHealth / 4;
            float newHealth = gameState.CurrentHealth <= damage ? 1f : gameState.CurrentHealth - damage;
            bool hurt = gameState.SetHealth(newHealth);
            return Task.FromResult(hurt ? CCResponse.RESULT_OK : CCResponse.RESULT_RETRY);
        }
    }
}
