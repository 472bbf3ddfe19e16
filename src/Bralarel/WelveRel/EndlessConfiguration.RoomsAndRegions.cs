/*
 * Rebuilds the custom level and region registries for endless runs from the base asset database
 * and the active scene. RegisterRegions skips the work when the same database and scene were
 * already handled and two marker rooms still resolve. Otherwise it clears both registries and
 * registers the endless regions with their transitions. It then loads or clones room levels into
 * CustomLevelRegistry, adjusting entrances, exits and spawn points, and groups registered keys
 * into regions through BuildRegionFromRegistry followed by RegisterRegion. Order matters: each
 * region is built only from keys registered above it, and a missing required room stops the run
 * early without recording the database and scene.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Bralarel.WelveRel;

public static partial class EndlessConfiguration
{
    /// <summary>
    /// Can run repeatedly; the stored database and scene key decide whether a rebuild is needed. An
    /// early exit leaves the registry partly filled: everything registered before the failing step
    /// stays, and everything after it is absent.
    /// </summary>
    private static void RegisterRegions()
    {
        WKAssetDatabase database = CL_AssetManager.GetBaseAssetDatabase();
        // With no base database nothing is cleared, so whatever an earlier run registered stays in
        // place.
        if (database == null) return;

        // The active scene's hash code serves as the scene key and is compared with the value
        // saved near the end of a run that got that far.
        int sceneId = UnityEngine.SceneManagement.SceneManager.GetActiveScene().GetHashCode();
        // Skips the rebuild only when database and scene match the recorded ones and both
        // From_Silos, registered first, and From_Spawn, registered near the end, still load. A run
        // that stopped between them leaves From_Spawn absent, so the next call rebuilds.
        if (registeredRegionDatabase == database && registeredRegionScene == sceneId && CustomLevelRegistry.Load("From_Silos") != null && CustomLevelRegistry.Load("From_Spawn") != null) return;

        // Both collections are emptied before refilling so this run's entries are not added on top
        // of a previous run's.
        CustomLevelRegistry.Clear();
        registeredCustomRegions.Clear();
        // Arguments are region name, endless level asset, breakroom asset, then any number of
        // (destination region, transition level) pairs; Silos lists one pair, Pipeworks two.
        RegisterRegion("Silos", "Region_Silos_Endless", "Region_Silos_Saferoom_Endless", ("Pipeworks", "Transition_Silo_To_Pipeworks_01"));
        RegisterRegion("Pipeworks", "Region_Pipeworks_Endless", "Region_Pipeworks_Breakroom", ("Habitation", "Transition_Pipeworks_To_Habitation"), ("Silos", "Transition_Pipeworks_To_Silo"));
        // Chute and the other shortcut-style entries pass an empty breakroom and no transition
        // pairs.
        RegisterRegion("Chute", "Region_Shortcut_ExpulsionChute", "");
        RegisterRegion("Habitation", "Region_Habitation_Endless", "Region_Habitation_Breakroom", ("Abyss", "Transition_Habitation_To_Abyss_01"));
        RegisterRegion("Abyss", "Region_Abyss_Endless", "Region_Abyss_Breakroom", ("Nest", "M5_Nest_Endless_Transition_Intro"), ("Silos", "Transition_Abyss_To_Silo"));
        RegisterRegion("Nest", "Region_Nest_Endless", "Region_Nest_Endless_Breakroom", ("Silos", "Transition_Nest_To_Silo"));
        RegisterRegion("Ladder", "Region_Ladder_Endless", "");
        RegisterRegion("Chimney", "Region_Chimney_Endless", "");
        RegisterRegion("Sink", "Region_Shortcut_TangledSink", "");
        RegisterRegion("Duct", "Region_Shortcut_RottenDuct", "");
        RegisterRegion("Body Cavity", "Region_Habitation_BodyCavity", "");
        RegisterRegion("Diver", "Region_Shortcut_HadalDiver", "");

        // Required rooms follow one pattern: load with source "anywhere", a folder and a room
        // name, require holder, level, entrance and exit to be present, and register under the
        // room name given as the third argument. From_Chimney reuses the From_Silos folder.
        M_Level.LevelAssetHolder holder = CustomLevelLoader.LoadRoom("anywhere", "From_Silos", "From_Silos");
        // Any missing piece logs one generic warning and abandons the run; the database and scene
        // are not recorded, so the next call starts over.
        if (holder == null || holder.level == null || holder.level.levelEntrance == null || holder.level.levelExit == null) { Debug.LogWarning("Custom region registration stopped because a required room is missing or incomplete."); return; }
        CustomLevelRegistry.Register("From_Silos", holder.level);
        holder = CustomLevelLoader.LoadRoom("anywhere", "From_Silos", "From_Chimney");
        if (holder == null || holder.level == null || holder.level.levelEntrance == null || holder.level.levelExit == null) { Debug.LogWarning("Custom region registration stopped because a required room is missing or incomplete."); return; }
        CustomLevelRegistry.Register("From_Chimney", holder.level);
        holder = CustomLevelLoader.LoadRoom("anywhere", "To_Silos", "To_Silos");
        if (holder == null || holder.level == null || holder.level.levelEntrance == null || holder.level.levelExit == null) { Debug.LogWarning("Custom region registration stopped because a required room is missing or incomplete."); return; }
        CustomLevelRegistry.Register("To_Silos", holder.level);
        holder = CustomLevelLoader.LoadRoom("anywhere", "To_Silos", "To_Chimney");
        if (holder == null || holder.level == null || holder.level.levelEntrance == null || holder.level.levelExit == null) { Debug.LogWarning("Custom region registration stopped because a required room is missing or incomplete."); return; }
        CustomLevelRegistry.Register("To_Chimney", holder.level);
        holder = CustomLevelLoader.LoadRoom("anywhere", "To_Nest", "To_Nest");
        if (holder == null || holder.level == null || holder.level.levelEntrance == null || holder.level.levelExit == null) { Debug.LogWarning("Custom region registration stopped because a required room is missing or incomplete."); return; }
        CustomLevelRegistry.Register("To_Nest", holder.level);
        holder = CustomLevelLoader.LoadRoom("anywhere", "From_Nest", "From_Nest");
        if (holder == null || holder.level == null || holder.level.levelEntrance == null || holder.level.levelExit == null) { Debug.LogWarning("Custom region registration stopped because a required room is missing or incomplete."); return; }
        CustomLevelRegistry.Register("From_Nest", holder.level);
        holder = CustomLevelLoader.LoadRoom("anywhere", "To_Ladder", "To_Ladder");
        if (holder == null || holder.level == null || holder.level.levelEntrance == null || holder.level.levelExit == null) { Debug.LogWarning("Custom region registration stopped because a required room is missing or incomplete."); return; }
        CustomLevelRegistry.Register("To_Ladder", holder.level);
        holder = CustomLevelLoader.LoadRoom("anywhere", "From_Ladder", "From_Ladder");
        if (holder == null || holder.level == null || holder.level.levelEntrance == null || holder.level.levelExit == null) { Debug.LogWarning("Custom region registration stopped because a required room is missing or incomplete."); return; }
        CustomLevelRegistry.Register("From_Ladder", holder.level);
        holder = CustomLevelLoader.LoadRoom("anywhere", "To_Abyss", "To_Abyss");
        if (holder == null || holder.level == null || holder.level.levelEntrance == null || holder.level.levelExit == null) { Debug.LogWarning("Custom region registration stopped because a required room is missing or incomplete."); return; }
        CustomLevelRegistry.Register("To_Abyss", holder.level);
        holder = CustomLevelLoader.LoadRoom("anywhere", "From_Abyss", "From_Abyss");
        if (holder == null || holder.level == null || holder.level.levelEntrance == null || holder.level.levelExit == null) { Debug.LogWarning("Custom region registration stopped because a required room is missing or incomplete."); return; }
        CustomLevelRegistry.Register("From_Abyss", holder.level);
        holder = CustomLevelLoader.LoadRoom("anywhere", "To_Habitation", "To_Habitation");
        if (holder == null || holder.level == null || holder.level.levelEntrance == null || holder.level.levelExit == null) { Debug.LogWarning("Custom region registration stopped because a required room is missing or incomplete."); return; }
        CustomLevelRegistry.Register("To_Habitation", holder.level);
        holder = CustomLevelLoader.LoadRoom("anywhere", "From_Habitation", "From_Habitation");
        if (holder == null || holder.level == null || holder.level.levelEntrance == null || holder.level.levelExit == null) { Debug.LogWarning("Custom region registration stopped because a required room is missing or incomplete."); return; }
        CustomLevelRegistry.Register("From_Habitation", holder.level);
        holder = CustomLevelLoader.LoadRoom("anywhere", "To_Pipeworks", "To_Pipeworks");
        if (holder == null || holder.level == null || holder.level.levelEntrance == null || holder.level.levelExit == null) { Debug.LogWarning("Custom region registration stopped because a required room is missing or incomplete."); return; }
        CustomLevelRegistry.Register("To_Pipeworks", holder.level);
        holder = CustomLevelLoader.LoadRoom("anywhere", "To_Duct", "To_Duct");
        if (holder == null || holder.level == null || holder.level.levelEntrance == null || holder.level.levelExit == null) { Debug.LogWarning("Custom region registration stopped because a required room is missing or incomplete."); return; }
        CustomLevelRegistry.Register("To_Duct", holder.level);
        // holder still holds the To_Duct room here. The clone is taken before holder is reused,
        // renamed To_Cavity and deactivated so the copy is not active in the scene, while To_Duct
        // keeps its own level.
        M_Level toCavity = Object.Instantiate(holder.level);
        RegisterRuntimeObject(toCavity.gameObject);
        toCavity.name = "To_Cavity"; toCavity.levelName = "To_Cavity"; toCavity.gameObject.SetActive(false);
        CustomLevelRegistry.Register("To_Cavity", toCavity);
        holder = CustomLevelLoader.LoadRoom("anywhere", "To_Diver", "To_Diver");
        // To_Diver is optional: it is registered only when complete and containing a child named
        // Lever, and a failure here does not stop the run.
        if (holder != null && holder.level != null && holder.level.levelEntrance != null && holder.level.levelExit != null && FindChildByName(holder.level.transform, "Lever") != null) CustomLevelRegistry.Register("To_Diver", holder.level);
        holder = CustomLevelLoader.LoadRoom("anywhere", "From_Duct", "From_Duct");
        if (holder == null || holder.level == null || holder.level.levelEntrance == null || holder.level.levelExit == null) { Debug.LogWarning("Custom region registration stopped because a required room is missing or incomplete."); return; }
        CustomLevelRegistry.Register("From_Duct", holder.level);
        holder = CustomLevelLoader.LoadRoom("anywhere", "From_Pipeworks", "From_Pipeworks");
        if (holder == null || holder.level == null || holder.level.levelEntrance == null || holder.level.levelExit == null) { Debug.LogWarning("Custom region registration stopped because a required room is missing or incomplete."); return; }
        CustomLevelRegistry.Register("From_Pipeworks", holder.level);
        holder = CustomLevelLoader.LoadRoom("anywhere", "Assets", "Assets");
        if (holder == null || holder.level == null || holder.level.levelEntrance == null || holder.level.levelExit == null) { Debug.LogWarning("Custom region registration stopped because a required room is missing or incomplete."); return; }
        CustomLevelRegistry.Register("Assets", holder.level);
        holder = CustomLevelLoader.LoadRoom("anywhere", "Breakroom", "Universal_Breakroom");
        if (holder == null || holder.level == null || holder.level.levelEntrance == null || holder.level.levelExit == null) { Debug.LogWarning("Custom region registration stopped because a required room is missing or incomplete."); return; }
        CustomLevelRegistry.Register("Universal_Breakroom", holder.level);
        // Cached levels are registered without the null checks applied to loaded rooms.
        CustomLevelRegistry.Register("Pier Intro", GetCachedObject<M_Level>("M3_Habitation_Pier_Entrance_01"));
        // A missing or incomplete shaft level ends the run without the warning used elsewhere.
        M_Level shaftToPier = GetCachedObject<M_Level>("M3_Habitation_Shaft_To_Pier"); if (shaftToPier == null || shaftToPier.levelEntrance == null || shaftToPier.levelExit == null) return;

        // The holder is built from the cached level, then its level is replaced by a clone, so the
        // changes below apply to the copy registered as Shaft To Pier.
        holder = M_Level.LevelAssetHolder.GetNewHolderFromLevel(shaftToPier);
        holder.level = Object.Instantiate(holder.level); RegisterRuntimeObject(holder.level.gameObject);
        Transform transformer = new GameObject("transformer").transform; transformer.SetParent(holder.level.gameObject.transform);
        // The spawn point sits 1 unit above the exit and is turned 180 degrees about Y; for an
        // exit at (0, 10, 0) it lands at (0, 11, 0).
        transformer.position = holder.level.levelExit.position + Vector3.up * 1f; transformer.Rotate(0, 180, 0); holder.level.spawnPosition = transformer;
        // The entrance is pitched 90 degrees about X.
        holder.level.levelEntrance.Rotate(90, 0, 0);
        // Deactivated after registration, like the To_Cavity clone.
        CustomLevelRegistry.Register("Shaft To Pier", holder.level); holder.level.gameObject.SetActive(false);
        // Omicron room from the P-SpaceSpawn folder: the spawn goes 15 units above the entrance
        // and the exit is raised 100 units. An entrance at y 0 gives a spawn at y 15, and an exit
        // at y 2 moves to y 102.
        holder = CustomLevelLoader.LoadRoom("anywhere", "P-SpaceSpawn", "Omicron-Prototype-1");
        if (holder == null || holder.level == null || holder.level.levelEntrance == null || holder.level.levelExit == null) { Debug.LogWarning("Custom region registration stopped because a required room is missing or incomplete."); return; }
        transformer = new GameObject("transformer").transform; transformer.SetParent(holder.level.gameObject.transform);
        transformer.position = holder.level.levelEntrance.position + Vector3.up * 15; holder.level.levelExit.position += Vector3.up * 100; holder.level.spawnPosition = transformer;
        CustomLevelRegistry.Register("Omicron-Prototype-1", holder.level);

        CustomLevelRegistry.Register("Pier Start", GetCachedObject<M_Level>("M3_Habitation_Shaft_Intro"));
        CustomLevelRegistry.Register("Lobby", GetCachedObject<M_Level>("M3_Habitation_Lab_Lobby"));
        CustomLevelRegistry.Register("Spire_Transition", GetCachedObject<M_Level>("MX_Chimney_Transition_Spire_To_Shelf_01"));
        CustomLevelRegistry.Register("Shelf_Transition", GetCachedObject<M_Level>("MX_Chimney_Transition_Shelf_To_Frigid_01"));
        CustomLevelRegistry.Register("Icebox_Transition", GetCachedObject<M_Level>("MX_Chimney_Transition_Icebox_To_Spire_01"));

        // The prison is changed in place on the cached level rather than on a clone; without a
        // spawn point the run ends here.
        M_Level prison = GetCachedObject<M_Level>("MH_Extraction_Prison_01"); if (prison == null || prison.spawnPosition == null) return;
        // A new child copying the spawn position and rotation, then turned 180 degrees about Y,
        // becomes the level entrance, so the entrance faces opposite to the spawn.
        Transform prisonTransformer = new GameObject().transform; prisonTransformer.SetParent(prison.transform);
        prisonTransformer.position = prison.spawnPosition.position;
        prisonTransformer.rotation = prison.spawnPosition.rotation;
        prisonTransformer.Rotate(0, 180, 0); prison.levelEntrance = prisonTransformer;
        CustomLevelRegistry.Register("Parasite_Prison", prison);
        CustomLevelRegistry.Register("Interlude_1", GetCachedObject<M_Level>("Campaign_Interlude_Pipeworks_To_Habitation_01"));
        CustomLevelRegistry.Register("Interlude_2", GetCachedObject<M_Level>("Campaign_Interlude_Pipeworks_To_Habitation_02"));
        CustomLevelRegistry.Register("Interlude_3", GetCachedObject<M_Level>("Campaign_Interlude_Pipeworks_To_Habitation_03"));
        CustomLevelRegistry.Register("Habitation_Entryway", GetCachedObject<M_Level>("M3_Habitation_Entryway_01"));
        CustomLevelRegistry.Register("Pier_1", GetCachedObject<M_Level>("M3_Habitation_Pier_01"));
        CustomLevelRegistry.Register("Pier_2", GetCachedObject<M_Level>("M3_Habitation_Pier_02"));
        CustomLevelRegistry.Register("Pier_3", GetCachedObject<M_Level>("M3_Habitation_Pier_03"));
        CustomLevelRegistry.Register("Pier_4", GetCachedObject<M_Level>("M3_Habitation_Pier_04"));

        // Built from the Silos-to-Pipeworks transition level and kept in transition_intro.
        transition_intro = BuildRegionFromLevelName("Transition_Silo_To_Pipeworks_01");
        // Each region is built from registry keys registered above, plus label pairs, and only
        // then registered under a region name; Parasite uses the prison key set up just before.
        BuildRegionFromRegistry("Parasite", new[] {"Parasite_Prison"}, new[] { new KeyValuePair<string, string>("Prison", "Prison") });
        RegisterRegion("Parasite", "Parasite");

        BuildRegionFromRegistry("Interlude", new[] { "Interlude_1", "Interlude_2", "Interlude_3" }, new[] { new KeyValuePair<string, string>("1", "Ascent"), new KeyValuePair<string, string>("2", "Ascent"), new KeyValuePair<string, string>("3", "Ascent") });
        // Among the built regions, only Interlude passes a breakroom, the Pipeworks one.
        RegisterRegion("Interlude", "Interlude", "Region_Pipeworks_Breakroom");

        BuildRegionFromRegistry("Habitation Intro", new[] { "Habitation_Entryway" }, new[]{ new KeyValuePair<string, string>("Habitation", "Entryway") });
        RegisterRegion("Habitation Intro", "Habitation Intro");

        BuildRegionFromRegistry("Pier", new[] { "Pier_1", "Pier_2", "Pier_3", "Pier_4" }, new[] { new KeyValuePair<string, string>("1", "Pier"), new KeyValuePair<string, string>("2", "Pier"), new KeyValuePair<string, string>("3", "Pier"), new KeyValuePair<string, string>("4", "Pier") });
        RegisterRegion("Pier", "Pier");

        // Pier Intro groups three keys in order, Pier Start, Shaft To Pier and Pier Intro, with a
        // single label pair. It is the only call that passes true as the fourth argument.
        BuildRegionFromRegistry("Pier Intro", new[] { "Pier Start", "Shaft To Pier", "Pier Intro" }, new[]{ new KeyValuePair<string, string>("Pier", "Haunted") }, true);
        RegisterRegion("Pier Intro", "Pier Intro");

        BuildRegionFromRegistry("Lobby", new[] { "Lobby" }, new[]{ new KeyValuePair<string, string>("Lobby", "Lobby") });
        RegisterRegion("Lobby", "Lobby");

        // These rooms come after the built regions, so a failure here leaves those regions
        // registered but From_Spawn missing, which forces a rebuild on the next call.
        holder = CustomLevelLoader.LoadRoom("anywhere", "To_Anywhere", "To_Anywhere");
        if (holder == null || holder.level == null || holder.level.levelEntrance == null || holder.level.levelExit == null) { Debug.LogWarning("Custom region registration stopped because a required room is missing or incomplete."); return; }
        CustomLevelRegistry.Register("To_Anywhere", holder.level);

        holder = CustomLevelLoader.LoadRoom("anywhere", "To_Anywhere", "To_Comms Array");
        if (holder == null || holder.level == null || holder.level.levelEntrance == null || holder.level.levelExit == null) { Debug.LogWarning("Custom region registration stopped because a required room is missing or incomplete."); return; }
        // The exit of the Comms Array variant is pitched -90 degrees about X.
        Transform commsExit = holder.level.levelExit;
        if (commsExit != null)
        {
            commsExit.Rotate(-90, 0, 0);
        }
        CustomLevelRegistry.Register("To_Comms Array", holder.level);

        // To_Sink is loaded from the To_Abyss folder.
        holder = CustomLevelLoader.LoadRoom("anywhere", "To_Abyss", "To_Sink");
        if (holder == null || holder.level == null || holder.level.levelEntrance == null || holder.level.levelExit == null) { Debug.LogWarning("Custom region registration stopped because a required room is missing or incomplete."); return; }
        CustomLevelRegistry.Register("To_Sink", holder.level);

        holder = CustomLevelLoader.LoadRoom("anywhere", "From_Anywhere", "From_Spawn");
        if (holder == null || holder.level == null || holder.level.levelEntrance == null || holder.level.levelExit == null) { Debug.LogWarning("Custom region registration stopped because a required room is missing or incomplete."); return; }
        // The exit's rotation is reset first so the spawn offset uses world axes: forward becomes
        // +Z, and an exit at (0, 0, 20) puts the spawn at (0, 0, 11), 9 units behind it.
        holder.level.levelExit.rotation = Quaternion.identity;
        Transform spawnTransform = new GameObject().transform; spawnTransform.SetParent(holder.level.gameObject.transform);
        spawnTransform.position = holder.level.levelExit.position + holder.level.levelExit.forward * -9f;
        // The spawn copies the reset rotation before the exit is rolled 180 degrees about Z below;
        // swapping these steps would give the roll to the spawn as well.
        spawnTransform.rotation = holder.level.levelExit.rotation;
        holder.level.spawnPosition = spawnTransform;
        holder.level.levelExit.Rotate(new Vector3(0, 0, 180));
        CustomLevelRegistry.Register("From_Spawn", holder.level);

        holder = CustomLevelLoader.LoadRoom("anywhere", "From_Anywhere", "From_Anywhere");
        if (holder == null || holder.level == null || holder.level.levelEntrance == null || holder.level.levelExit == null) { Debug.LogWarning("Custom region registration stopped because a required room is missing or incomplete."); return; }
        Transform anywhereEntrance = holder.level.levelEntrance;
        if (anywhereEntrance != null)
        {
            // Adds Vector3.down times 300, that is (0, -300, 0): an entrance at y 5 moves to y
            // -295.
            anywhereEntrance.position += new Vector3(Vector3.down.x * 300, Vector3.down.y * 300, Vector3.down.z * 300);
        }
        // Same spawn 9 units behind the exit as From_Spawn, but using the exit's loaded rotation,
        // which is not reset here.
        spawnTransform = new GameObject().transform; spawnTransform.SetParent(holder.level.gameObject.transform);
        spawnTransform.position = holder.level.levelExit.position + holder.level.levelExit.forward * -9f;
        spawnTransform.rotation = holder.level.levelExit.rotation;
        holder.level.spawnPosition = spawnTransform;
        CustomLevelRegistry.Register("From_Anywhere", holder.level);

        holder = CustomLevelLoader.LoadRoom("anywhere", "From_Anywhere", "From_Comms Array");
        if (holder == null || holder.level == null || holder.level.levelEntrance == null || holder.level.levelExit == null) { Debug.LogWarning("Custom region registration stopped because a required room is missing or incomplete."); return; }
        Transform commsEntrance = holder.level.levelEntrance;
        if (commsEntrance != null)
        {
            // The Comms Array entrance is pitched -90 degrees about X before the same 300-unit
            // drop.
            commsEntrance.Rotate(-90, 0, 0);
            commsEntrance.position += new Vector3(Vector3.down.x * 300, Vector3.down.y * 300, Vector3.down.z * 300);
        }
        spawnTransform = new GameObject().transform; spawnTransform.SetParent(holder.level.gameObject.transform);
        spawnTransform.position = holder.level.levelExit.position + holder.level.levelExit.forward * -9f;
        spawnTransform.rotation = holder.level.levelExit.rotation;
        holder.level.spawnPosition = spawnTransform;
        CustomLevelRegistry.Register("From_Comms Array", holder.level);

        // Each challenge level is registered from the cache, built into a region under its key,
        // then registered with a display name that can differ from the key, as Advanced Course
        // does for AdvancedCourse.
        CustomLevelRegistry.Register("AdvancedCourse", GetCachedObject<M_Level>("CH_01_AdvancedCourse"));
        BuildRegionFromRegistry("AdvancedCourse", new[] { "AdvancedCourse" }, new KeyValuePair<string, string>[]{ new("AdvancedCourse", "Advanced Course") });
        RegisterRegion("Advanced Course", "AdvancedCourse");

        CustomLevelRegistry.Register("Shattered", GetCachedObject<M_Level>("CH_02_Shattered"));
        BuildRegionFromRegistry("Shattered", new[] { "Shattered" }, new KeyValuePair<string, string>[]{ new("Shattered", "Shattered") });
        RegisterRegion("Shattered Territory", "Shattered");

        // Without this cached level the run ends, leaving the remaining challenge regions, Omicron
        // and the recorded database and scene unset.
        M_Level roachOriginal = GetCachedObject<M_Level>("CH_03_RoachRun"); if (roachOriginal == null) return;
        M_Level roach = Object.Instantiate(roachOriginal); RegisterRuntimeObject(roach.gameObject);
        // Passing true includes inactive children, so every descendant named Mass on the clone is
        // destroyed, active or not. Unity applies Object.Destroy at the end of the frame, so these
        // objects still exist while registration runs.
        Transform[] roachChildren = roach.GetComponentsInChildren<Transform>(true);
        foreach (Transform child in roachChildren) { if (child.name == "Mass") Object.Destroy(child.gameObject); }
        roach.gameObject.SetActive(false);
        CustomLevelRegistry.Register("RoachRun", roach);
        BuildRegionFromRegistry("RoachRun", new[] { "RoachRun" }, new KeyValuePair<string, string>[]{ new("RoachRun", "Roach Run") });
        RegisterRegion("Roach Run", "RoachRun");

        CustomLevelRegistry.Register("CommsArray", GetCachedObject<M_Level>("CH_04_CommsArray"));
        BuildRegionFromRegistry("CommsArray", new[] { "CommsArray" }, new KeyValuePair<string, string>[]{ new("Comms", "Comms Array") });
        RegisterRegion("Comms Array", "CommsArray");

        CustomLevelRegistry.Register("Boost Course", GetCachedObject<M_Level>("CH_06_BoostCourse"));
        BuildRegionFromRegistry("Boost Course", new[] { "Boost Course" }, new KeyValuePair<string, string>[] { new("Boost Course", "Boost Course") });
        RegisterRegion("Boost Course", "Boost Course");

        // Checkpoint wraps the Silos safe area endless level.
        CustomLevelRegistry.Register("Checkpoint", GetCachedObject<M_Level>("M1_Silos_SafeArea_Endless_01"));
        BuildRegionFromRegistry("Checkpoint", new[] { "Checkpoint" }, new KeyValuePair<string, string>[] { new("Checkpoint", "Checkpoint") });
        RegisterRegion("Checkpoint", "Checkpoint");

        // Omicron is built from the room adjusted earlier.
        BuildRegionFromRegistry("Omicron", new[] { "Omicron-Prototype-1" }, new KeyValuePair<string, string>[] { new("Prototype", "Prototype") });
        // The database and scene are recorded only here, after every early return, so only a run
        // that got this far can satisfy the skip check at the top.
        registeredRegionDatabase = database;
        registeredRegionScene = sceneId;
        RegisterRegion("Omicron", "Omicron");
        // Breakroom reuses the Silos saferoom asset, which is also passed as the Silos breakroom
        // above.
        RegisterRegion("Breakroom", "Region_Silos_Saferoom_Endless");
    }
}
