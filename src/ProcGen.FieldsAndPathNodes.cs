/*
 * Builds the tunable settings, the shared node lists and a set of path-node types for a procedural
 * climb. Each node spawns one piece of cube geometry, a creature or a configured handhold at a
 * position and heading, and returns the exit point where the next jump starts.
 * SpawnAndGetExitPoint clears the node's recorded launch change, calls Spawn, then passes the
 * result through GetExitPoint. Handhold nodes add to that launch change through
 * RecordHandholdLaunchVelocity, so the jump calculation can allow for their boosts. Prefabs come
 * from GetPrefab, which searches the level, then the "Assets" level, then the shared object cache.
 */
using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using UnityEngine;
using HarmonyLib;
using static Bralarel.WelveRel.EndlessConfiguration;
using Bralarel.WelveRel;
using UnityEngine.Events;
using UnityEngine.UI;
using Unity.VisualScripting;

public partial class ProcGen
{
    /// <summary>
    /// Height in world units that every path climbs above its start; StartGeneration also puts the
    /// win platform this far up.
    /// </summary>
    public int targetHeight = 400;
    /// <summary>
    /// Inclusive bounds on how many independent paths StartGeneration builds from the same start;
    /// with 1 and 2 it builds one or two.
    /// </summary>
    public int minPaths = 1;
    public int maxPaths = 2;
    /// <summary>
    /// Weight of the pull toward the map center that is blended into each step's random unit
    /// direction in the middle and top thirds; at 0.01 the pull barely turns the heading.
    /// </summary>
    public float centerBias = 0.01f;
    /// <summary>
    /// Chance, checked once per main-path node, that an offshoot branches from that node's exit
    /// point.
    /// </summary>
    public float offshootChance = 0.3f;
    /// <summary>
    /// Horizontal radius around the path start; a landing point farther out is pulled back onto
    /// this circle.
    /// </summary>
    public float maxRadius = 100f;
    /// <summary>
    /// Paths draw only nodes whose Theme equals this value, and fall back to the whole list when
    /// none match.
    /// </summary>
    public string activeTheme = "generic";
    /// <summary>
    /// Launch speed that GetBallisticJumpOffset uses with gravity to size each jump.
    /// </summary>
    public float baseJumpForce = 12f;
    public float gravity = 9.81f;
    /// <summary>
    /// Launch angles in degrees above the horizontal; 85 to 90 keeps jumps nearly vertical, so most
    /// horizontal reach comes from handhold boosts or the 3-unit minimum.
    /// </summary>
    public float minJumpAngle = 85f;
    public float maxJumpAngle = 90f;
    /// <summary>
    /// When no target rise is given, a jump rises by a random fraction between these two of the
    /// peak height its launch speed can reach.
    /// </summary>
    public float minVerticalJumpFraction = 0.55f;
    public float maxVerticalJumpFraction = 0.85f;
    /// <summary>
    /// Node lists filled once by Init and shared by every ProcGen instance; each list holds one
    /// instance per node type, so those instances are reused by all paths and offshoots.
    /// </summary>
    private static List<PathNode> availableNodes = new List<PathNode>();
    private static List<PathNode> mainPathNodes = new List<PathNode>();
    private static List<PathNode> offshootNodes = new List<PathNode>();
    /// <summary>
    /// Set by Init so that later StartGeneration calls skip the reflection scan.
    /// </summary>
    private static bool initialized = false;
    /// <summary>
    /// Shader color properties the mesh tint helper writes on every renderer, so one call covers
    /// shaders that name their tint differently.
    /// </summary>
    private static readonly string[] ColorPropertyNames = new string[]
    {
        "_Color",
        "_BaseColor",
        "_TintColor",
        "_EmissionColor",
        "_SpecColor",
        "_MainColor",
        "_UnlitColor",
        "_FaceColor",
        "_OutlineColor",
        "_GlowColor",
        "_DetailColor"
    };

