// The example host's steps for the enemy waves, the trinket roaches and the "fun" toggles.
using System;
using System.Linq;
using Bralarel.WelveRel;
using StandIn;
using UnityEngine;
using WelveRelTrue;

public static partial class Program
{
    static void WavesAndFun(ENT_Player player, Inventory inventory)
    {
        EnemyWavesSetting();
        WavesOnALevel(player);
        TrinketRoaches(player, inventory);
    }

    /// <summary>The gamemode screen shows a gamemode's settings.</summary>
    static void EnemyWavesSetting()
    {
        M_Gamemode mode = Placeholders.AddGamemode("Waves Run");
        UI_GamemodeScreen_Panel panel = Placeholders.AddGamemodePanel();
        panel.Initialize(mode);
        UI_GamemodeSetting row = panel.settingRoot.GetComponentsInChildren<UI_GamemodeSetting>().Single(r => r.gamemodeSetting.id == "EnemyWaves");
        Console.WriteLine($"Gamemode setting: {row.titleText.text} (on={row.toggle.isOn}, red={row.gamemodeSetting.color == Color.red})");
    }

    /// <summary>The player has climbed 900 high when the game turns on a level in a room of walls.</summary>
    static void WavesOnALevel(ENT_Player player)
    {
        Placeholders.AddWaveDenizens();
        player.transform.position = new Vector3(0f, 900f, 0f);
        M_Level level = Placeholders.WalledLevel(new Vector3(500f, 0f, 0f));
        level.OnLevelActivate();
        Console.WriteLine($"Enemy waves at height 900: {level.GetComponent<SpawnSystem>().spawners.Count} spawn points, enemies under the level: " +
            string.Join(", ", level.GetComponentsInChildren<GameEntity>().GroupBy(e => e.name).Select(g => $"{g.Count()} {g.Key.Replace("(Clone)", "")}")));
        player.transform.position = Vector3.zero;
    }

    /// <summary>With the "fun_boost_roaches" toggle on, twenty roaches start in the world; the player picks up one that
    /// became a trinket.</summary>
    static void TrinketRoaches(ENT_Player player, Inventory inventory)
    {
        EndlessConfiguration.CustomUIManager.SettingToggles["fun_boost_roaches"] = true;
        DEN_Roach[] roaches = Enumerable.Range(0, 20).Select(i => Placeholders.Roach(new Vector3(i, 0f, 0f))).ToArray();
        Engine.Step();
        Item_Object[] trinkets = roaches.Select(r => r.GetComponent<Item_Object>()).Where(i => i.itemData.prefabName != "Item_Roach").ToArray();
        Item trinket = trinkets[0].itemData;
        inventory.AddItemToInventoryScreen(trinket);
        Console.WriteLine($"Trinket roaches: {trinkets.Length} of 20 became items ({string.Join(", ", trinkets.Select(t => t.itemData.prefabName))}); " +
            $"picking up {trinket.prefabName} gave the perk \"{player.GetPerk(trinket.prefabName).title}\"");
        EndlessConfiguration.CustomUIManager.SettingToggles.Remove("fun_boost_roaches");
    }
}
