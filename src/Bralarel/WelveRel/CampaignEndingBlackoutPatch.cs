/*
 * In Endless mode, skips the game's cut-to-black when the controller sits under the runtime
 * campaign copy of the nest trough ending level; every other call runs the original.
 */
using HarmonyLib;

namespace Bralarel.WelveRel;

[HarmonyPatch(typeof(UT_GameStateController), nameof(UT_GameStateController.CutToBlack))]
public static class CampaignEndingBlackoutPatch
{
    private static bool Prefix(UT_GameStateController __instance)
    {
        if (CL_GameManager.GetCurrentGamemode() != EndlessConfiguration.EndlessMode || __instance == null)
        {
            return true;
        }

        var ending = __instance.GetComponentInParent<M_Level>();
        return ending == null || ending.levelName != "M5_Nest_Trough_Ending_01"
            || ending.region == null || !ending.region.name.Contains("_CampaignRuntimeCopy");
    }
}
