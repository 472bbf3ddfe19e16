// The example host's diver steps: a custom run with a Diver slot, generated and ridden.
using System;
using System.Collections.Generic;
using System.Linq;
using Bralarel.WelveRel;
using StandIn;
using UnityEngine;

public static partial class Program
{
    /// <summary>The player sets a Silos slot then a Diver slot (diver length 1.5) and the world is built and generated; the To_Diver
    /// room activates and is entered, the player walks into the trigger at its exit and rides the diver, then the diver lets the
    /// player off.</summary>
    static void RideTheDiver(ENT_Player player)
    {
        // The campaign level is kept only so that its soundtrack controller, including an inactive
        // one, can be read during the ride.
        M_Level campaign = Placeholders.AddDiverContent();
        UI_GamemodeScreen_Panel panel = Placeholders.AddGamemodePanel();
        panel.Initialize(EndlessConfiguration.EndlessMode);
        // Each tuple writes two keys built from its slot index. For example, (1, "Diver") sets
        // "slot_1_contents" to "Diver" and "slot_1_loops" to 1. Slot 0 takes Silos and slot 1
        // takes Diver, one loop each.
        foreach (var (slot, region) in new[] { (0, "Silos"), (1, "Diver") })
        {
            UISettingsManager.instance.SetString($"slot_{slot}_contents", region);
            UISettingsManager.instance.SetInt($"slot_{slot}_loops", 1);
        }
        // The diver length multiplier is written after the slots and before the menu closes, so
        // the run is built with every value already set.
        UISettingsManager.instance.SetFloat("diver_length_mult", 1.5f);
        // Deactivating the settings root stands for closing the menu. It follows every settings
        // write.
        panel.settingRoot.gameObject.SetActive(false);
        // The gamemode is assigned before the loader is initialised so that the world is built for
        // the Custom Endless mode.
        Placeholders.GameManager().gamemode = EndlessConfiguration.EndlessMode;
        var loader = new GameObject("WorldLoader").AddComponent<WorldLoader>();
        loader.Initialize();
        // The region list is copied once. The same array is used to find the diver slot and is
        // handed to generation.
        M_Region[] run = EndlessConfiguration.EndlessMode.regions.ToArray();
        // `First` throws if no region name contains "HadalDiver", so this step stops here if the
        // Diver slot did not become a region.
        M_Region diverRegion = run.First(r => r.name.Contains("HadalDiver"));
        // The region's first level is read before generation, so its printed active flag and
        // length describe the level as it sits in the region, not a spawned copy.
        M_Level hidden = diverRegion.GetLevels(null)[0].GetLevel();
        Console.WriteLine($"Diver slot: {diverRegion.name} holds {hidden.levelName} (active: {hidden.gameObject.activeSelf}), " +
            $"{hidden.GetLength()} units high, region height {diverRegion.regionHeight}");

        Placeholders.GenerateRun(loader, run);
        // One step after generation lets the spawned levels reach the branch's level tracker
        // before it is read.
        Engine.Step();
        List<M_Level> levels = loader.currentBranch.levelTracker.Select(l => l.GetLevel()).ToList();
        // `First` throws if generation produced no level with this name. The same holds for the
        // diver level below.
        M_Level toDiver = levels.First(l => l.levelName == "To_Diver");
        M_Level diverLevel = levels.First(l => l.levelName == "CustomEndless_HadalDiver");
        // Activation comes before entry, in the order a loader uses. The summon rig is looked up
        // only afterwards.
        toDiver.OnLevelActivate();
        toDiver.OnEnter();
        DiverSummonRig rig = toDiver.GetComponentInChildren<DiverSummonRig>();
        Console.WriteLine($"To_Diver room: {rig.name} at the lever {rig.transform.position}, diver shown: {rig.SpawnRoot.activeSelf}, " +
            $"chamber zone on: {rig.SpawnRoot.GetComponentInChildren<UT_TriggerZone>(true).enabled}");

        // This point lies 30 units above the diver level's origin, in world space. It is sampled
        // before and during the ride to show which level counts as closest.
        Vector3 inside = diverLevel.transform.TransformPoint(new Vector3(0f, 30f, 0f));
        string before = WorldLoader.GetClosestLevelToPosition(inside).GetLevel().levelName;
        // The player's CharacterController is made to enter the box collider on To_Diver's
        // "Trigger" child. This simulates walking into the exit.
        Engine.TriggerEnter(toDiver.transform.Find("Trigger").GetComponent<BoxCollider>(), player.GetComponent<CharacterController>());
        // Six seconds of engine time pass before the rig's diver and the player's position are
        // read.
        Engine.Run(6f, 0.1f);
        DEN_HadalDiver diver = rig.Diver;
        Console.WriteLine($"Riding in: current level {loader.GetCurrentLevel().GetLevel().levelName}, diver shown: {rig.SpawnRoot.activeSelf}, " +
            $"player at the entry mover {player.transform.position}, in the chamber: {diver.GetComponent<UT_ChamberLoader>().inChamber}, " +
            $"music: {campaign.GetComponentInChildren<UT_SoundtrackController>(true).playing?.name}");
        Console.WriteLine($"Closest level to a point inside the diver: {before} before riding, " +
            $"{WorldLoader.GetClosestLevelToPosition(inside).GetLevel().levelName} while riding");

        // The single step after `ExitDiver` lets Unity's overloaded `== null` report true once the
        // diver object has been destroyed.
        diver.ExitDiver();
        Engine.Step();
        Console.WriteLine($"Getting off: current level {loader.GetCurrentLevel().GetLevel().levelName}, player at {player.transform.position} " +
            $"(its spawn {loader.GetCurrentLevel().GetLevel().GetSpawnPosition()}), diver gone: {diver == null}");
    }
}
