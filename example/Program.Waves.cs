// The example host's steps for the enemy waves, the trinket roaches and the "fun" toggles.
using System;
using System.Linq;
using System.Reflection;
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
        LimitlessPerks(player);
        LimitlessBuffs(player);
        LowGravity(player);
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

    /// <summary>With the "fun_boost_roaches" toggle on, twenty roaches start in the world (the seed fixed, so that some
    /// convert); the player picks up one that became a trinket.</summary>
    static void TrinketRoaches(ENT_Player player, Inventory inventory)
    {
        EndlessConfiguration.CustomUIManager.SettingToggles["fun_boost_roaches"] = true;
        UnityEngine.Random.InitState(12);
        DEN_Roach[] roaches = Enumerable.Range(0, 20).Select(i => Placeholders.Roach(new Vector3(i, 0f, 0f))).ToArray();
        Engine.Step();
        Item_Object[] trinkets = roaches.Select(r => r.GetComponent<Item_Object>()).Where(i => i.itemData.prefabName != "Item_Roach").ToArray();
        Item trinket = trinkets[0].itemData;
        inventory.AddItemToInventoryScreen(trinket);
        Console.WriteLine($"Trinket roaches: {trinkets.Length} of 20 became items ({string.Join(", ", trinkets.Select(t => t.itemData.prefabName))}); " +
            $"picking up {trinket.prefabName} gave the perk \"{player.GetPerk(trinket.prefabName).title}\"");
        EndlessConfiguration.CustomUIManager.SettingToggles.Remove("fun_boost_roaches");
    }

    /// <summary>With "fun_limitless_perks" on, the player, 10 above the moving mass, takes three stacks of a perk whose modules
    /// slow the mass to half within 20, spawn an object every 3 s and drain hunger at 0.1 a second, and lives a second.</summary>
    static void LimitlessPerks(ENT_Player player)
    {
        EndlessConfiguration.CustomUIManager.SettingToggles["fun_limitless_perks"] = true;
        var mass = new GameObject("DEN_DeathFloor").AddComponent<DEN_DeathFloor>();
        mass.transform.position = player.transform.position + Vector3.down * 10f;
        var spawned = new GameObject("Spawned");
        spawned.SetActive(false);
        Perk perk = new PerkBuilder("fun_stacked", "Stacked").WithStacking(true, 10)
            .AddModule(new PerkModule_MassProximityEffect { massProximityDistance = 20f, proximityMassSpeedMult = 0.5f })
            .AddModule(new PerkModule_ObjectSpawner { spawnObject = spawned, spawnFrequency = 3f })
            .AddModule(new PerkModule_HungerMeter { hungerDecayRate = 0.1f }).Build();
        player.AddPerk(perk, 3, true);
        Engine.Step(1f);
        var hunger = (PerkModule_HungerMeter)player.GetPerk("fun_stacked").modules[2];
        object massSpeed = typeof(DEN_DeathFloor).GetField("updateSpeedMult", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(mass);
        Console.WriteLine($"Limitless perks, 3 stacks, after 1 s: mass speed x{massSpeed} (x0.5 without), " +
            $"{UnityEngine.Object.FindObjectsOfType<Transform>().Count(t => t.name == "Spawned(Clone)")} object spawned (none yet without), hunger {hunger.hunger:F2} (0.90 without)");
        player.RemovePerk("fun_stacked", true);
        UnityEngine.Object.DestroyImmediate(mass.gameObject);
        EndlessConfiguration.CustomUIManager.SettingToggles.Remove("fun_limitless_perks");
    }

    /// <summary>With "fun_limitless_buffs" on, the player carries a jump buff at 0.2 of its 1 and half worn for a second,
    /// then the game tries to take it away.</summary>
    static void LimitlessBuffs(ENT_Player player)
    {
        EndlessConfiguration.CustomUIManager.SettingToggles["fun_limitless_buffs"] = true;
        var buff = new BuffContainer { id = "fun_jumpy", loseOverTime = true, loseRate = 0.5f, buffTime = 0.5f };
        buff.buffs.Add(new BuffContainer.Buff { id = "addJump", amount = 0.2f, maxAmount = 1f });
        player.Buff(buff);
        Engine.Step(1f);
        bool wornOff = buff.Update();
        player.RemoveBuff(buff.id);
        Console.WriteLine($"Limitless buffs: after 1 s the buff's time is {buff.buffTime}, its amount {buff.buffs[0].amount}, worn off={wornOff}, " +
            $"still carried after removal={player.curBuffs.currentBuffs.Contains(buff)}");
        EndlessConfiguration.CustomUIManager.SettingToggles.Remove("fun_limitless_buffs");
        player.RemoveBuff(buff.id);
    }

    /// <summary>The player carries a gravity buff of -0.9 and moves for a second.</summary>
    static void LowGravity(ENT_Player player)
    {
        Buff(player, "addGravity", -0.9f);
        player.fallSpeed = 0f;
        Engine.Step(1f);
        Console.WriteLine($"Gravity buff -0.9: after 1 s the player falls at {player.fallSpeed:F3} (9.810 at full gravity)");
        player.RemoveBuff("addGravity");
    }
}
