/*
 * Contract for an effect: an identifying code plus asynchronous execution returning a result code.
 */
using System.Threading.Tasks;

namespace RE3DotNet_CC.Effects
{
    public interface IEffect
    {
        string Code { get; }

        Task<int> ExecuteAsync(GameState gameState, CCRequest request);
    }
}
