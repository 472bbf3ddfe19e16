/*
 * Loads a BepInEx plugin that applies every Harmony patch in this assembly when it wakes. It also
 * patches gamemode initialization so that leaderboard scoring, cheated scores and achievements are
 * all switched off.
 */
using BepInEx;
using HarmonyLib;
using UnityEngine;
using BepInEx.Logging;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using BepInEx.Configuration;

namespace Bralarel.WelveRel
{
    [BepInPlugin("com.bralarel.welverel", "Bralarel's WelveRel", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        internal static ManualLogSource Log;

        void Awake()
        {
            Log = this.Logger;
            var harmony = new Harmony("com.bralarel.welverel");
            // PatchAll picks up every HarmonyPatch class in the assembly, so no patch here or
            // elsewhere in the assembly takes effect before this call.
            harmony.PatchAll();
            Logger.LogInfo("Bralarel's WelveRel Mod loaded successfully, hell yeah.");
        }
    }

    [HarmonyPatch(typeof(M_Gamemode), "Initialize")]
    public static class M_Gamemode_Initialize_Patch
    {
        /// <summary>
        /// This runs after each Initialize, so these three flags win over whatever the gamemode set
        /// itself.
        /// </summary>
        static void Postfix(M_Gamemode __instance)
        {
            __instance.allowLeaderboardScoring = false;
            __instance.allowCheatedScores = false;
            __instance.allowAchievements = false;
        }
    }
}
