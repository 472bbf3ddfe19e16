/*
 * Postfix on a level's region spawn that clears the last-level and paused-generation flags, only
 * for one nest ending level's runtime-copied nest region in endless mode.
 */
using HarmonyLib;
using UnityEngine;

namespace Bralarel.WelveRel
{
	[HarmonyPatch(typeof(M_Level), "OnSpawn")]
	public static class CampaignEndingSpawnPatch
	{
		private static void Postfix(M_Level __instance, M_Region r)
		{
			if (CL_GameManager.GetCurrentGamemode() != EndlessConfiguration.EndlessMode || __instance == null || __instance.levelName != "M5_Nest_Trough_Ending_01" || r == null || r.regionName != "nest" || !r.name.Contains("_CampaignRuntimeCopy"))
				return;

			// Clearing both flags lets generation continue past this ending level.
			__instance.lastLevel = false;
			__instance.pauseGeneration = false;
		}
	}
}
