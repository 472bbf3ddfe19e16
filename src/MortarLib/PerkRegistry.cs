using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace MortarLib {
    public static class PerkRegistry {
        private static readonly Dictionary<string, List<Perk>> _registry = new();

        /// <summary>
        /// Register a Perk to be compiled and injected into the Perk Draft database.
        /// </summary>
        public static void Register(string modId, Perk perk) {
            // Each mod ID gets its own list, created on first registration.
            if (!_registry.ContainsKey(modId))
                _registry[modId] = new List<Perk>();

            // Registering the same perk twice keeps one entry.
            if (!_registry[modId].Contains(perk))
                _registry[modId].Add(perk);
        }

        /// <summary>
        /// Compiles a WKAssetDatabase from registered Perks and injects it into CL_AssetManager.
        /// </summary>
        public static void Inject(string modId, string databaseId, Perk.PerkPool pool = Perk.PerkPool.Fail, string tag = "mortar") {
            // With nothing registered for the mod, no database is created or added.
            if (!_registry.TryGetValue(modId, out var perks) || perks.Count == 0) return;

            var database = ScriptableObject.CreateInstance<WKAssetDatabase>();
            database.id = databaseId;

            foreach (var perk in perks) {
                // This changes the registered perk objects themselves, so a later Inject with
                // another pool reassigns all of them.
                perk.spawnPool = pool;
                perk.tags ??= new List<string>();
                if (!perk.tags.Contains(tag)) perk.tags.Add(tag);
            }
            
            database.perkAssets.AddRange(perks);

            CL_AssetManager.AddNewDatabase(database.id, database);
        }
    }
}
