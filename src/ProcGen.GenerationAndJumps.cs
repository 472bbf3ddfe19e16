/*
 * Drives generation. StartGeneration makes sure the static node lists exist, picks a start just
 * above and ahead of the level origin and a target targetHeight above it, builds one path for each
 * draw from the path-count range, then places the win button at the target. Init fills the lists
 * once by reflection, GetRandomNode makes weighted picks from them, and GetBallisticJumpOffset
 * turns a launch speed and angle, plus any handhold boost, into the offset from one node's exit to
 * the next node's entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

public partial class ProcGen
{
    public virtual void StartGeneration(M_Level level)
    {
        if (!initialized) Init();

        // The start is 1.5 up and 9 along world z from the level origin; every path begins here,
        // and the offshoot code uses the same x and z as the map center.
        Vector3 startPos = level.transform.position + Vector3.up * 1.5f + Vector3.forward * 9f;
        Vector3 targetPos = startPos + Vector3.up * targetHeight;

        // The integer Range excludes its upper bound, hence maxPaths + 1.
        int pathCount = UnityEngine.Random.Range(minPaths, maxPaths + 1);

        for (int i = 0; i < pathCount; i++)
        {
            GeneratePath(startPos, targetPos, level);
        }

        CreateWinButton(targetPos, level);
    }

    public static void Init()
    {
        if (initialized) return;

        initialized = true;

        availableNodes.Clear();
        mainPathNodes.Clear();
        offshootNodes.Clear();

        // Every concrete PathNode subclass in this assembly is created once through its
        // parameterless constructor; OffshootOnly types go only to the offshoot list, the rest to
        // both lists.
        IEnumerable<Type> types = Assembly.GetExecutingAssembly().GetTypes()
            .Where(t => typeof(PathNode).IsAssignableFrom(t) && !t.IsAbstract && t != typeof(PathNode));

        foreach (Type type in types)
        {
            if (Activator.CreateInstance(type) is PathNode node)
            {
                availableNodes.Add(node);
                offshootNodes.Add(node);

                if (!node.OffshootOnly)
                {
                    mainPathNodes.Add(node);
                }
            }
        }
    }

    /// <summary>
    /// Static entry that runs StartGeneration on a new instance with the default field values.
    /// </summary>
    public static void Generate(M_Level level)
    {
        new ProcGen().StartGeneration(level);
    }

    /// <summary>
    /// Weighted pick that walks the running sum of weights until it reaches a uniform draw in [0,
    /// total]. With weights 2, 0.8 and 0.4 (total 3.2), a draw of 2.5 passes 2 and stops at 2.8,
    /// picking the second node. The final Last covers float rounding past the end; an empty list
    /// makes Last throw.
    /// </summary>
    private PathNode GetRandomNode(List<PathNode> nodes)
    {
        float totalWeight = nodes.Sum(n => n.Weight);
        float rndVal = UnityEngine.Random.Range(0f, totalWeight);
        float current = 0f;

        foreach (var node in nodes)
        {
            current += node.Weight;
            if (rndVal <= current)
            {
                return node;
            }
        }

        return nodes.Last();
    }

    protected virtual Vector3 GetBallisticJumpOffset(Vector3 direction, Vector3 launchVelocityAdjustment)
    {
        return GetBallisticJumpOffset(direction, launchVelocityAdjustment, float.NaN);
    }

    /// <summary>
    /// Sizes one jump. The launch is baseJumpForce at a random angle plus the handhold adjustment,
    /// and the rise is a random fraction of the peak height, or the target rise capped at the peak.
    /// Example: 12 at 85° gives about 1.05 horizontal and 11.95 up, so the peak is 7.28; a 0.7
    /// fraction rises 5.10, landing takes about 1.89 s, and the horizontal reach of about 1.97 is
    /// raised to the 3-unit minimum.
    /// </summary>
    protected virtual Vector3 GetBallisticJumpOffset(Vector3 direction, Vector3 launchVelocityAdjustment, float targetVerticalDistance)
    {
        float angleRad = UnityEngine.Random.Range(minJumpAngle, maxJumpAngle) * Mathf.Deg2Rad;

        Vector3 launchVelocity = direction.normalized * (baseJumpForce * Mathf.Cos(angleRad)) +
            Vector3.up * (baseJumpForce * Mathf.Sin(angleRad));

        Vector3 boostedVelocity = launchVelocity + launchVelocityAdjustment;

        float verticalVelocity = boostedVelocity.y;
        float maxPeakHeight = verticalVelocity * verticalVelocity / (2f * gravity);

        float allowedVerticalDistance;
        if (float.IsNaN(targetVerticalDistance))
        {
            allowedVerticalDistance = UnityEngine.Random.Range(minVerticalJumpFraction, maxVerticalJumpFraction) * maxPeakHeight;
        }
        else
        {
            allowedVerticalDistance = Mathf.Min(targetVerticalDistance, maxPeakHeight);
        }

        // Time is the later root of the height equation, so the landing happens at the allowed
        // height on the way down.
        float inside = verticalVelocity * verticalVelocity - 2f * gravity * allowedVerticalDistance;

        // A negative value means the rise is out of reach; clamping it to 0 lands at the time of
        // the apex.
        if (inside < 0f) inside = 0f;

        float time = (verticalVelocity + Mathf.Sqrt(inside)) / gravity;

        Vector3 horizontalVelocity = Vector3.ProjectOnPlane(boostedVelocity, Vector3.up);
        Vector3 horizontalOffset = horizontalVelocity * time;

        // Horizontal travel is never below 3 units; shorter travel is replaced by 3 units along
        // the requested direction, which drops any sideways part of a boost.
        if (horizontalOffset.magnitude < 3f)
        {
            horizontalOffset = direction.normalized * 3f;
        }

        return horizontalOffset + Vector3.up * allowedVerticalDistance;
    }
}
