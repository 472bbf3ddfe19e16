// The example host's creature steps: the Unseen, the Cimim and the remains kept near the player in the custom run.
using System;
using System.Linq;
using Bralarel.WelveRel;
using StandIn;
using UnityEngine;
using Settings = Bralarel.WelveRel.EndlessConfiguration.CustomUIManager;

public static partial class Program
{
    /// <summary>In the custom run, set to two hostile and one helpful Unseen, one Cimim and four remains, the player enters a Silos
    /// level with a wall of handholds (the next level above it) and a second passes; the player walks 200 units away; then the
    /// player enters a duct, where a remains appears, and the level after it.</summary>
    static void Creatures(ENT_Player player)
    {
        Placeholders.AddRemains();
        Placeholders.GameManager().gamemode = EndlessConfiguration.EndlessMode;
        M_Region silos = EndlessConfiguration.EndlessMode.regions[0];
        Settings.SettingCounts["fun_unseen_amount"] = -1;
        Settings.SettingCounts["silos_unseen"] = 2;
        Settings.SettingCounts["fun_cimim_amount"] = 1;
        Settings.SettingCounts["silos_remains"] = 4;
        var origin = new Vector3(500f, 0f, 0f);
        M_Level level = Placeholders.CreatureLevel("M_Silos_Endless_01", silos, origin);
        M_Level next = Placeholders.CreatureLevel("M_Silos_Endless_02", silos, origin + new Vector3(0f, 20f, 20f));
        player.transform.position = origin + Vector3.up;
        level.SetAsCurrentLevel();
        level.OnEnter();
        Engine.Run(1.1f);
        Unseen[] unseen = level.GetComponentsInChildren<Unseen>();
        Cimim cimim = level.GetComponentInChildren<Cimim>();
        Console.WriteLine($"Creatures: {unseen.Count(u => !u.IsHelpful)} hostile and {unseen.Count(u => u.IsHelpful)} helpful Unseen, " +
            $"{level.GetComponentsInChildren<Cimim>().Length} Cimim ({string.Join(", ", cimim.transform.Cast<Transform>().Select(t => t.name))}) " +
            $"heading for the next level's exit {cimim.GetPrimaryTargetPosition() == next.GetLevelExit().position}, " +
            $"{level.GetComponentsInChildren<DEN_Remains_Active>().Length} remains in the level");
        player.transform.position += Vector3.right * 200f;
        Engine.Run(0.6f);
        Console.WriteLine($"The player 200 units away: the first Unseen gone {unseen.All(u => u == null)}, the Cimim gone {cimim == null}");

        var ductRegion = ScriptableObject.CreateInstance<M_Region>();
        ductRegion.name = "Region_Shortcut_RottenDuct";
        M_Level duct = Placeholders.CreatureLevel("M_Duct_01", ductRegion, origin + new Vector3(0f, 40f, 0f));
        M_Level after = Placeholders.CreatureLevel("M_Silos_Endless_03", silos, origin + new Vector3(0f, 80f, 0f));
        duct.SetAsCurrentLevel();
        duct.OnEnter();
        GameObject inDuct = UnityEngine.Object.Instantiate(CL_AssetManager.GetAssetGameObject("Denizen_Remains_Active", ""), duct.transform);
        Engine.Run(0.6f);
        after.SetAsCurrentLevel();
        after.OnEnter();
        Engine.Step();
        Console.WriteLine($"Left the duct: the remains that appeared in it gone {inDuct == null}, " +
            $"{level.GetComponentsInChildren<DEN_Remains_Active>().Length} remains of the first level kept");
        foreach (string key in new[] { "fun_unseen_amount", "silos_unseen", "fun_cimim_amount", "silos_remains" }) Settings.SettingCounts[key] = 0;
    }
}
