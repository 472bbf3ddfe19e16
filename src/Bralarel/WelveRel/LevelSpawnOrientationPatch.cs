/*
 * Keeps Endless-mode levels facing the way the player arrives. Before a level's OnSpawn, the
 * current branch and then the tracked branches, newest first, are tried until one accepts the
 * level. The accepting branch rewrites the level's entrance rotation so its alignment to the
 * previous exit is yaw only. Before handholds load for a level under the world loader, the same
 * branch order is used to spot a route that doubles back against the previous exit and turn the
 * level half a turn about its entrance.
 */
using HarmonyLib;
using System;
using UnityEngine;

namespace Bralarel.WelveRel;

[HarmonyPatch(typeof(M_Level), nameof(M_Level.OnSpawn))]
public static class LevelSpawnOrientationPatch
{
    /// <summary>
    /// Returns true once the branch matches the level, rotated or not, which ends the caller's
    /// search. With an empty tracker, the branch's parent level serves as the previous level.
    /// </summary>
    private static bool TryCorrectFoldback(WorldLoader.BranchInfo branch, M_Level level)
    {
        if (branch == null)
        {
            return false;
        }

        var previousInfo = branch.levelTracker != null && branch.levelTracker.Count > 0
            ? branch.levelTracker[branch.levelTracker.Count - 1]
            : branch.parentLevel;
        M_Level previousLevel = previousInfo != null ? previousInfo.GetLevel() : null;
        // Because && binds tighter than ||, this passes when the previous level's name starts with
        // To_ or the new level's name starts with From_.
        if (previousLevel == null || previousLevel == level || string.IsNullOrEmpty(previousLevel.levelName)
            || !previousLevel.levelName.StartsWith("To_", StringComparison.OrdinalIgnoreCase)
            && (level == null || string.IsNullOrEmpty(level.levelName)
                || !level.levelName.StartsWith("From_", StringComparison.OrdinalIgnoreCase)))
        {
            return false;
        }

        var previousExit = previousLevel.GetLevelExit();
        var currentEntrance = level.GetLevelEntrance();
        var currentExit = level.GetLevelExit();
        // The entrance must lie within 0.5 units of the previous exit, a squared distance of 0.25.
        if (previousExit == null || currentEntrance == null || currentExit == null
            || (previousExit.position - currentEntrance.position).sqrMagnitude > 0.25f)
        {
            return false;
        }

        var exitOffset = currentExit.position - currentEntrance.position;
        if (exitOffset.sqrMagnitude < 0.0001f)
        {
            return true;
        }

        // A dot product that is not clearly negative means the route runs along or across the
        // previous exit's facing. For example, forward (0,0,1) and offset (0,0,20) give 20, so
        // nothing changes.
        var alignedDot = Vector3.Dot(exitOffset, previousExit.forward);
        if (alignedDot >= -0.01f)
        {
            return true;
        }

        // A half turn about up negates x and z. The level is turned only if that makes the route
        // point forward: offset (0,0,-20) becomes (0,0,20), giving 20.
        var reversedDot = Vector3.Dot(Quaternion.AngleAxis(180f, Vector3.up) * exitOffset, previousExit.forward);
        if (reversedDot <= 0.01f)
        {
            return true;
        }

        level.transform.RotateAround(currentEntrance.position, Vector3.up, 180f);
        currentEntrance.rotation = previousExit.rotation;
        return true;
    }

    private static void Prefix(M_Level __instance)
    {
        if (__instance == null || CL_GameManager.GetCurrentGamemode() != EndlessConfiguration.EndlessMode)
        {
            return;
        }

        var loader = WorldLoader.instance;
        if (loader == null)
        {
            return;
        }

        if (TryOrientFromBranch(loader.currentBranch, __instance))
        {
            return;
        }

        if (loader.branchTracker == null)
        {
            return;
        }

        for (var i = loader.branchTracker.Count - 1; i >= 0; i--)
        {
            if (TryOrientFromBranch(loader.branchTracker[i], __instance))
            {
                return;
            }
        }
    }

    private static bool TryOrientFromBranch(WorldLoader.BranchInfo branch, M_Level level)
    {
        if (branch == null || branch.levelTracker == null || branch.levelTracker.Count == 0)
        {
            return false;
        }

        var previousLevel = branch.levelTracker[branch.levelTracker.Count - 1]?.GetLevel();
        if (previousLevel == null || previousLevel == level || string.IsNullOrEmpty(previousLevel.levelName)
            || !previousLevel.levelName.StartsWith("To_", StringComparison.OrdinalIgnoreCase)
            && (string.IsNullOrEmpty(level.levelName) || !level.levelName.StartsWith("From_", StringComparison.OrdinalIgnoreCase)))
        {
            return false;
        }

        var previousExit = previousLevel.GetLevelExit();
        var currentEntrance = level.GetLevelEntrance();
        if (previousExit == null || currentEntrance == null)
        {
            return false;
        }

        // Setting the entrance to level rotation times exit rotation makes the product
        // previousExit * inverse(entrance) * level rotation the identity, so this level keeps its
        // current rotation.
        if (level.levelName == "From_Anywhere")
        {
            currentEntrance.rotation = level.transform.rotation * previousExit.rotation;
            return true;
        }

        var correction = previousExit.rotation * Quaternion.Inverse(currentEntrance.rotation) * level.transform.rotation;
        // A correction whose up axis stays within about 0.8 degrees of world up is treated as
        // already level and left alone.
        if (Vector3.Dot(correction * Vector3.up, Vector3.up) >= 0.9999f)
        {
            return true;
        }

        var projectedForward = Vector3.ProjectOnPlane(correction * Vector3.forward, Vector3.up);
        // A nearly vertical forward has no horizontal part, so the heading comes from the
        // projected right axis crossed with up; right (1,0,0) gives (0,0,1).
        if (projectedForward.sqrMagnitude < 0.0001f)
        {
            var projectedRight = Vector3.ProjectOnPlane(correction * Vector3.right, Vector3.up);
            projectedForward = Vector3.Cross(projectedRight, Vector3.up);
        }
        if (projectedForward.sqrMagnitude < 0.0001f)
        {
            return true;
        }

        var targetRotation = Quaternion.LookRotation(projectedForward.normalized, Vector3.up);
        // Putting this entrance into the correction product leaves exactly targetRotation, the
        // heading with its pitch and roll removed.
        currentEntrance.rotation = level.transform.rotation * Quaternion.Inverse(targetRotation) * previousExit.rotation;
        return true;
    }

    [HarmonyPatch(typeof(HandholdManager), nameof(HandholdManager.LoadHandholds))]
    private static class FoldbackPatch
    {
        private static void Prefix(GameObject g)
        {
            var loader = WorldLoader.instance;
            var level = g != null ? g.GetComponent<M_Level>() : null;
            if (loader == null || level == null || level.transform.parent != loader.transform
                || CL_GameManager.GetCurrentGamemode() != EndlessConfiguration.EndlessMode)
            {
                return;
            }

            if (LevelSpawnOrientationPatch.TryCorrectFoldback(loader.currentBranch, level))
            {
                return;
            }

            if (loader.branchTracker == null)
            {
                return;
            }

            for (var i = loader.branchTracker.Count - 1; i >= 0; i--)
            {
                if (LevelSpawnOrientationPatch.TryCorrectFoldback(loader.branchTracker[i], level))
                {
                    return;
                }
            }
        }
    }
}
