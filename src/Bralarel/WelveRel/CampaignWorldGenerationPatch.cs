/*
 * Before world generation in Endless mode, checks for a branch that ends with the runtime campaign
 * copy of the nest trough ending, where that level's region belongs to the Endless gamemode. In
 * that case it drops every other branch and points the generation parameters at the Endless
 * generator, continuing from that region.
 */
namespace Bralarel.WelveRel;
using HarmonyLib;
using System;
using System.Linq;

[HarmonyPatch(typeof(WorldLoader), nameof(WorldLoader.GenerateLevels))]
public static class CampaignWorldGenerationPatch
{
    private static void Prefix(WorldLoader.BranchInfo branch, ref WorldLoader.GenerationParameters genParams)
    {
        if (genParams == null || branch == null || branch.levelTracker == null || branch.levelTracker.Count == 0
            || CL_GameManager.GetCurrentGamemode() != EndlessConfiguration.EndlessMode)
        {
            return;
        }

        // Only the newest tracked level is checked, so the switch applies while the ending is the
        // last level generated on the branch.
        var ending = branch.levelTracker[branch.levelTracker.Count - 1]?.GetLevel();
        if (ending == null || ending.levelName != "M5_Nest_Trough_Ending_01"
            || ending.region == null || !ending.region.name.Contains("_CampaignRuntimeCopy"))
        {
            return;
        }

        var region = ending.region;
        if (EndlessConfiguration.EndlessMode == null || EndlessConfiguration.EndlessMode.regions == null
            || EndlessConfiguration.EndlessMode.regions.Count == 0)
        {
            return;
        }

        if (!EndlessConfiguration.EndlessMode.regions.Contains(region))
        {
            return;
        }

        WorldLoader.instance.DeleteOtherBranches(branch.id);
        genParams.generator = EndlessConfiguration.EndlessMode;
        genParams.lastRegion = region;
        genParams.startRegion = null;
        genParams.forceResetGeneratorToGamemode = false;
    }
}
