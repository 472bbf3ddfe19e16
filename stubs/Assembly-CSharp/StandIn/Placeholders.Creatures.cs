// Stand-in only: the creatures' placeholder content: a spawned level with a floor and a wall of handholds, tracked by the
// world loader, and the remains denizen the game spawns from Denizen_Remains_Active.
using UnityEngine;

namespace StandIn
{
    public static partial class Placeholders
    {
        /// <summary>A spawned level of the region at the position, tracked last in the world loader's current branch: its
        /// entrance at its foot facing +z, its exit 20 up and 20 ahead, a 40-unit box around them, a floor whose top is the
        /// level's height, and a wall of handholds 7 ahead of the entrance (five across and four up, 2 apart, from 2 up).</summary>
        public static M_Level CreatureLevel(string levelName, M_Region region, Vector3 position)
        {
            M_Level level = Level(levelName, Quaternion.identity, Quaternion.identity);
            level.transform.position = position;
            level.region = region;
            level.levelExit.localPosition = new Vector3(0f, 20f, 20f);
            level.customBounds = true;
            level.levelBounds = new Bounds(new Vector3(0f, 10f, 10f), Vector3.one * 40f);
            level.CalculateBounds();
            var floor = Child<BoxCollider>(level, "Floor");
            floor.size = new Vector3(40f, 1f, 40f);
            floor.transform.localPosition = new Vector3(0f, -0.5f, 10f);
            for (int x = -4; x <= 4; x += 2)
                for (int y = 2; y <= 8; y += 2)
                {
                    var hold = Child<CL_Handhold>(level, $"Handhold_{x}_{y}");
                    hold.active = true;
                    hold.gameObject.AddComponent<BoxCollider>().size = Vector3.one * 0.3f;
                    hold.transform.localPosition = new Vector3(x, y, 7f);
                }
            WorldLoader loader = WorldLoader.instance != null ? WorldLoader.instance : new GameObject("WorldLoader").AddComponent<WorldLoader>();
            loader.currentBranch ??= new WorldLoader.BranchInfo();
            loader.currentBranch.levelTracker.Add(new WorldLoader.LevelInfo(level, loader.currentBranch));
            return level;
        }

        /// <summary>The remains denizen, Denizen_Remains_Active, in the base database.</summary>
        public static GameObject AddRemains()
        {
            GameObject remains = Prefab("Denizen_Remains_Active", typeof(DEN_Remains_Active));
            CL_AssetManager.GetBaseAssetDatabase().entityPrefabs.Add(remains);
            return remains;
        }
    }
}
