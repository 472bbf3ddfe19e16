/*
 * Confirms that loading the plugin applied every one of its Harmony patch classes, and that
 * M_Gamemode.Initialize leaves scoring, cheated scores and achievements off. Patch classes are
 * found by reflection and compared with the owners Harmony records for the plugin's id.
 */
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace WelveRel.Tests
{
    public class PluginStartTests
    {
        [Fact]
        public void EveryPatchClassIsApplied()
        {
            Assembly plugin = Host.Plugin;
            // A class counts when it or one of its methods carries HarmonyPatch, and it has a
            // method named like a patch or marked HarmonyPrefix or HarmonyPostfix.
            var patchClasses = plugin.GetTypes()
                .Where(t => t.IsDefined(typeof(HarmonyPatch), false) || t.GetMethods(AccessTools.all).Any(m => m.IsDefined(typeof(HarmonyPatch), false)))
                .Where(t => t.GetMethods(AccessTools.all).Any(m => m.Name is "Prefix" or "Postfix" or "Transpiler" or "Finalizer"
                    || m.IsDefined(typeof(HarmonyPrefix), false) || m.IsDefined(typeof(HarmonyPostfix), false)))
                .ToList();
            // Harmony's global registry is scanned, only patches owned by the plugin's id are
            // kept, and these are reduced to their declaring classes.
            var applied = Harmony.GetAllPatchedMethods()
                .Select(Harmony.GetPatchInfo)
                .SelectMany(p => p.Prefixes.Concat(p.Postfixes).Concat(p.Transpilers).Concat(p.Finalizers))
                .Where(p => p.owner == "com.bralarel.welverel")
                .Select(p => p.PatchMethod.DeclaringType)
                .ToHashSet();

            // Without this, an empty list would let Assert.All pass with nothing checked.
            Assert.NotEmpty(patchClasses);
            Assert.All(patchClasses, t => Assert.Contains(t, applied));
        }

        [Fact]
        public void GamemodeInitializeTurnsScoringOff()
        {
            // The value is discarded; the property is read only for what accessing it sets up
            // before the gamemode is created.
            _ = Host.Plugin;
            var gamemode = ScriptableObject.CreateInstance<M_Gamemode>();

            gamemode.Initialize();

            Assert.False(gamemode.allowLeaderboardScoring);
            Assert.False(gamemode.allowCheatedScores);
            Assert.False(gamemode.allowAchievements);
        }
    }
}
