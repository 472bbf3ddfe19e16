/*
 * Builds the chains of nodes. GeneratePath climbs from the start to the target height with
 * randomly picked main-path nodes, steering toward the map center in the upper two thirds, then
 * lays basic platforms toward the target's x and z until it is within 6 units. GenerateOffshoot
 * builds a short side branch that heads roughly sideways from a main-path exit. Both spawn the
 * current node, size the jump from its exit, clamp the landing inside maxRadius, and leave the
 * node picked in this step to be spawned in the next, so the first spawn is always a
 * BasicPlatform.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public partial class ProcGen
{
    protected virtual void GeneratePath(Vector3 start, Vector3 target, M_Level level)
    {
        Vector3 currentPos = start;
        PathNode currentEntryNode = new BasicPlatform();

        Vector2 mapCenter2D = new Vector2(start.x, start.z);

        // Height bands in thirds: with start 1.5 and target 401.5, the bands change at about 134.8
        // and 268.2.
        float layer1End = start.y + (target.y - start.y) / 3f;
        float layer2End = start.y + (target.y - start.y) * 2f / 3f;

        Vector2 layer3CornerDir = Vector2.zero;
        bool cornerCalculated = false;

        // Nodes are filtered by theme once per path.
        List<PathNode> pathNodesForTheme = mainPathNodes.Where(n => n.Theme == activeTheme).ToList();
        if (pathNodesForTheme.Count == 0) pathNodesForTheme = mainPathNodes;

        while (currentPos.y < target.y)
        {
            PathNode nextNode = GetRandomNode(pathNodesForTheme);

            Vector2 posXZ = new Vector2(currentPos.x, currentPos.z);
            // In the lowest third the horizontal direction is purely random.
            Vector2 randomBaseDir = UnityEngine.Random.insideUnitCircle.normalized;
            Vector2 finalDir2D = randomBaseDir;

            if (currentPos.y >= layer1End && currentPos.y < layer2End)
            {
                // In the middle third the pull is recomputed from each position, so the bias
                // always points at the center.
                Vector2 pullToCenter = (mapCenter2D - posXZ).normalized;
                finalDir2D = (finalDir2D + pullToCenter * centerBias).normalized;
            }

            else if (currentPos.y >= layer2End)
            {
                // In the top third the pull direction is fixed at the first step in this band, so
                // later steps lean along that one direction, even past the center.
                if (!cornerCalculated)
                {
                    layer3CornerDir = (mapCenter2D - posXZ).normalized;
                    cornerCalculated = true;
                }

                finalDir2D = (finalDir2D + layer3CornerDir * centerBias).normalized;
            }

            Vector3 currentDir3D = new Vector3(finalDir2D.x, 0f, finalDir2D.y);

            // Identity is kept when the direction is near zero, which LookRotation cannot use.
            Quaternion fullDirRot = Quaternion.identity;
            if (currentDir3D.sqrMagnitude > 0.001f)
            {
                fullDirRot = Quaternion.LookRotation(currentDir3D.normalized);
            }

            // The node picked in the previous step is spawned here; nextNode waits for the
            // following step.
            Vector3 exitPoint = currentEntryNode.SpawnAndGetExitPoint(currentPos, fullDirRot, level);

            if (UnityEngine.Random.value < offshootChance)
            {
                // An offshoot starts from this node's exit and runs off roughly sideways to the
                // current heading.
                GenerateOffshoot(exitPoint, currentDir3D.normalized, level);
            }

            // The jump uses the launch change the node recorded while spawning, so handhold boosts
            // lengthen or shorten it.
            Vector3 jumpOffset = GetBallisticJumpOffset(currentDir3D, currentEntryNode.GetLaunchVelocityAdjustment());

            Vector2 currentPos2D = new Vector2(exitPoint.x, exitPoint.z);
            Vector2 nextPos2D = currentPos2D + new Vector2(jumpOffset.x, jumpOffset.z);

            // A landing more than maxRadius from the center is pulled back onto that circle along
            // the same bearing.
            if (Vector2.Distance(nextPos2D, mapCenter2D) > maxRadius)
            {
                nextPos2D = mapCenter2D + (nextPos2D - mapCenter2D).normalized * maxRadius;
            }

            currentPos = new Vector3(nextPos2D.x, exitPoint.y + jumpOffset.y, nextPos2D.y);
            // Height is capped at the target, which also ends the climb loop.
            if (currentPos.y > target.y)
            {
                currentPos.y = target.y;
            }

            currentEntryNode = nextNode;
        }

        Vector2 target2D = new Vector2(target.x, target.z);
        // Approach phase: each basic platform aims straight at the target's x and z, with the
        // jump's rise aimed at the target height and capped at the jump's peak. The step length is
        // the smaller of the jump's horizontal reach and the remaining distance.
        while (Vector2.Distance(new Vector2(currentPos.x, currentPos.z), target2D) > 6f)
        {
            PathNode nextNode = new BasicPlatform();

            Vector2 posXZ = new Vector2(currentPos.x, currentPos.z);
            Vector2 dirTo2D = (target2D - posXZ).normalized;
            Vector3 dirTo3D = new Vector3(dirTo2D.x, 0f, dirTo2D.y);

            Quaternion fullDirRot = Quaternion.identity;
            if (dirTo3D.sqrMagnitude > 0.001f)
            {
                fullDirRot = Quaternion.LookRotation(dirTo3D.normalized);
            }

            Vector3 exitPoint = currentEntryNode.SpawnAndGetExitPoint(currentPos, fullDirRot, level);
            Vector3 jumpOffset = GetBallisticJumpOffset(dirTo3D, currentEntryNode.GetLaunchVelocityAdjustment(), target.y - exitPoint.y);

            Vector2 currentPos2D = new Vector2(exitPoint.x, exitPoint.z);
            float distToTarget = Vector2.Distance(currentPos2D, target2D);
            Vector2 nextPos2D = currentPos2D + dirTo2D * Mathf.Min(distToTarget, new Vector2(jumpOffset.x, jumpOffset.z).magnitude);
            
            if (Vector2.Distance(nextPos2D, mapCenter2D) > maxRadius)
            {
                nextPos2D = mapCenter2D + (nextPos2D - mapCenter2D).normalized * maxRadius;
            }

            currentPos = new Vector3(nextPos2D.x, exitPoint.y + jumpOffset.y, nextPos2D.y);

            currentEntryNode = nextNode;
        }

        // The last picked node is placed at the final position with no heading.
        currentEntryNode.SpawnAndGetExitPoint(currentPos, Quaternion.identity, level);
    }
    /// <summary>
    /// Side branch of 2 to 5 jumps (the upper bound 6 is excluded) in a fixed direction 60 to 120
    /// degrees left or right of the main heading, with a little jitter per step. It draws from the
    /// offshoot nodes and has no height target or center bias.
    /// </summary>
    protected virtual void GenerateOffshoot(Vector3 startPos, Vector3 mainDirection, M_Level level)
    {
        int offshootLength = UnityEngine.Random.Range(2, 6);
        Vector3 currentPos = startPos;

        PathNode currentEntryNode = new BasicPlatform();

        // Same center as the main path: the level's x and z, plus 9 on z, which matches the path
        // start.
        Vector2 mapCenter2D = new Vector2(level.transform.position.x, level.transform.position.z + 9f);

        List<PathNode> pathNodesForTheme = offshootNodes.Where(n => n.Theme == activeTheme).ToList();
        if (pathNodesForTheme.Count == 0) pathNodesForTheme = offshootNodes;

        Vector2 mainDir2D = new Vector2(mainDirection.x, mainDirection.z);
        if (mainDir2D.sqrMagnitude < 0.001f)
        {
            mainDir2D = UnityEngine.Random.insideUnitCircle.normalized;
        }
        else
        {
            mainDir2D.Normalize();
        }

        float offshootAngle = (UnityEngine.Random.Range(0, 2) == 0)
            ? UnityEngine.Random.Range(60f, 120f)
            : UnityEngine.Random.Range(-120f, -60f);

        // Rotating about z turns the 2D heading within the ground plane.
        Vector2 offshootDir2D = Quaternion.Euler(0f, 0f, offshootAngle) * mainDir2D;

        for (int i = 0; i < offshootLength; i++)
        {
            PathNode nextNode = GetRandomNode(pathNodesForTheme);
            // Jitter of up to 0.2 is added before normalizing, so each step bends by at most about
            // 11.5 degrees from the branch direction.
            Vector2 currentDir2D = (offshootDir2D + UnityEngine.Random.insideUnitCircle * 0.2f).normalized;
            Vector3 currentDir3D = new Vector3(currentDir2D.x, 0f, currentDir2D.y);

            Quaternion fullDirRot = Quaternion.identity;
            if (currentDir3D.sqrMagnitude > 0.001f)
            {
                fullDirRot = Quaternion.LookRotation(currentDir3D.normalized);
            }

            Vector3 exitPoint = currentEntryNode.SpawnAndGetExitPoint(currentPos, fullDirRot, level);
            Vector3 jumpOffset = GetBallisticJumpOffset(currentDir3D, currentEntryNode.GetLaunchVelocityAdjustment());

            Vector2 currentPos2D = new Vector2(exitPoint.x, exitPoint.z);
            Vector2 nextPos2D = currentPos2D + new Vector2(jumpOffset.x, jumpOffset.z);

            if (Vector2.Distance(nextPos2D, mapCenter2D) > maxRadius)
            {
                nextPos2D = mapCenter2D + (nextPos2D - mapCenter2D).normalized * maxRadius;
            }

            currentPos = new Vector3(nextPos2D.x, exitPoint.y + jumpOffset.y, nextPos2D.y);
            currentEntryNode = nextNode;
        }

        // The branch ends by spawning its last picked node with no heading.
        currentEntryNode.SpawnAndGetExitPoint(currentPos, Quaternion.identity, level);
    }
}