    /// <summary>
    /// Base for one kind of path piece. Subclasses override the weight used by GetRandomNode, the
    /// OffshootOnly flag that keeps them out of main paths, and Spawn, which builds the piece and
    /// returns where the player leaves it.
    /// </summary>
    public abstract class PathNode
    {
        /// <summary>
        /// Extra launch velocity from the handholds this instance spawned most recently. It is
        /// cleared at the start of each SpawnAndGetExitPoint and read afterwards through
        /// GetLaunchVelocityAdjustment. Because node instances are shared, it holds the result of
        /// whichever spawn on this instance ran last.
        /// </summary>
        private Vector3 launchVelocityAdjustment;

        public virtual string Theme { get; } = "generic";
        public virtual bool OffshootOnly { get; } = false;
        /// <summary>
        /// Relative chance in GetRandomNode: BasicPlatform at 2 is picked five times as often as a
        /// node of weight 0.4.
        /// </summary>
        public virtual float Weight { get; } = 1f;
        /// <summary>
        /// Distance ranges read by GetNextHorizontalDistance and GetNextVerticalDistance; negative
        /// vertical values, as on AirBarnacle, mean a drop.
        /// </summary>
        public virtual float MinHorizontalDistance { get; } = 3f;
        public virtual float MaxHorizontalDistance { get; } = 6f;
        public virtual float MinVerticalDistance { get; } = 3f;
        public virtual float MaxVerticalDistance { get; } = 6f;
        public virtual float NextHorizontalMultiplier { get; } = 1f;
        public virtual float NextVerticalMultiplier { get; } = 1f;
        /// <summary>
        /// Builds the piece at position, facing rotation, under the level and returns its exit
        /// point; returning position unchanged means the player leaves from where the piece starts.
        /// </summary>
        public abstract Vector3 Spawn(Vector3 position, Quaternion rotation, M_Level level);

        /// <summary>
        /// Draws uniformly between the minimum and maximum, then scales the draw; BasicPlatform
        /// yields 4 to 7 times a multiplier of 1.
        /// </summary>
        public virtual float GetNextHorizontalDistance()
        {
            return UnityEngine.Random.Range(MinHorizontalDistance, MaxHorizontalDistance) * NextHorizontalMultiplier;
        }

        public virtual float GetNextVerticalDistance()
        {
            return UnityEngine.Random.Range(MinVerticalDistance, MaxVerticalDistance) * NextVerticalMultiplier;
        }

        /// <summary>
        /// Hook for subclasses to move the exit point after spawning; the base returns Spawn's
        /// result unchanged.
        /// </summary>
        public virtual Vector3 GetExitPoint(Vector3 position, Quaternion rotation, Vector3 spawnedExitPoint)
        {
            return spawnedExitPoint;
        }

        /// <summary>
        /// Entry point the generator calls. It clears the launch adjustment first, so recordings
        /// from an earlier spawn of this shared instance don't carry over, then spawns the piece
        /// and resolves the exit point.
        /// </summary>
        public Vector3 SpawnAndGetExitPoint(Vector3 position, Quaternion rotation, M_Level level)
        {
            launchVelocityAdjustment = Vector3.zero;
            return GetExitPoint(position, rotation, Spawn(position, rotation, level));
        }

        public Vector3 GetLaunchVelocityAdjustment()
        {
            return launchVelocityAdjustment;
        }

        /// <summary>
        /// Adds the extra launch velocity a handhold gives, so the ballistic jump from this node
        /// can be sized with it. Calls accumulate until the next SpawnAndGetExitPoint, so a node
        /// that spawns several handholds records their sum.
        /// </summary>
        protected void RecordHandholdLaunchVelocity(CL_Handhold handhold, Quaternion rotation, float baseJumpForce)
        {
            if (handhold == null) return;

            // jumpMult scales the plain jump, so only the part above or below 1 counts: with base
            // 14 and jumpMult 0.3 this adds 14 × (0.3 − 1) = −9.8 upward.
            launchVelocityAdjustment += Vector3.up * baseJumpForce * (handhold.jumpMult - 1f);

            // Without a module list, only the jumpMult term is kept.
            if (handhold.modules == null) return;

            foreach (HandholdModule module in handhold.modules)
            {
                // Only enabled jump-boost modules add velocity; other module types and disabled
                // boosts are skipped.
                HandholdModule_JumpBoost jumpBoost = module as HandholdModule_JumpBoost;
                if (jumpBoost == null || !jumpBoost.enabled)
                {
                    continue;
                }

                // boostInLookDir blends from straight up at 0 to the node's forward heading at 1;
                // at 0.5 the boost points halfway between them.
                Vector3 direction = Vector3.Lerp(Vector3.up, rotation * Vector3.forward, jumpBoost.boostInLookDir);
                // The boost value is divided by 10 before it becomes velocity, so a jumpBoost of
                // 30 adds 3 units along the blended direction.
                launchVelocityAdjustment += direction * (jumpBoost.jumpBoost / 10f);
            }
        }

