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
}
