/*
 * Keeps a target number of active remains around the player in endless mode, and removes remains
 * that belong to duct regions once the player leaves them. A single persistent instance polls
 * every half second. It follows the level the world loader reports and passes level changes
 * through SetCurrentLevel before refreshing the population. Two sets carry the duct state between
 * calls: a snapshot of the remains that existed when a duct was entered, and the remains counted
 * as duct-owned while inside it. Spawn points come from random ray bounces that start at the
 * player.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Bralarel.WelveRel
{
    public sealed class RemainsPopulationManager : MonoBehaviour
    {
        /// <summary>
        /// Cleared in OnDestroy so that GetOrCreate builds a fresh manager after this one is
        /// destroyed.
        /// </summary>
        private static RemainsPopulationManager instance;
        private M_Level currentLevel;
        private float nextPopulationCheck;
        /// <summary>
        /// Remains treated as duct-owned; they are left out of the population count and destroyed
        /// on leaving the duct.
        /// </summary>
        private readonly HashSet<DEN_Remains_Active> ductRemains = new HashSet<DEN_Remains_Active>();
        /// <summary>
        /// Remains that already existed when a duct was entered, so they are not later mistaken for
        /// ones that appeared inside it.
        /// </summary>
        private readonly HashSet<DEN_Remains_Active> presentAtDuctEntry = new HashSet<DEN_Remains_Active>();

        /// <summary>
        /// Returns the existing instance, or creates a GameObject that survives scene loads and
        /// attaches the manager to it.
        /// </summary>
        public static RemainsPopulationManager GetOrCreate()
        {
            if (instance != null)
                return instance;

            GameObject managerObject = new GameObject("RemainsPopulationManager");
            DontDestroyOnLoad(managerObject);
            instance = managerObject.AddComponent<RemainsPopulationManager>();
            return instance;
        }

        /// <summary>
        /// Acts only when the duct state changes between the old and new level; moving between two
        /// duct levels or two non-duct levels leaves both sets untouched.
        /// </summary>
        public void SetCurrentLevel(M_Level level)
        {
            bool wasDuctLevel = IsDuctLevel(currentLevel);
            bool isDuctLevel = IsDuctLevel(level);

            if (wasDuctLevel && !isDuctLevel)
            {
                // Runs a final scan before destroying, so remains that appeared since the last
                // half-second check are also removed.
                TrackDuctRemains();

                foreach (DEN_Remains_Active remains in ductRemains)
                {
                    if (remains != null)
                        Destroy(remains.gameObject);
                }

                ductRemains.Clear();
                presentAtDuctEntry.Clear();
            }
            else if (!wasDuctLevel && isDuctLevel)
            {
                // Snapshots the remains present on entry; TrackDuctRemains treats anything outside
                // this snapshot as duct-owned.
                presentAtDuctEntry.Clear();

                if (GameEntity.entities != null)
                {
                    foreach (GameEntity entity in GameEntity.entities)
                    {
                        if (entity is DEN_Remains_Active remains && remains != null)
                            presentAtDuctEntry.Add(remains);
                    }
                }
            }

            currentLevel = level;
            RefreshPopulation();
        }

        /// <summary>
        /// Throttled to one check per 0.5 seconds of game time.
        /// </summary>
        private void Update()
        {
            if (Time.time < nextPopulationCheck)
                return;

            nextPopulationCheck = Time.time + 0.5f;

            // Outside endless mode all duct state is dropped, so returning to endless starts again
            // with no current level.
            if (CL_GameManager.GetCurrentGamemode() != EndlessConfiguration.EndlessMode)
            {
                currentLevel = null;
                ductRemains.Clear();
                presentAtDuctEntry.Clear();
                return;
            }

            WorldLoader worldLoader = WorldLoader.instance;
            WorldLoader.LevelInfo currentLevelInfo = worldLoader != null
                ? worldLoader.GetCurrentLevel()
                : null;

            M_Level level = currentLevelInfo != null ? currentLevelInfo.GetLevel() : null;

            // A null level keeps the previous current level and only refreshes it.
            if (level != null && level != currentLevel)
                SetCurrentLevel(level);
            else
                RefreshPopulation();
        }

        /// <summary>
        /// In a non-duct level, trims the farthest remains down to the target and spawns at most
        /// three new ones per call. With target 5 and 8 existing, the three farthest are destroyed;
        /// with target 5 and 1 existing, three are spawned now and one on a later check.
        /// </summary>
        private void RefreshPopulation()
        {
            if (currentLevel == null || CL_GameManager.GetCurrentGamemode() != EndlessConfiguration.EndlessMode)
                return;

            // Inside a duct only tracking happens; nothing is culled or spawned.
            if (IsDuctLevel(currentLevel))
            {
                TrackDuctRemains();
                return;
            }

            ENT_Player player = ENT_Player.GetPlayer();
            if (player == null)
                return;

            int targetPopulation = EndlessConfiguration.GetRemainsPopulationForLevel(currentLevel);
            var existingRemains = new List<DEN_Remains_Active>();

            if (GameEntity.entities != null)
            {
                foreach (GameEntity entity in GameEntity.entities)
                {
                    if (!(entity is DEN_Remains_Active remains) || remains == null)
                        continue;

                    // Duct-owned or duct-placed remains don't count toward the target and are
                    // never culled here.
                    if (!ductRemains.Contains(remains) && !IsDuctOrigin(remains))
                        existingRemains.Add(remains);
                }
            }

            // Sorts by descending squared distance to the player, so the farthest remains come
            // first and are the first to be destroyed.
            existingRemains.Sort((left, right) => Vector3.SqrMagnitude(right.transform.position - player.transform.position)
                .CompareTo(Vector3.SqrMagnitude(left.transform.position - player.transform.position)));

            for (int i = 0; i < existingRemains.Count - targetPopulation; i++)
                Destroy(existingRemains[i].gameObject);

            if (!currentLevel.gameObject.activeInHierarchy)
                return;

            // When there was an excess, the list count is still above the target, so this is
            // negative and nothing is spawned.
            int remainingSlots = Mathf.Min(3, targetPopulation - existingRemains.Count);
            if (remainingSlots <= 0)
                return;

            GameObject template = CL_AssetManager.GetAssetGameObject("Denizen_Remains_Active", "");
            if (template == null || template.GetComponent<DEN_Remains_Active>() == null)
                return;

            for (int spawnIndex = 0; spawnIndex < remainingSlots; spawnIndex++)
            {
                // Stops the whole batch at the first failed search rather than trying the
                // remaining slots.
                if (!TryFindSpawnPosition(currentLevel, player.transform.position, out Vector3 spawnPosition))
                    return;

                Instantiate(template, spawnPosition, Quaternion.identity, currentLevel.transform);
            }
        }

        /// <summary>
        /// Adds remains that lie in a duct level or that appeared after the duct was entered; the
        /// set only grows until SetCurrentLevel clears it.
        /// </summary>
        private void TrackDuctRemains()
        {
            if (GameEntity.entities == null)
                return;

            foreach (GameEntity entity in GameEntity.entities)
            {
                if (!(entity is DEN_Remains_Active remains) || remains == null)
                    continue;

                if (IsDuctOrigin(remains) || !presentAtDuctEntry.Contains(remains))
                    ductRemains.Add(remains);
            }
        }

        private static bool IsDuctLevel(M_Level level)
        {
            return level != null && EndlessConfiguration.GetLogicalRegionName(level) == "Duct";
        }

        /// <summary>
        /// Uses the parent level when there is one; otherwise tests the position against the local
        /// bounds of every duct level in the current branch.
        /// </summary>
        private static bool IsDuctOrigin(DEN_Remains_Active remains)
        {
            M_Level ownerLevel = remains.GetComponentInParent<M_Level>();
            if (ownerLevel != null)
                return IsDuctLevel(ownerLevel);

            WorldLoader worldLoader = WorldLoader.instance;
            WorldLoader.BranchInfo branch = worldLoader != null ? worldLoader.GetCurrentBranch() : null;

            if (branch == null || branch.levelTracker == null)
                return false;

            foreach (WorldLoader.LevelInfo levelInfo in branch.levelTracker)
            {
                M_Level level = levelInfo != null ? levelInfo.GetLevel() : null;
                if (IsDuctLevel(level) &&
                    level.GetLocalBounds().Contains(level.transform.InverseTransformPoint(remains.transform.position)))
                {
                    return true;
                }
            }

            return false;
        }
        /// <summary>
        /// Makes 12 attempts of up to 6 bounces each, starting 1.5 units above the player. A point
        /// is accepted from the third bounce on if it is at least 12 units from the player, inside
        /// the level's local bounds and at least 0.75 units from any collider.
        /// </summary>
        private static bool TryFindSpawnPosition(M_Level level, Vector3 playerPosition, out Vector3 position)
        {
            Bounds bounds = level.GetLocalBounds();

            const float MinimumPlayerDistance = 12f;
            const float MinimumSurfaceDistance = 0.75f;
            const float SurfaceOffset = 1.5f;
            const float CaveProbeDistance = 24f;
            const float MaximumBounceDistance = 12f;

            for (int attempt = 0; attempt < 12; attempt++)
            {
                Vector3 probeOrigin = playerPosition + (Vector3.up * 1.5f);
                Vector3 probeDirection = Random.onUnitSphere;

                for (int bounceIndex = 0; bounceIndex < 6; bounceIndex++)
                {
                    if (Physics.Raycast(
                        probeOrigin,
                        probeDirection,
                        out RaycastHit hit,
                        CaveProbeDistance,
                        Physics.DefaultRaycastLayers,
                        QueryTriggerInteraction.Ignore))
                    {
                        // Hitting the player's own collider steps 2 units past it with a new
                        // direction; the continue uses up this bounce without testing a candidate.
                        if (hit.collider.GetComponentInParent<ENT_Player>() != null)
                        {
                            probeOrigin += probeDirection * 2f;
                            probeDirection = Random.onUnitSphere;
                            continue;
                        }

                        probeOrigin = hit.point + (hit.normal * SurfaceOffset);
                        // Mirrors the ray off the surface and adds noise, so the walk spreads
                        // through open space instead of running along the walls.
                        probeDirection = Vector3.Reflect(probeDirection, hit.normal) + (Random.onUnitSphere * 0.8f);
                    }
                    else
                    {
                        // A miss moves the full 12 units along the ray and bends the direction
                        // randomly.
                        probeOrigin += probeDirection * MaximumBounceDistance;
                        probeDirection += Random.onUnitSphere;
                    }

                    // The added noise can nearly cancel the direction; a new random one avoids
                    // normalizing a near-zero vector.
                    if (probeDirection.sqrMagnitude < 0.0001f)
                        probeDirection = Random.onUnitSphere;

                    probeDirection.Normalize();

                    bool isCandidate = bounceIndex >= 2 &&
                        !((probeOrigin - playerPosition).sqrMagnitude < MinimumPlayerDistance * MinimumPlayerDistance) &&
                        bounds.Contains(level.transform.InverseTransformPoint(probeOrigin));

                    bool rejected = !isCandidate ||
                        Physics.CheckSphere(
                            probeOrigin,
                            MinimumSurfaceDistance,
                            Physics.DefaultRaycastLayers,
                            QueryTriggerInteraction.Ignore);

                    if (rejected)
                        continue;

                    position = probeOrigin;
                    return true;
                }
            }

            // Reached only after all 72 probe steps fail; the caller must check the return value
            // before using position.
            position = Vector3.zero;
            return false;
        }

        private void OnDestroy()
        {
            if (instance == this)
                instance = null;
        }
    }
}