        /// <summary>
        /// Finds a prefab by name: first under the given level's hierarchy, then under the level
        /// loaded as "Assets", then in the shared object cache. With a null level the first search
        /// is skipped. When the searches find nothing, it returns whatever the cache yields, which
        /// may be null.
        /// </summary>
        public static GameObject GetPrefab(string name, M_Level level = null)
        {
            M_Level itemBase = level;
            if (level != null)
            {
                GameObject foundItem = EndlessConfiguration.M_Level_OnLevelActivate_Items_Patch.FindChildByName(itemBase.gameObject.transform, name, true);
                if (foundItem != null) return foundItem;

                // The name is not under the level itself, so the "Assets" level is searched next.
                itemBase = CustomLevelRegistry.Load("Assets");
                foundItem = EndlessConfiguration.M_Level_OnLevelActivate_Items_Patch.FindChildByName(itemBase.gameObject.transform, name, true);
                if (foundItem != null) return foundItem;
            }
            else
            {
                itemBase = CustomLevelRegistry.Load("Assets");
                GameObject foundItem = EndlessConfiguration.M_Level_OnLevelActivate_Items_Patch.FindChildByName(itemBase.gameObject.transform, name, true);
                if (foundItem != null) return foundItem;
            }

            // Last resort when neither hierarchy holds a child with that name.
            return Bralarel.WelveRel.EndlessConfiguration.GetCachedObject<GameObject>(name);
        }
    }

    /// <summary>
    /// Two tall columns of five cubes each, with the cubes ten units apart: one column at the
    /// entry, and a second five units ahead and higher, so the exit is far above the entry.
    /// </summary>
    public class DoubleLadder : PathNode
    {
        public override float Weight => 0.4f;
        public override float MinHorizontalDistance => 4f;
        public override float MaxHorizontalDistance => 8f;
        public override float MinVerticalDistance => 5f;
        public override float MaxVerticalDistance => 10f;

        public override Vector3 Spawn(Vector3 position, Quaternion rotation, M_Level level)
        {
            GameObject cubePrefab = PathNode.GetPrefab("Cube", level);
            if (cubePrefab == null) return position;

            // At scale 10 the five cubes sit at local heights −24.5 to 15.5, so the 24-unit lift
            // puts the lowest cube half a unit below the entry and the top cube 39.5 above it. The
            // same centering formula also shifts the cubes 4.5 units back on the local x and z
            // axes.
            GameObject leftLadder = SpawnVoxelPlatform(position, rotation, new Vector3Int(1, 5, 1), cubePrefab, level.transform, 10f);
            leftLadder.transform.position += Vector3.up * 24f;

            // The second column starts five units ahead along the heading and ten up, then is
            // lifted 20 more, for 30 in all before centering.
            Vector3 rightPos = position + rotation * Vector3.forward * 5f + Vector3.up * 10f;
            GameObject rightLadder = SpawnVoxelPlatform(rightPos, rotation, new Vector3Int(1, 5, 1), cubePrefab, level.transform, 10f);
            rightLadder.transform.position += Vector3.up * 20f;

            // The exit is the top (last) cube of the second column, 45.5 units above the entry.
            return rightLadder.transform.GetChild(4).position;
        }
    }

