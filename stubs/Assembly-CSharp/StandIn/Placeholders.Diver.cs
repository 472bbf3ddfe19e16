// Stand-in only: the blank diver content the plug-in looks up by name (the campaign level that holds the lever, the
// hadal diver and its summon timer, and the diver shortcut region), and the host's part of the world generation.
using UnityEngine;

namespace StandIn
{
    public static partial class Placeholders
    {
        /// <summary>The campaign level Campaign_Interlude_Habitation_To_Abyss_01 (a prefab): a lever group holding Prop_Lever_01
        /// (a hold lever and prop) and the Hadal Diver Summon timer (3 s); HadalDiver, whose HadalDiver_Root holds the diver
        /// (a chamber loader, an animator controller and an event controller; Head, Body and Tail segment groups of 1, 4 and 1
        /// segments 10 units long, the tail with the pull trigger, its force mover and diver controller, an effect zone and the
        /// hadaldiver_entrymover locator) and a trigger zone whose persistent call is EnterChamber; and a music trigger zone whose
        /// persistent call is PlaySongAsset with the song. The base database gets Region_Shortcut_HadalDiver (one group of one
        /// subregion), and the campaign levels M3_Habitation_Shaft_To_Pier and MH_Extraction_Prison_01 (an entrance, which is the
        /// spawn, and an exit), which the mod's rooms To_Anywhere and From_Anywhere are registered after.</summary>
        public static M_Level AddDiverContent()
        {
            var level = Prefab("Campaign_Interlude_Habitation_To_Abyss_01", typeof(M_Level)).GetComponent<M_Level>();
            level.levelName = level.name;
            Transform leverGroup = Child<Transform>(level, "Summon Lever");
            var lever = Child<CL_HoldLever>(leverGroup, "Prop_Lever_01");
            lever.gameObject.AddComponent<CL_Prop>();
            lever.gameObject.AddComponent<BoxCollider>();
            Child<UT_Timer>(leverGroup, "Hadal Diver Summon").time = 3f;

            Transform root = Child<Transform>(Child<Transform>(level, "HadalDiver"), "HadalDiver_Root");
            var diver = Child<DEN_HadalDiver>(root, "DEN_HadalDiver");
            diver.gameObject.AddComponent<UT_ChamberLoader>();
            diver.gameObject.AddComponent<UT_EventController>();
            diver.gameObject.AddComponent<UT_SimpleAnimatorController>().animator = diver.gameObject.AddComponent<Animator>();
            foreach (var (id, length) in new[] { ("Head", 1), ("Body", 4), ("Tail", 1) })
            {
                var segment = Prefab("DEN_HadalDiver_Segment_" + id, typeof(DEN_HadalDiver_Segment)).GetComponent<DEN_HadalDiver_Segment>();
                segment.endLocator = Child<Transform>(segment, "End");
                segment.endLocator.localPosition = new Vector3(0f, -10f, 0f);
                Child<FX_Zone>(segment, "FX");
                if (id == "Tail")
                {
                    var pull = Child<UT_PlayerForceMover>(segment, "Pull Trigger");
                    pull.gameObject.AddComponent<UT_HadalDiverController>();
                    pull.gameObject.AddComponent<UT_TriggerZone>();
                    pull.gameObject.AddComponent<BoxCollider>().isTrigger = true;
                    Child<UT_Locator>(segment, "Entry Mover").locatorID = "hadaldiver_entrymover";
                }
                diver.segmentGroups.Add(new DEN_HadalDiver.SegmentGroup { id = id, length = length, segmentPrefabs = { segment } });
            }
            Child<UT_TriggerZone>(diver, "Chamber Trigger").onEnter.AddPersistentCall(diver.GetComponent<UT_ChamberLoader>(), "EnterChamber");

            var music = Child<UT_SoundtrackController>(level, "Music Trigger");
            music.gameObject.AddComponent<UT_TriggerZone>().onEnter.AddPersistentCall(music, "PlaySongAsset", new AudioClip { name = "Diver Song" });

            var subregion = ScriptableObject.CreateInstance<M_Subregion>();
            subregion.name = subregion.subregionName = "HadalDiver_Subregion";
            var region = ScriptableObject.CreateInstance<M_Region>();
            region.name = "Region_Shortcut_HadalDiver";
            region.regionName = "HadalDiver";
            region.subregionGroups.Add(new M_Region.SubregionGroup { name = "HadalDiver", subregions = { subregion } });
            CL_AssetManager.GetBaseAssetDatabase().regionAssets.Add(region);

            foreach (string id in new[] { "M3_Habitation_Shaft_To_Pier", "MH_Extraction_Prison_01" })
            {
                var room = Prefab(id, typeof(M_Level)).GetComponent<M_Level>();
                room.levelName = id;
                room.levelEntrance = Child<Transform>(room, "Entrance");
                room.levelExit = Child<Transform>(room, "Exit");
                room.spawnPosition = room.levelEntrance;
            }
            return level;
        }

        /// <summary>The host's part of the world generation: the levels of the regions, in order, spawned as copies of their
        /// prefabs (each of its region, its entrance at the last one's exit) and tracked in the loader's new current branch.</summary>
        public static void GenerateRun(WorldLoader loader, params M_Region[] regions)
        {
            loader.currentBranch = new WorldLoader.BranchInfo();
            loader.branchTracker.Add(loader.currentBranch);
            Transform lastExit = null;
            foreach (M_Region region in regions)
                foreach (M_Level.LevelAssetHolder holder in region.GetLevels(null))
                {
                    M_Level level = Object.Instantiate(holder.GetLevel());
                    level.region = region;
                    if (lastExit != null) level.transform.position += lastExit.position - level.levelEntrance.position;
                    lastExit = level.levelExit;
                    loader.currentBranch.levelTracker.Add(new WorldLoader.LevelInfo(level, loader.currentBranch));
                }
            loader.currentBranch.currentLevel = loader.currentBranch.levelTracker[0];
        }
    }
}
