// The example host: loads the plug-in as BepInEx would, then plays the game's calls and prints what the plug-in changed.
using System;
using System.Collections.Generic;
using System.IO;
using Bralarel.WelveRel;
using BepInEx.Bootstrap;
using StandIn;
using UnityEngine;

public static class Program
{
    public static void Main()
    {
        Chainloader.LoadPlugins(Path.Combine(AppContext.BaseDirectory, "WelveRel.dll"));

        var gamemode = ScriptableObject.CreateInstance<M_Gamemode>();
        gamemode.Initialize();
        Console.WriteLine($"Gamemode initialised: allowLeaderboardScoring={gamemode.allowLeaderboardScoring}, " +
            $"allowCheatedScores={gamemode.allowCheatedScores}, allowAchievements={gamemode.allowAchievements}");

        FromAnywhereFacesTheWayIn();
        PlayerActionsAndInspectedDeath();
    }

    /// <summary>The loader spawns a room at yaw 90 (exit turned 30), then a From_Anywhere room at yaw 45.</summary>
    static void FromAnywhereFacesTheWayIn()
    {
        var loader = new GameObject("WorldLoader").AddComponent<WorldLoader>();
        loader.currentBranch = new WorldLoader.BranchInfo();
        loader.branchTracker.Add(loader.currentBranch);
        M_Level previous = Placeholders.Level("Room", Quaternion.Euler(0f, 90f, 0f), Quaternion.Euler(0f, 30f, 0f));
        loader.currentBranch.levelTracker.Add(new WorldLoader.LevelInfo(previous));
        M_Level fromAnywhere = Placeholders.Level("From_Anywhere", Quaternion.Euler(0f, 45f, 0f), Quaternion.identity);
        fromAnywhere.OnSpawn(ScriptableObject.CreateInstance<M_Region>());
        Console.WriteLine($"From_Anywhere spawned: previous exit yaw {previous.GetLevelExit().eulerAngles.y:F0}, " +
            $"entrance yaw {fromAnywhere.GetLevelEntrance().eulerAngles.y:F0}");
    }

    /// <summary>The player drops an item, tosses a prop, hits a denizen, then dies to damage tagged "unseen".</summary>
    static void PlayerActionsAndInspectedDeath()
    {
        CL_GameManager gameManager = Placeholders.GameManager();
        var player = new GameObject("Player").AddComponent<ENT_Player>();
        var inventory = new GameObject("Inventory").AddComponent<Inventory>();
        inventory.DropItemIntoWorld(new Item());
        player.hands[0].grabTarget = new GameObject("Crate", typeof(Rigidbody)).AddComponent<CL_Prop>();
        player.DropGrabbedProp(0);
        new GameObject("Denizen").AddComponent<GameEntity>().Damage(new Damageable.DamageInfo { sourceEntity = player });
        Console.WriteLine($"Player actions recorded: dropped {UnseenPlayerInteractionTracker.droppedItem?.name} " +
            $"(v{UnseenPlayerInteractionTracker.droppedItemVersion}), tossed {UnseenPlayerInteractionTracker.tossedProp?.name} " +
            $"(v{UnseenPlayerInteractionTracker.tossedPropVersion}), hit {UnseenPlayerInteractionTracker.hitEntity?.name} " +
            $"(v{UnseenPlayerInteractionTracker.hitEntityVersion})");
        player.Kill("damage", new Damageable.DamageInfo { tags = new List<string> { "unseen" } });
        Console.WriteLine($"Killed by damage tagged unseen: death text \"{gameManager.statManager.GetScoreScreen(false).deathText}\"");
    }
}