    /// <summary>
    /// Rare (weight 0.1) yellow handhold tuned for a big forward launch: the plain jump is cut to a
    /// tenth, and the jump boost is made ten times stronger and aimed fully along the heading.
    /// </summary>
    public class SuperLaunchHandhold : PathNode
    {
        public override float Weight => 0.1f;
        public override float MinHorizontalDistance => 20f;
        public override float MaxHorizontalDistance => 32f;
        public override float MinVerticalDistance => 10f;
        public override float MaxVerticalDistance => 20f;

        public override Vector3 Spawn(Vector3 position, Quaternion rotation, M_Level level)
        {
            // The handhold is a copy of a cached item prefab; when the cache has none, nothing
            // spawns and the entry point is returned.
            GameObject origHandholdPrefab = Bralarel.WelveRel.EndlessConfiguration.GetCachedObject<GameObject>("Item_Artifact_Remote_Handhold");

            if (origHandholdPrefab != null)
            {
                GameObject handhold = UnityEngine.Object.Instantiate(origHandholdPrefab, position, rotation, level.transform);

                // The self-destruct component on the copy is turned off.
                var destroyer = handhold.GetComponent<UT_DestroyAfterTime>();
                if (destroyer != null) destroyer.enabled = false;

                var timer = handhold.GetComponent<UT_Timer>();
                if (timer != null)
                {
                    // The timer's end event fires once at spawn and the timer is then disabled, so
                    // the end event's effect happens immediately instead of after the timer runs.
                    timer.endEvent.Invoke();
                    timer.enabled = false;
                }

                foreach (var ps in handhold.GetComponentsInChildren<ParticleSystem>())
                {
                    ProcGen.SetTheFuckingColorOfThisParticleSystem(ps, Color.yellow, true);
                }
                ProcGen.SetTheFuckingColorOfThisMesh(handhold, Color.yellow, true);

                CL_Handhold handholdComponent = handhold.GetComponent<CL_Handhold>();
                if (handholdComponent != null)
                {
                    // RecordHandholdLaunchVelocity later turns jumpMult 0.1 into 14 × (0.1 − 1) =
                    // −12.6 upward.
                    handholdComponent.jumpMult = 0.1f;
                    handholdComponent.velocityMult = 2.5f;

                    // Find returns the first jump-boost module in the list, or null when there is
                    // none.
                    HandholdModule_JumpBoost jumpBoost = handholdComponent.modules.Find((HandholdModule module) => module is HandholdModule_JumpBoost) as HandholdModule_JumpBoost;
                    if (jumpBoost != null)
                    {
                        jumpBoost.boostInLookDir = 1f;
                        jumpBoost.fovAdjust *= 8f;
                        jumpBoost.doubleHandBoost = true;
                        // The boost is multiplied by 10 here and divided by 10 in
                        // RecordHandholdLaunchVelocity, so the recorded forward velocity equals
                        // the prefab's original jumpBoost value.
                        jumpBoost.jumpBoost *= 10f;
                    }

                    // Recorded after the tuning above, so the jump calculation sees the modified
                    // jumpMult and boost; a base of 14 is passed here, not the baseJumpForce
                    // field.
                    RecordHandholdLaunchVelocity(handholdComponent, rotation, 14f);
                }

                // Leaves the handhold inactive under a new activator object.
                AddProximityActivator(handhold);
            }

            // The exit is the handhold's own position.
            return position;
        }
    }

    /// <summary>
    /// A run of cube walls that alternate left and right of the heading, ending a fixed distance
    /// ahead at the same height.
    /// </summary>
    public class StaggeredWallRunThing : PathNode
    {
        public override float Weight => 0.2f;
        public override float MinHorizontalDistance => 8f;
        public override float MaxHorizontalDistance => 14f;
        public override float MinVerticalDistance => 0f;
        public override float MaxVerticalDistance => 4f;

