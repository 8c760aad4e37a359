using System;
using System.Threading.Tasks;

namespace RE3DotNet_CC.Effects
{
    /// <summary>
    /// One instance per code, each bound to one of GameState's enemy hit point commands.
    /// </summary>
    public class EnemyHealthEffect : EffectBase
    {
        private readonly string _code;
        private readonly Func<GameState, bool> _command;

        public EnemyHealthEffect(string code, Func<GameState, bool> command)
        {
            _code = code;
            _command = command;
        }

        public override string Code => _code;

        protected override Task<int> OnExecute(GameState gameState, CCRequest request)
        {
            // False when no enemy was changed, as with no enemies around.
            return Task.FromResult(_command(gameState) ? CCResponse.RESULT_OK : CCResponse.RESULT_RETRY);
        }
    }
}
