// The example host: loads the plug-in as BepInEx would, then plays the game's calls and prints what the plug-in changed.
using System;
using System.IO;
using System.Linq;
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

        ChooseCharacter();
        PlayStoner();
    }

    /// <summary>The gamemode screen lists a mode's settings; the player switches the Student on.</summary>
    static void ChooseCharacter()
    {
        M_Gamemode mode = Placeholders.AddGamemode("Endless", "Hardmode");
        UI_GamemodeScreen_Panel panel = Placeholders.AddGamemodePanel();
        panel.Initialize(mode);
        UI_GamemodeSetting[] rows = panel.settingRoot.GetComponentsInChildren<UI_GamemodeSetting>();
        Console.WriteLine("Gamemode settings: " + string.Join(", ", rows.Select(r => $"{r.titleText.text} (on={r.toggle.isOn}, yellow={r.gamemodeSetting.color == Color.yellow})")));
        rows.Single(r => r.gamemodeSetting.id == "Student").toggle.isOn = true;
        Console.WriteLine($"Student switched on: saved Climber={mode.HasActiveSetting("Climber")}, Student={mode.HasActiveSetting("Student")}");
    }

    /// <summary>A run with the Stoner setting on: pickups become rocks in the bag, and the player throws a piton rock.</summary>
    static void PlayStoner()
    {
        Placeholders.AddAssetManager();
        Placeholders.AddInventory();
        M_Gamemode mode = Placeholders.AddGamemode("Stoner Run");
        StatManager.saveData.SetSetting(mode.gamemodeName, "Stoner", true);
        mode.Initialize();
        Console.WriteLine($"Rock item registered: {CL_AssetManager.GetItemObjectPrefab("Item_Stoner_Rock") != null}");
        foreach (string id in new[] { "Item_10mm_Ammo", "Item_Piton" })
        {
            Inventory.instance.AddItemToInventoryScreen(Placeholders.SpawnItem(id));
            Console.WriteLine($"Picked up {id}: the bag holds {Inventory.instance.bagItems.Count} items, all {string.Join("/", Inventory.instance.bagItems.Select(i => i.prefabName).Distinct())}");
        }

        Item rock = Inventory.instance.bagItems.Last();
        var hand = (HandItem)UnityEngine.Object.Instantiate(rock.handItemAsset);
        hand.gameObject.SetActive(true);
        hand.item = rock;
        hand.Use();
        Engine.Step();
        Projectile thrown = UnityEngine.Object.FindObjectsOfType<Projectile>().Single();
        Console.WriteLine($"Threw a piton rock: {thrown.name} (damage {thrown.damage}); the bag holds {Inventory.instance.bagItems.Count} rocks");
    }
}
