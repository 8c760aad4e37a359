/*
 * Removes the equipped weapon through GameState, and answers RETRY when TryRemoveEquippedWeapon
 * reports that nothing was removed.
 */
using System.Threading.Tasks;

namespace RE3DotNet_CC.Effects
{
    public class RemoveWeaponEffect : EffectBase
    {
        public override string Code => "remove_weapon";

        protected override Task<int> OnExecute(GameState gameState, CCRequest request)
        {
            bool removed = gameState.TryRemoveEquippedWeapon();
            return Task.FromResult(removed ? CCResponse.RESULT_OK : CCResponse.RESULT_RETRY);
        }
    }
}
