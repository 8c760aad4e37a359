using System.Threading.Tasks;

namespace RE3DotNet_CC.Effects
{
    /// <summary>
    /// Answers RESULT_RETRY while CanExecute is false; otherwise runs OnExecute.
    /// </summary>
    public abstract class EffectBase : IEffect
    {
        public abstract string Code { get; }

        public Task<int> ExecuteAsync(GameState gameState, CCRequest request)
        {
            if (!CanExecute(gameState, request))
            {
                return Task.FromResult(CCResponse.RESULT_RETRY);
            }

            return OnExecute(gameState, request);
        }

        protected virtual bool CanExecute(GameState gameState, CCRequest request) => gameState.CanExecuteEffect(Code);

        protected abstract Task<int> OnExecute(GameState gameState, CCRequest request);

        /// <summary>
        /// The request's duration in milliseconds; none falls back to 15000 ms.
        /// </summary>
        protected static int DurationOf(CCRequest request) => request.Duration > 0 ? request.Duration : 15000;
    }
}