        public override Vector3 Spawn(Vector3 position, Quaternion rotation, M_Level level)
        {
            GameObject cubePrefab = PathNode.GetPrefab("Cube", level);
            if (cubePrefab == null) return position;

            Vector3 currentPos = position;
            // The integer Range excludes its upper bound, so this gives 3 to 5 walls.
            int wallCount = UnityEngine.Random.Range(3, 6);

            for (int i = 0; i < wallCount; i++)
            {
                // Even-numbered walls go 3.5 to the left and odd ones 3.5 to the right, each 4.5
                // further along the heading; every wall is 1 cube wide, 4 tall and 4 deep.
                float xOffset = (i % 2 == 0) ? -3.5f : 3.5f;
                Vector3 wallPos = currentPos + rotation * new Vector3(xOffset, 0f, i * 4.5f);
                SpawnVoxelPlatform(wallPos, rotation, new Vector3Int(1, 4, 4), cubePrefab, level.transform);
            }

            // The exit is one spacing past the last wall: with 4 walls the last sits 13.5 ahead
            // and the exit 18 ahead, level with the entry.
            return currentPos + rotation * Vector3.forward * (wallCount * 4.5f);
        }
    }

    /// <summary>
    /// A winding climb of single cubes, each placed relative to the one before.
    /// </summary>
    public class Stairs : PathNode
    {
        public override float Weight => 0.8f;
        public override float MinHorizontalDistance => 2f;
        public override float MaxHorizontalDistance => 5f;
        public override float MinVerticalDistance => 3f;
        public override float MaxVerticalDistance => 8f;

        public override Vector3 Spawn(Vector3 position, Quaternion rotation, M_Level level)
        {
            GameObject cubePrefab = PathNode.GetPrefab("Cube", level);
            if (cubePrefab == null) return position;

            Vector3 currentPos = position;
            // 4 to 6 steps, since the upper bound is excluded.
            int stepCount = UnityEngine.Random.Range(4, 7);

            for (int i = 0; i < stepCount; i++)
            {
                // Each step turns up to 30 degrees either way from the node's base heading, not
                // from the previous step, so the stairs wobble but keep their overall direction.
                float turnAngle = UnityEngine.Random.Range(-30f, 30f);
                Quaternion stepRot = rotation * Quaternion.Euler(0, turnAngle, 0);

                // Each step moves 2 to 4 along its turned heading and 2.5 to 4 up; five steps
                // averaging 3.25 up end about 16 units above the entry.
                Vector3 offset = stepRot * Vector3.forward * UnityEngine.Random.Range(2f, 4f) + Vector3.up * UnityEngine.Random.Range(2.5f, 4f);
                currentPos += offset;

                SpawnVoxelPlatform(currentPos, stepRot, new Vector3Int(1, 1, 1), cubePrefab, level.transform);
            }

            // The exit is the top cube's position.
            return currentPos;
        }
    }

    /// <summary>
    /// The most likely node (weight 2): a rough round platform from GeneratePlatform. It also
    /// starts every path and offshoot and makes up the approach to the target.
    /// </summary>
    public class BasicPlatform : PathNode
    {
        public override float Weight => 2f;
        public override float MinHorizontalDistance => 4f;
        public override float MaxHorizontalDistance => 7f;
        public override float MinVerticalDistance => 3f;
        public override float MaxVerticalDistance => 5f;

        public override Vector3 Spawn(Vector3 position, Quaternion rotation, M_Level level)
        {
            GameObject cubePrefab = PathNode.GetPrefab("Cube", level);
            if (cubePrefab != null)
            {
                // The platform is placed under the level transform, as every other piece is.
                GeneratePlatform(position, 4, cubePrefab, level.transform);
            }
            // The exit is the entry point; the rotation is not used.
            return position;
        }
    }

    /// <summary>
    /// A flat strip 2 cubes wide and 6 long along the heading, at the default weight of 1.
    /// </summary>
    public class LongJumpPlatform : PathNode
    {
        public override float MinHorizontalDistance => 7f;
        public override float MaxHorizontalDistance => 15f;
        public override float MinVerticalDistance => -1f;
        public override float MaxVerticalDistance => 1f;

