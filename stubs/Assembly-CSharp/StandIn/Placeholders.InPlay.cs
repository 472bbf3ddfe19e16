// Stand-in only: the blank content a custom endless run is played in (the items and denizens the run gives and spawns,
// the cold event, the safe areas the breakrooms are furnished from) and the levels the world loader spawns as the player climbs.
using System.Collections.Generic;
using UnityEngine;

namespace StandIn
{
    public static partial class Placeholders
    {
        /// <summary>Adds to the base database the item prefabs Item_Flashlight, Item_Flaregun, Item_Flaregun_Ammo and Item_Handgun;
        /// loads the denizens Denizen_Face and Denizen_Hunter_BindingVariant and the cold event (snow, blizzard and its sound); ends the
        /// Body Cavity region with its exit level S3_BodyCavity_Exit, whose "Trigger - Shortcut Generator" is a trigger zone; loads the
        /// level prefabs the breakrooms and checkpoints take their machines from: M1_Silos_SafeArea_Endless_01 with one prop of each
        /// kind a breakroom can hold, M1_Silos_SafeArea_01 with an UpgradeConsole and Campaign_Interlude_Habitation_To_Abyss_01 with
        /// a "Prop_UpgradeConsole_ScreenAndDisk Variant"; adds the campaign GM_Campaign, whose one region Region_Nest ("nest") ends in
        /// the level M5_Nest_Trough_Ending_01, the last level, pausing generation, with the game-state controller "Ending".</summary>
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
            var exit = Prefab("S3_BodyCavity_Exit", typeof(M_Level)).GetComponent<M_Level>();
            exit.levelName = exit.name;
            exit.levelEntrance = Child<Transform>(exit, "Entrance");
            exit.levelExit = Child<Transform>(exit, "Exit");
            exit.levelExit.localPosition = new Vector3(0f, 10f, 0f);
            Child<UT_TriggerZone>(exit, "Trigger - Shortcut Generator").gameObject.AddComponent<BoxCollider>();
            var end = ScriptableObject.CreateInstance<M_Subregion>();
            end.name = end.subregionName = "Habitation_BodyCavity_Exit_Subregion";
            end.levelGroups.Add(new M_Subregion.LevelGroup { name = "Habitation_BodyCavity_Exit", length = 1, levelReferences = { M_Level.LevelAssetHolder.GetNewHolderFromLevel(exit) } });
            CL_AssetManager.GetBaseAssetDatabase().regionAssets.Find(r => r.name == "Region_Habitation_BodyCavity").subregionGroups[2].subregions = new List<M_Subregion> { end };
            AddProps(Prefab("M1_Silos_SafeArea_Endless_01", typeof(M_Level)).GetComponent<M_Level>(), "Prop_UpgradeConsole_Main_Endless", "Prop_ATM",
                "Prop_VendingMachine_T2", "Prop_Recycler", "CryoRefueler_Endless", "Prop_VendingMachine.01", "Rho_Monolith", "ManholeHatch");
            AddProps(Prefab("M1_Silos_SafeArea_01", typeof(M_Level)).GetComponent<M_Level>(), "UpgradeConsole");
            AddProps(Prefab("Campaign_Interlude_Habitation_To_Abyss_01", typeof(M_Level)).GetComponent<M_Level>(), "Prop_UpgradeConsole_ScreenAndDisk Variant");
            var ending = Prefab("M5_Nest_Trough_Ending_01", typeof(M_Level)).GetComponent<M_Level>();
            ending.levelName = ending.name;
            ending.levelEntrance = Child<Transform>(ending, "Entrance");
            ending.levelExit = Child<Transform>(ending, "Exit");
            ending.lastLevel = ending.pauseGeneration = true;
            Child<UT_GameStateController>(ending, "Ending");
            var trough = ScriptableObject.CreateInstance<M_Subregion>();
            trough.name = trough.subregionName = "Nest_Trough";
            trough.levelGroups.Add(new M_Subregion.LevelGroup { name = "Trough", length = 1, levelReferences = { M_Level.LevelAssetHolder.GetNewHolderFromLevel(ending) } });
            var nest = ScriptableObject.CreateInstance<M_Region>();
            nest.name = "Region_Nest";
            nest.regionName = "nest";
            nest.subregionGroups.Add(new M_Region.SubregionGroup { name = "Nest", subregions = { trough } });
            var campaign = ScriptableObject.CreateInstance<M_Gamemode>();
            campaign.name = "GM_Campaign";
            campaign.regions.Add(nest);
            CL_AssetManager.GetBaseAssetDatabase().regionAssets.Add(nest);
            CL_AssetManager.GetBaseAssetDatabase().gamemodeAssets.Add(campaign);
        }

