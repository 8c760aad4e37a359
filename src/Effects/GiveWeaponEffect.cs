using System.Threading.Tasks;

namespace RE3DotNet_CC.Effects
{
    /// <summary>
    /// One instance per key of ItemData.Weapons, with the code "give_KEY".
    /// </summary>
    public class GiveWeaponEffect : EffectBase
    {
        private readonly string _weaponKey;

        public GiveWeaponEffect(string weaponKey)
        {
            _weaponKey = weaponKey;
        }

        public override string Code => "give_" + _weaponKey;

        protected override Task<int> OnExecute(GameState gameState, CCRequest request)
        {
            if (!gameState.IsWeaponAvailableForCharacter(_weaponKey))
            {
                return Task.FromResult(CCResponse.RESULT_UNAVAILABLE);
            }

            var weapon = ItemData.Weapons[_weaponKey];
            // False when the weapon is already held or there is no room for it.
            bool added = gameState.AddWeapon(_weaponKey, weapon.Id, weapon.IsBig, weapon.Ammo);
            return Task.FromResult(added ? CCResponse.RESULT_OK : CCResponse.RESULT_RETRY);
        }
    }
}
