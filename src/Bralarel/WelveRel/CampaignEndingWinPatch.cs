/*
 * Replaces the win sequence of the runtime campaign copy of the nest trough ending, in Endless
 * mode, with a move onward into the generated world. The prefix blocks the original Win and starts
 * a coroutine on the world loader. The coroutine lets the ending keep generating, then polls each
 * frame for a later From_Anywhere level, teleports the player there and makes it current. The
 * shared pendingEnding field stops repeated Win calls from starting a second coroutine for the
 * same ending.
 */
namespace Bralarel.WelveRel;
using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;

[HarmonyPatch(typeof(UT_GameStateController), nameof(UT_GameStateController.Win))]
public static class CampaignEndingWinPatch
{
    /// <summary>
    /// Ending whose exit coroutine has started. It is cleared only when the coroutine gives up, so
    /// after a successful exit, later Win calls on that ending are swallowed without restarting it.
    /// </summary>
    private static M_Level pendingEnding;

    private static bool Prefix(UT_GameStateController __instance)
    {
        if (CL_GameManager.GetCurrentGamemode() != EndlessConfiguration.EndlessMode || __instance == null)
        {
            return true;
        }

        M_Level ending = __instance.GetComponentInParent<M_Level>();
        if (ending == null || ending.levelName != "M5_Nest_Trough_Ending_01"
            || ending.region == null || ending.region.regionName != "nest"
            || !ending.region.name.Contains("_CampaignRuntimeCopy"))
        {
            return true;
        }

        var loader = WorldLoader.instance;
        if (loader != null && pendingEnding != ending)
        {
            pendingEnding = ending;
            loader.StartCoroutine(ExitCampaignEnding(loader, ending));
        }
        // Returns false even when no loader exists, so the original Win never runs for this
        // ending.
        return false;
    }

    private static IEnumerator ExitCampaignEnding(WorldLoader loader, M_Level ending)
    {
        var branch = loader.GetBranchOfLevel(ending);
        if (branch == null || branch.levelTracker == null)
        {
            pendingEnding = null;
            yield break;
        }

        ending.ContinueGeneration();
        // Uses real time, so the 30 second limit still runs out while the time scale is zero.
        var deadline = UnityEngine.Time.realtimeSinceStartup + 30f;
        while (loader == WorldLoader.instance
            && CL_GameManager.GetCurrentGamemode() == EndlessConfiguration.EndlessMode
            && UnityEngine.Time.realtimeSinceStartup < deadline)
        {
            var endingIndex = branch.levelTracker.FindIndex(info => info != null && info.GetLevel() == ending);
            // An ending not yet found gives index -1, which ends this loop at once and waits for
            // the next frame.
            for (var i = endingIndex + 1; endingIndex >= 0 && i < branch.levelTracker.Count; i++)
            {
                var exit = branch.levelTracker[i]?.GetLevel();
                if (exit == null || exit.levelName != "From_Anywhere")
                {
                    continue;
                }

                var player = ENT_Player.GetPlayer();
                if (player != null)
                {
                    exit.gameObject.SetActive(true);
                    var spawn = exit.GetSpawnPositionTransform();
                    player.Teleport(exit.GetSpawnPosition(), spawn.rotation, false);
                    player.SetPlayerRotation(new UnityEngine.Vector3(0f, spawn.rotation.eulerAngles.y, 0f));
                    exit.SetAsCurrentLevel();
                }
                yield break;
            }
            yield return null;
        }

        UnityEngine.Debug.LogWarning("Custom Endless campaign ending could not find From_Anywhere");
        pendingEnding = null;
    }
}