        /// <summary>Blank props of these names in the level, each with a computer interface (its id the prop's name) and a spawn chance.</summary>
        public static void AddProps(M_Level level, params string[] names)
        {
            foreach (string name in names)
            {
                Child<OS_Computer_Interface>(level, name).computerID = name;
                level.transform.Find(name).gameObject.AddComponent<UT_SpawnChance>();
            }
        }

        /// <summary>The world loader's handhold manager, whose first kind of handhold is Handhold_Indoor, on the game's Handhold layer.</summary>
        public static HandholdManager AddHandholds()
        {
            Layers.Define(10, "Handhold");
            GameObject handhold = Prefab("Handhold_Indoor", typeof(CL_Handhold));
            handhold.layer = 10;
            var manager = WorldLoader.instance.gameObject.AddComponent<HandholdManager>();
            manager.handholdTypes.Add(new HandholdManager.HandholdType { prefab = handhold });
            return manager;
        }

        /// <summary>The next level the world loader spawns into its current branch (made first if need be): a blank room of the
        /// region 10 high and 10 deep, its exit 10 up and 10 on, both facing on (+z), its box the room's; placed as <see cref="Place"/>
        /// places it, then tracked unless asked not to.</summary>
        public static M_Level SpawnLevel(string levelName, M_Region region, bool track = true)
        {
            M_Level level = Level(levelName, Quaternion.identity, Quaternion.identity);
            level.levelExit.localPosition = new Vector3(0f, 10f, 10f);
            level.customBounds = true;
            level.levelBounds = new Bounds(new Vector3(0f, 5f, 5f), new Vector3(10f, 10f, 10f));
            level.CalculateBounds();
            return Place(level, region, track);
        }

        /// <summary>The next level spawned from a level of the run (a copy of the holder's level, in the holder's region).</summary>
        public static M_Level SpawnLevel(M_Level.LevelAssetHolder holder, bool track = true) => Place(Object.Instantiate(holder.GetLevel()), holder.region, track);

        /// <summary>The level active, in the region, under the loader, its entrance where the last tracked level's exit is (else at the origin).</summary>
        static M_Level Place(M_Level level, M_Region region, bool track)
        {
            WorldLoader loader = WorldLoader.instance;
            if (loader.currentBranch == null)
            {
                loader.currentBranch = new WorldLoader.BranchInfo();
                loader.branchTracker.Add(loader.currentBranch);
            }
            var tracked = loader.currentBranch.levelTracker;
            M_Level last = tracked.Count > 0 ? tracked[tracked.Count - 1].GetLevel() : null;
            level.gameObject.SetActive(true);
            level.transform.SetParent(loader.transform, false);
            level.transform.position += (last != null ? last.levelExit.position : Vector3.zero) - level.levelEntrance.position;
            level.region = region;
            if (track) Track(level);
            return level;
        }

        /// <summary>The loader tracks the level last in its current branch.</summary>
        public static void Track(M_Level level) =>
            WorldLoader.instance.currentBranch.levelTracker.Add(new WorldLoader.LevelInfo(level, WorldLoader.instance.currentBranch));
    }
}