        public override Vector3 Spawn(Vector3 position, Quaternion rotation, M_Level level)
        {
            GameObject cubePrefab = PathNode.GetPrefab("Cube", level);
            if (cubePrefab != null)
            {
                SpawnVoxelPlatform(position, rotation, new Vector3Int(2, 1, 6), cubePrefab, level.transform);
            }
            return position;
        }
    }

    /// <summary>
    /// A single-file strip of 13 to 19 cubes along the heading (20 is excluded), at the default
    /// weight.
    /// </summary>
    public class LongJumpPlatform2 : PathNode
    {
        public override float MinHorizontalDistance => 14f;
        public override float MaxHorizontalDistance => 18f;
        public override float MinVerticalDistance => -1f;
        public override float MaxVerticalDistance => 1f;

        public override Vector3 Spawn(Vector3 position, Quaternion rotation, M_Level level)
        {
            GameObject cubePrefab = PathNode.GetPrefab("Cube", level);
            if (cubePrefab != null)
            {
                SpawnVoxelPlatform(position, rotation, new Vector3Int(1, 1, UnityEngine.Random.Range(13, 20)), cubePrefab, level.transform);
            }
            return position;
        }
    }

    /// <summary>
    /// Offshoot-only node that places a small barnacle with its body mesh and animator switched
    /// off, plus three extra tongues that may reach for air.
    /// </summary>
    public class AirBarnacle : PathNode
    {
        public override bool OffshootOnly => true;
        
        public override float MinHorizontalDistance => 3f;
        public override float MaxHorizontalDistance => 5f;
        public override float MinVerticalDistance => -8f;
        public override float MaxVerticalDistance => -5f;
        
