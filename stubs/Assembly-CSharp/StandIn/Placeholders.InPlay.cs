// Stand-in only: the blank content a custom endless run is played in (the items and denizens the run gives and spawns,
// the cold event, the safe areas the breakrooms are furnished from) and the levels the world loader spawns as the player climbs.
using UnityEngine;

namespace StandIn
{
    public static partial class Placeholders
    {
        /// <summary>Adds to the base database the item prefabs Item_Flashlight, Item_Flaregun, Item_Flaregun_Ammo and Item_Handgun;
        /// loads the denizens Denizen_Face and Denizen_Hunter_BindingVariant and the cold event (snow, blizzard and its sound).</summary>
        public static void AddInPlayContent()
        {
            foreach (string id in new[] { "Item_Flashlight", "Item_Flaregun", "Item_Flaregun_Ammo", "Item_Handgun" })
                CL_AssetManager.GetBaseAssetDatabase().itemPrefabs.Add(ItemPrefab(id, null));
            CL_AssetManager.RefreshDatabaseList();
            Prefab("Denizen_Face", typeof(DEN_Face));
            Prefab("Denizen_Hunter_BindingVariant", typeof(GameEntity));
            var cold = Prefab("Event_Cold", typeof(Event_Cold), typeof(AudioSource)).GetComponent<Event_Cold>();
            cold.snowEffect = Child<ParticleSystem>(cold, "Snow");
            cold.blizzardSnow = Child<ParticleSystem>(cold, "Blizzard");
            cold.blizzardAudio = cold.GetComponent<AudioSource>();
        }

        /// <summary>The next level the world loader spawns into its current branch (made first if need be): a room of the region
        /// under the loader, 10 high and 10 deep, its entrance where the last tracked level's exit is (else at the origin) and its
        /// exit 10 up and 10 on, both facing on (+z), its box the room's.</summary>
        public static M_Level SpawnLevel(string levelName, M_Region region)
        {
            WorldLoader loader = WorldLoader.instance;
            if (loader.currentBranch == null)
            {
                loader.currentBranch = new WorldLoader.BranchInfo();
                loader.branchTracker.Add(loader.currentBranch);
            }
            var tracked = loader.currentBranch.levelTracker;
            M_Level last = tracked.Count > 0 ? tracked[tracked.Count - 1].GetLevel() : null;
            M_Level level = Level(levelName, Quaternion.identity, Quaternion.identity);
            level.transform.SetParent(loader.transform, false);
            level.transform.position = last != null ? last.levelExit.position : Vector3.zero;
            level.levelExit.localPosition = new Vector3(0f, 10f, 10f);
            level.region = region;
            level.customBounds = true;
            level.levelBounds = new Bounds(new Vector3(0f, 5f, 5f), new Vector3(10f, 10f, 10f));
            level.CalculateBounds();
            tracked.Add(new WorldLoader.LevelInfo(level, loader.currentBranch));
            return level;
        }
    }
}
