using HarmonyLib;
using UnityEngine;

namespace Bralarel.WelveRel
{
    // When a From_Anywhere level spawns, this prefix re-aims that level's own entrance. It combines
    // the level's rotation with the exit of the level the player arrived from. That source level is
    // found in WorldLoader's branch trackers.
    [HarmonyPatch(typeof(M_Level), "OnSpawn")]
    public static class FromAnywhereOrientationPatch
    {
        static void Prefix(M_Level __instance)
        {
            // The prefix only runs for this level. All other levels spawn unchanged.
            if (__instance == null || __instance.levelName != "From_Anywhere")
                return;

            var loader = WorldLoader.instance;
            if (loader == null)
                return;

            // Try the current branch first, then the other tracked branches, newest first.
            if (TryOrientFromBranch(loader.currentBranch, __instance))
                return;

            if (loader.branchTracker == null)
                return;

            // Walks backwards so the newest tracked branch wins. The first branch that yields an
            // orientation ends the search.
            for (int i = loader.branchTracker.Count - 1; i >= 0; i--)
            {
                if (TryOrientFromBranch(loader.branchTracker[i], __instance))
                    return;
            }
        }

        static bool TryOrientFromBranch(WorldLoader.BranchInfo branch, M_Level level)
        {
            if (branch == null || branch.levelTracker == null || branch.levelTracker.Count == 0)
                return false;

            // Only the last entry in a branch's tracker is treated as the source level. A branch
            // whose newest level is this one is skipped, so an older branch gets tried.
            var previousLevel = branch.levelTracker[branch.levelTracker.Count - 1]?.GetLevel();
            if (previousLevel == null || previousLevel == level)
                return false;

            Transform previousExit = previousLevel.GetLevelExit();
            Transform ownEntrance = level.GetLevelEntrance();
            if (previousExit == null || ownEntrance == null)
                return false;

            // Composes the level's own rotation with the source exit's world rotation. The
            // entrance ends up facing the exit's direction as seen in this level's frame.
            ownEntrance.rotation = level.transform.rotation * previousExit.rotation;
            return true;
        }
    }
}
