/*
 * Maps the string keys that effects use to the game's numeric item and weapon ids, plus a default
 * ammo amount per ammo key; the plug-in's CreateEffects builds one give-ammo effect for each
 * AmmoItems key and one give-weapon effect for each Weapons key.
 */
using System.Collections.Generic;

namespace RE3DotNet_CC
{
    /// <summary>
    /// The game's item and weapon ids by the keys the effects use.
    /// </summary>
    public static class ItemData
    {
        /// <summary>
        /// Ammo key to item id. The keys must match AmmoAmounts, and each key here adds a
        /// GiveAmmoEffect at start-up, so adding or removing a key adds or removes an effect.
        /// </summary>
        public static readonly Dictionary<string, int> AmmoItems = new Dictionary<string, int>
        {
            ["handgun"] = 31,
            ["shotgun"] = 32,
            ["submachine"] = 33,
            ["mag"] = 34,
            ["large"] = 35,
            ["explode"] = 37,
            ["acid"] = 38
        };

        /// <summary>
        /// The usual amount of one pick-up of each ammo key.
        /// </summary>
        public static readonly Dictionary<string, int> AmmoAmounts = new Dictionary<string, int>
        {
            ["handgun"] = 15,
            ["shotgun"] = 6,
            ["submachine"] = 30,
            ["mag"] = 6,
            ["large"] = 4,
            ["explode"] = 3,
            ["acid"] = 3
        };

        /// <summary>
        /// Healing key to item id, one entry per healing item.
        /// </summary>
        public static readonly Dictionary<string, int> HealingItems = new Dictionary<string, int>
        {
            ["spray"] = 1,
            ["herbg"] = 2,
            ["herbr"] = 3,
            ["herbgg"] = 4,
            ["herbggg"] = 5,
            ["herbgr"] = 6
        };

        /// <summary>
        /// Id is the weapon id; IsBig is a per-weapon flag, and Ammo is the count stored with each
        /// weapon, for example 15 for g19 and 1 for the single-shot entries.
        /// </summary>
        public record WeaponInfo(int Id, bool IsBig, int Ammo);

        /// <summary>
        /// Each key adds a GiveWeaponEffect at start-up, giving 12 weapon effects.
        /// </summary>
        public static readonly Dictionary<string, WeaponInfo> Weapons = new Dictionary<string, WeaponInfo>
        {
            ["g19"] = new WeaponInfo(1, false, 15),
            ["burst"] = new WeaponInfo(2, false, 15),
            ["g18"] = new WeaponInfo(3, false, 18),
            ["edge"] = new WeaponInfo(4, false, 15),
            ["mup"] = new WeaponInfo(7, false, 12),
            ["m3"] = new WeaponInfo(21, true, 6),
            ["cqbr"] = new WeaponInfo(31, true, 32),
            ["lightning"] = new WeaponInfo(37, false, 7),
            ["mgl"] = new WeaponInfo(42, true, 6),
            ["raiden"] = new WeaponInfo(62, true, 1),
            ["grenade"] = new WeaponInfo(65, false, 1),
            ["flash"] = new WeaponInfo(66, false, 1)
        };
    }
}
