using System.Collections.Generic;

namespace RE3DotNet_CC
{
    /// <summary>
    /// The enemies the mod has spawned, by id.
    /// </summary>
    public static class EnemySpawnManager
    {
        private static readonly Dictionary<string, SpawnedEnemy> SpawnedEnemies = new Dictionary<string, SpawnedEnemy>();

        /// <summary>
        /// Forgets every spawned enemy, as after the player's death.
        /// </summary>
        public static void ClearAll()
        {
            lock (SpawnedEnemies)
            {
                Logger.LogInfo($"EnemySpawnManager: Clearing {SpawnedEnemies.Count} spawned enemies");
                SpawnedEnemies.Clear();
            }
        }
    }

    /// <summary>
    /// The enemy prefabs looked up for spawning, by name.
    /// </summary>
    public static class EnemySpawner
    {
        private static readonly Dictionary<string, EnemyPrefabData> PrefabCache = new Dictionary<string, EnemyPrefabData>();

        public static void ResetPrefabCache()
        {
            lock (PrefabCache)
            {
                PrefabCache.Clear();
            }
        }
    }
}