        public override Vector3 Spawn(Vector3 position, Quaternion rotation, M_Level level)
        {
            // A null level leaves the barnacle at the scene root.
            Transform parent = (level != null) ? level.transform : null;

            GameObject smallBarnacle = PathNode.GetPrefab("Denizen_Barnacle_Small", level);
            if (smallBarnacle != null)
            {
                GameObject barnacleInstance = UnityEngine.Object.Instantiate(smallBarnacle, position, Quaternion.identity, parent);
                
                if (barnacleInstance == null) return position;

                // The skinned body and its animator are disabled; the separate "AirBarnacle"
                // prefab is attached as a child further down.
                SkinnedMeshRenderer skinnedMeshRenderer = barnacleInstance.GetComponentInChildren<SkinnedMeshRenderer>();
                if (skinnedMeshRenderer != null)
                {
                    skinnedMeshRenderer.enabled = false;
                }

                Animator animator = barnacleInstance.GetComponentInChildren<Animator>();
                if (animator != null)
                {
                    animator.enabled = false;
                }
                
                DEN_Barnacle barnacleScript = barnacleInstance.GetComponent<DEN_Barnacle>();
                if (barnacleScript != null)
                {
                    barnacleScript.spawnPolyps = false;

                    // The geometry root and every transform below it are moved to their parents'
                    // origins, which collapses the model onto the barnacle's position.
                    if (barnacleScript.geo != null)
                    {
                        barnacleScript.geo.localPosition = Vector3.zero;
                        barnacleScript.geo.localRotation = Quaternion.identity;

                        Transform[] geoChildren = barnacleScript.geo.GetComponentsInChildren<Transform>();
                        if (geoChildren != null)
                        {
                            foreach (Transform child in geoChildren)
                            {
                                if (child != null) child.localPosition = Vector3.zero;
                            }
                        }
                    }

                    // Cloning needs the basic tongue module with at least one tongue entry whose
                    // transform exists; otherwise the barnacle keeps its prefab tongues.
                    Barnacle_Tongue_Interface_Module_Basic tongueModule = barnacleScript.tongueInterface as Barnacle_Tongue_Interface_Module_Basic;
                    if (tongueModule != null && tongueModule.tongues != null && tongueModule.tongues.Count > 0 && tongueModule.tongues[0] != null)
                    {
                        if (tongueModule.tongues[0].tongue != null)
                        {
                            GameObject originalTongue = tongueModule.tongues[0].tongue.gameObject;
                            if (originalTongue != null)
                            {
                                // Clones go under the first tongue's parent, or under the barnacle
                                // itself when that tongue has no parent.
                                Transform tongueRoot = (originalTongue.transform.parent != null) ? originalTongue.transform.parent : barnacleScript.transform;
                                
                                originalTongue.transform.localPosition = Vector3.zero;
                                
                                Transform[] originalTongueChildren = originalTongue.GetComponentsInChildren<Transform>();
                                if(originalTongueChildren != null)
                                {
                                    foreach (Transform child in originalTongueChildren)
                                    {
                                        if (child != null) child.localPosition = Vector3.zero;
                                    }
                                }

                                // Three copies of the first tongue are added after its own
                                // transforms have been collapsed to its origin, so the copies
                                // start collapsed too.
                                int tongueCountToSpawn = 3;
                                for (int i = 0; i < tongueCountToSpawn; i++)
                                {
                                    GameObject newTongue = UnityEngine.Object.Instantiate(originalTongue, tongueRoot);
                                    if (newTongue == null) continue;
                                    
                                    // The name uses the list count before this clone is added, so
                                    // with one original tongue the clones are named _1, _2 and _3.
                                    newTongue.name = "Barnacle_Tongue_" + tongueModule.tongues.Count.ToString();
                                    newTongue.transform.localPosition = Vector3.zero;
                                    newTongue.transform.localRotation = Quaternion.identity;
                                    newTongue.transform.localScale = originalTongue.transform.localScale;
                                    
                                    Transform[] newTongueChildren = newTongue.GetComponentsInChildren<Transform>();
                                    if (newTongueChildren != null)
                                    {
                                        foreach (Transform child in newTongueChildren)
                                        {
                                            if (child != null) child.localPosition = Vector3.zero;
                                        }
                                    }
                                    
                                    // Each clone is registered with the module as a new tongue
                                    // entry that can reach for air.
                                    Barnacle_Tongue_Basic newTongueTongueBasic = new Barnacle_Tongue_Basic();
                                    newTongueTongueBasic.tongue = newTongue.transform;
                                    newTongueTongueBasic.canReachForAir = true;
                                    tongueModule.tongues.Add(newTongueTongueBasic);
                                }

                                // The settings are changed after all clones are in the list; speed
                                // is raised by 0.1 over the prefab's value rather than replaced.
                                tongueModule.tongueScatter = 3.15f;
                                tongueModule.scanDistance = 10f;
                                tongueModule.tongueAimTime = 2f;
                                tongueModule.tongueSpeed += 0.1f;

                                // Initialize runs only once the tongue list and settings are
                                // final.
                                tongueModule.Initialize(barnacleScript);
                            }
                        }
                    }

                    // Only the barnacle's direct children are moved to its origin; deeper
                    // transforms keep their local offsets here.
                    Transform[] barnacleTransforms = barnacleScript.GetComponentsInChildren<Transform>();
                    if (barnacleTransforms != null)
                    {
                        foreach (Transform child in barnacleTransforms)
                        {
                            if (child != null && child != barnacleScript.transform && child.parent == barnacleScript.transform)
                            {
                                child.localPosition = Vector3.zero;
                            }
                        }
                    }
                    
                    // When the lookup succeeds, a prefab named "AirBarnacle" is added as a child
                    // at the barnacle's position.
                    GameObject animatorPrefab = PathNode.GetPrefab("AirBarnacle", level);
                    if (animatorPrefab != null)
                    {
                        UnityEngine.Object.Instantiate(animatorPrefab, barnacleScript.transform.position, Quaternion.identity, barnacleInstance.transform);
                    }
                    
                    if (barnacleScript.gameObject != null)
                    {
                        barnacleScript.gameObject.SetActive(true);
                    }
                    
                    // The script is enabled and its Start is called directly after activation.
                    barnacleScript.enabled = true;
                    barnacleScript.Start();
                }
                barnacleInstance.SetActive(true);
            }   
            // The exit is the entry point.
            return position;
        }
    }
}
