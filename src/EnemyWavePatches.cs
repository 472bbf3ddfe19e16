/*
 * Adds an "EnemyWaves" toggle to a gamemode's settings list. When that toggle is active, each
 * level that activates gets a SpawnSystem and its enemy waves. The setting is injected both when a
 * gamemode initializes and before the settings panel fills, through one EnsureSetting that checks
 * for it by id. A second save flag turns the toggle on only the first time for each gamemode name.
 * After that, the player's choice is left alone.
 */
using BepInEx;
using DG.Tweening;
using HarmonyLib;
using WelveRelTrue;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

[HarmonyPatch(typeof(M_Level), "OnLevelActivate")]
public static class M_Level_OnLevelActivate_EnemyWaves_Patch
{
    [HarmonyPostfix]
    public static void Postfix(M_Level __instance)
    {
        M_Gamemode currentGamemode = CL_GameManager.GetCurrentGamemode();
        // Levels activate as normal unless the current gamemode has the toggle on.
        if (currentGamemode == null || !currentGamemode.HasActiveSetting("EnemyWaves"))
        {
            return;
        }

        // Every activated level gets its own SpawnSystem. Its entry and exit points and stepX are
        // assigned before GenerateSpawners is called, so that call sees them.
        SpawnSystem spawnSystem = __instance.gameObject.AddComponent<SpawnSystem>();

        spawnSystem.debug = false;
        spawnSystem.entryPoint = __instance.levelEntrance.position;
        spawnSystem.exitPoint = __instance.levelExit.position;
        spawnSystem.stepX = 5f;
        spawnSystem.enabled = true;

        spawnSystem.GenerateSpawners();

        // Spawn waves via our dedicated handler
        EnemyWaveHandler.SpawnWaves(__instance);

    }
}

[HarmonyPatch(typeof(UI_GamemodeScreen_Panel), "FillSettings")]
public static class EnemyWavesGamemodeSettingPatch
{
    public const string SettingId = "EnemyWaves";
    private const string InitializedId = "EnemyWavesSettingInitialized";

    [HarmonyPrefix]
    public static void Prefix(UI_GamemodeScreen_Panel __instance)
    {
        EnsureSetting(__instance.GetGamemode());
    }

    private static void EnsureSetting(M_Gamemode gamemode)
    {
        if (gamemode == null || gamemode.gamemodeSettings == null)
        {
            return;
        }

        // The check is by id, so the two patches can both call this and the setting is still added
        // only once.
        if (!gamemode.gamemodeSettings.Exists(setting => setting != null && setting.id == SettingId))
        {
            GamemodeSetting setting = ScriptableObject.CreateInstance<GamemodeSetting>();
            setting.id = SettingId;
            setting.title = "Enemy Waves";
            setting.description = "Spawn enemy waves as you climb.";
            setting.color = Color.red;
            setting.exclusiveSettings = new List<string>();
            setting.unlock = ScriptableObject.CreateInstance<ProgressionUnlock>();
            setting.unlock.unlockRequirements = new List<ProgressionUnlock.UnlockRequirement>();
            setting.unlock.state = true;

            gamemode.gamemodeSettings.Add(setting);
        }

        // InitializedId marks that the default was applied. Once it is set, a player who turns
        // EnemyWaves off is not switched back on by later calls.
        if (StatManager.saveData != null && !StatManager.saveData.IsSettingActive(gamemode.gamemodeName, InitializedId))
        {
            StatManager.saveData.SetSetting(gamemode.gamemodeName, SettingId, true);
            StatManager.saveData.SetSetting(gamemode.gamemodeName, InitializedId, true);
        }
    }

    /// <summary>
    /// This runs the same check at gamemode initialization, so the setting is present even if the
    /// settings panel is never opened.
    /// </summary>
    [HarmonyPatch(typeof(M_Gamemode), "Initialize")]
    private static class GamemodeInitializePatch
    {
        private static void Postfix(M_Gamemode __instance)
        {
            EnsureSetting(__instance);
        }
    }

}
