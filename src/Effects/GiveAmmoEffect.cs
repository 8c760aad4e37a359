/*
 * Gives the player the ammo kind chosen at construction. It answers UNAVAILABLE when the current
 * character can't use that ammo, and otherwise adds the item and amount that ItemData lists for
 * the key.
 */
using System.Threading.Tasks;

namespace RE3DotNet_CC.Effects
{
    /// <summary>
    /// One instance per key of ItemData.AmmoItems, with the code "give_ammo_KEY".
    /// </summary>
    public class GiveAmmoEffect : EffectBase
    {
        private readonly string _ammoKey;

        public GiveAmmoEffect(string ammoKey)
        {
            _ammoKey = ammoKey;
        }

        public override string Code => "give_ammo_" + _ammoKey;

        protected override Task<int> OnExecute(GameState gameState, CCRequest request)
        {
            if (!gameState.IsAmmoAvailableForCharacter(_ammoKey))
            {
                return Task.FromResult(CCResponse.RESULT_UNAVAILABLE);
            }

            // A failed add answers RETRY rather than UNAVAILABLE, so the same request may succeed
            // later.
            bool added = gameState.AddAmmoItem(ItemData.AmmoItems[_ammoKey], ItemData.AmmoAmounts[_ammoKey]);
            return Task.FromResult(added ? CCResponse.RESULT_OK : CCResponse.RESULT_RETRY);
        }
    }
}
