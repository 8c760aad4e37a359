/*
 * Keeps a fixed table of costume variants keyed by character name and hands a character's list to
 * callers. Each variant carries a costume manager id and the body, head and hair part ids, so
 * either way of changing costume can be used.
 */
using System.Collections.Generic;

namespace RE3DotNet_CC
{
    /// <summary>
    /// One costume. The three part ids are what gets applied when only parts can be changed.
    /// </summary>
    public class CostumeVariant
    {
        public string Name { get; set; } = "";
        /// <summary>The costume manager's id; null where only the parts can be applied.</summary>
        public int? CostumeId { get; set; }
        public int BodyId { get; set; }
        public int HeadId { get; set; }
        public int HairId { get; set; }
    }

    /// <summary>
    /// The costume variants of each playable character that has them, in cycling order, the default
    /// costume last.
    /// </summary>
    public static class CostumeDefinitions
    {
        /// <summary>
        /// Keys are matched with the dictionary's default string comparer, which is ordinal and
        /// case-sensitive. So "jill" finds nothing. List order is the cycling order, so a new
        /// variant must go before "Default" to keep the default last.
        /// </summary>
        private static readonly Dictionary<string, List<CostumeVariant>> Costumes = new Dictionary<string, List<CostumeVariant>>
        {
            ["Jill"] = new List<CostumeVariant>
            {
                new CostumeVariant { Name = "Classic", CostumeId = 1, BodyId = 2100, HeadId = 2150, HairId = 2170 },
                new CostumeVariant { Name = "S.T.A.R.S.", CostumeId = 2, BodyId = 2200, HeadId = 2250, HairId = 2270 },
                new CostumeVariant { Name = "Default", CostumeId = 0, BodyId = 2000, HeadId = 2050, HairId = 2070 }
            },
            ["Carlos"] = new List<CostumeVariant>
            {
                new CostumeVariant { Name = "Classic", CostumeId = 1, BodyId = 1100, HeadId = 1150, HairId = 1170 },
                new CostumeVariant { Name = "Default", CostumeId = 0, BodyId = 1000, HeadId = 1050, HairId = 1070 }
            }
        };

        public static List<CostumeVariant> GetCostumesForCharacter(string characterName)
        {
            // This returns the stored list itself, so a caller that changes it changes the table.
            // A null or unknown name gets a new empty list on each call.
            return characterName != null && Costumes.TryGetValue(characterName, out var variants)
                ? variants
                : new List<CostumeVariant>();
        }
    }
}
