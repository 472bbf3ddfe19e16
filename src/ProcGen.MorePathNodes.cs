/*
 * More path-node types: a cube ladder, three handhold variants, a chain of handholds, and two
 * small square pads, one of which carries random items. The handhold nodes copy a cached item
 * prefab, turn off its self-destruct and timer, retune its jump values, record the resulting
 * launch change on the node, and pass the object to AddProximityActivator. Each Spawn returns the
 * point where the next jump starts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Bralarel.WelveRel;

public partial class ProcGen
{
    /// <summary>
    /// A column of ten cubes, two units apart, rising from the entry; the exit is 20 above the
    /// entry.
    /// </summary>
    public class Ladder : PathNode
    {
        public override float Weight => 0.8f;
        public override float MinHorizontalDistance => 3f;
        public override float MaxHorizontalDistance => 5f;
        public override float MinVerticalDistance => 0f;
        public override float MaxVerticalDistance => 5f;

        public override Vector3 Spawn(Vector3 position, Quaternion rotation, M_Level level)
        {
            GameObject cubePrefab = PathNode.GetPrefab("Cube", level);
            if (cubePrefab != null)
            {
                // At scale 2 the cubes sit at local heights −9.5 to 8.5 and 0.5 off-center on x
                // and z, so the 10-unit lift places them 0.5 to 18.5 above the entry.
                GameObject ladder = SpawnVoxelPlatform(position, rotation, new Vector3Int(1, 10, 1), cubePrefab, level.transform, 2f);
                ladder.transform.position += Vector3.up * 10f;
                // The exit is 20 straight up, just above the top cube.
                return position + Vector3.up * 20f;
            }
            return position;
        }
    }

    /// <summary>
    /// Offshoot-only handhold at the default weight, colored red with black particles; the plain
    /// jump is cut to 0.3, and the boost is made four times stronger and aimed fully forward.
    /// </summary>
    public class Handhold : PathNode
    {
        public override bool OffshootOnly => true;

        public override float MinHorizontalDistance => 17f;
        public override float MaxHorizontalDistance => 25f;
        public override float MinVerticalDistance => 15f;
        public override float MaxVerticalDistance => 23f;

        public override Vector3 Spawn(Vector3 position, Quaternion rotation, M_Level level)
        {
            GameObject origHandholdPrefab = Bralarel.WelveRel.EndlessConfiguration.GetCachedObject<GameObject>("Item_Artifact_Remote_Handhold");

            if (origHandholdPrefab != null)
            {
                GameObject handhold = UnityEngine.Object.Instantiate(origHandholdPrefab, position, rotation, level.transform);

                var destroyer = handhold.GetComponent<UT_DestroyAfterTime>();
                if (destroyer != null)
                {
                    destroyer.enabled = false;
                }

                var timer = handhold.GetComponent<UT_Timer>();
                if (timer != null)
                {
                    // Fires the timer's end event once at spawn, then disables the timer.
                    timer.endEvent.Invoke();
                    timer.enabled = false;
                }

                foreach (var ps in handhold.GetComponentsInChildren<ParticleSystem>())
                {
                    ProcGen.SetTheFuckingColorOfThisParticleSystem(ps, Color.black, true);
                }
                ProcGen.SetTheFuckingColorOfThisMesh(handhold, Color.red, true);

                CL_Handhold handholdComponent = handhold.GetComponent<CL_Handhold>();
                if (handholdComponent != null)
                {
                    // Recorded later as 14 × (0.3 − 1) = −9.8 upward.
                    handholdComponent.jumpMult = 0.3f;
                    handholdComponent.velocityMult = 1f;

                    HandholdModule_JumpBoost jumpBoost = handholdComponent.modules.Find((HandholdModule module) => module is HandholdModule_JumpBoost) as HandholdModule_JumpBoost;

                    jumpBoost.boostInLookDir = 1f;
                    jumpBoost.fovAdjust *= 5f;
                    jumpBoost.doubleHandBoost = false;
                    // The recorded forward velocity is this boosted value divided by 10, which is
                    // 0.4 times the prefab's original jumpBoost.
                    jumpBoost.jumpBoost *= 4f;

                    RecordHandholdLaunchVelocity(handholdComponent, rotation, 14f);
                }

                AddProximityActivator(handhold);
            }

            return position;
        }
    }

    /// <summary>
    /// Plain copy of the handhold prefab. Only the self-destruct and timer are disabled, without
    /// firing the end event, and nothing is recolored or retuned, so the recorded launch change
    /// comes from the prefab's own values.
    /// </summary>
    public class Handhold2 : PathNode
    {
        public override float MinHorizontalDistance => 5f;
        public override float MaxHorizontalDistance => 13f;
        public override float MinVerticalDistance => 5f;
        public override float MaxVerticalDistance => 13f;

        public override Vector3 Spawn(Vector3 position, Quaternion rotation, M_Level level)
        {
            GameObject origHandholdPrefab = Bralarel.WelveRel.EndlessConfiguration.GetCachedObject<GameObject>("Item_Artifact_Remote_Handhold");

            if (origHandholdPrefab != null)
            {
                GameObject handhold = UnityEngine.Object.Instantiate(origHandholdPrefab, position, rotation, level.transform);

                var destroyer = handhold.GetComponent<UT_DestroyAfterTime>();
                if (destroyer != null)
                {
                    destroyer.enabled = false;
                }

                var timer = handhold.GetComponent<UT_Timer>();
                if (timer != null)
                {
                    timer.enabled = false;
                }
                CL_Handhold component = handhold.GetComponent<CL_Handhold>();
                if (component != null)
                {
                    RecordHandholdLaunchVelocity(component, rotation, 14f);
                }
                AddProximityActivator(handhold);
            }

            return position;
        }
    }

    /// <summary>
    /// A wandering chain of 5 to 9 magenta handholds, each placed from the previous one; the exit
    /// is the last handhold.
    /// </summary>
    public class HandholdChain : PathNode
    {
        public override float Weight => 0.3f;
        public override float MinHorizontalDistance => 3f;
        public override float MaxHorizontalDistance => 6f;
        public override float MinVerticalDistance => 2f;
        public override float MaxVerticalDistance => 5f;

        public override Vector3 Spawn(Vector3 position, Quaternion rotation, M_Level level)
        {
            GameObject origHandholdPrefab = Bralarel.WelveRel.EndlessConfiguration.GetCachedObject<GameObject>("Item_Artifact_Remote_Handhold");
            if (origHandholdPrefab == null) return position;

            Vector3 currentPos = position;
            // Range(5, 10) excludes 10.
            int count = UnityEngine.Random.Range(5, 10);

            for (int i = 0; i < count; i++)
            {
                GameObject handhold = UnityEngine.Object.Instantiate(origHandholdPrefab, currentPos, rotation, level.transform);
                
                var destroyer = handhold.GetComponent<UT_DestroyAfterTime>();
                if (destroyer != null) destroyer.enabled = false;

                var timer = handhold.GetComponent<UT_Timer>();
                if (timer != null)
                {
                    timer.endEvent.Invoke();
                    timer.enabled = false;
                }

                foreach (var ps in handhold.GetComponentsInChildren<ParticleSystem>())
                {
                    ProcGen.SetTheFuckingColorOfThisParticleSystem(ps, Color.magenta, true);
                }

                CL_Handhold handholdComponent = handhold.GetComponent<CL_Handhold>();
                if (handholdComponent != null)
                {
                    handholdComponent.jumpMult = 0.3f;
                    handholdComponent.velocityMult = 1f;

                    HandholdModule_JumpBoost jumpBoost = handholdComponent.modules.Find((HandholdModule module) => module is HandholdModule_JumpBoost) as HandholdModule_JumpBoost;
                    
                    jumpBoost.boostInLookDir = 1f;
                    // The field-of-view change is halved; the boost strength itself is left as the
                    // prefab has it.
                    jumpBoost.fovAdjust /= 2f;
                    jumpBoost.doubleHandBoost = false;
                    // Called once per handhold with that handhold's heading, so the node records
                    // the sum over the whole chain: seven handholds at jumpMult 0.3 add 7 × −9.8 =
                    // −68.6 upward before boosts.
                    RecordHandholdLaunchVelocity(handholdComponent, rotation, 14f);
                }

                // Dividing a Color scales all four channels, so the mesh gets (0.5, 0, 0.5, 0.5):
                // half brightness and half alpha.
                ProcGen.SetTheFuckingColorOfThisMesh(handhold, (Color.magenta / 2f), true);
                AddProximityActivator(handhold);

                // No offset is added after the last handhold, so the exit is its position.
                if (i < count - 1)
                {
                    // The next direction turns the current heading by up to 45 degrees in pitch
                    // and 70 in yaw; the step is 4 to 7 along it, plus 2 to 4 straight up.
                    Vector3 offset = rotation * Vector3.forward;
                    offset = Quaternion.Euler(UnityEngine.Random.Range(-45f, 45f), UnityEngine.Random.Range(-70f, 70f), 0f) * offset;

                    currentPos += offset.normalized * UnityEngine.Random.Range(4f, 7f) + Vector3.up * UnityEngine.Random.Range(2f, 4f);
                    // The heading is replaced every step, so turns compound along the chain and
                    // each later handhold faces the way the chain is going.
                    rotation = Quaternion.LookRotation(offset);
                }
            }
            return currentPos;
        }
    }

    /// <summary>
    /// A 2-by-2 cube pad at the default weight; the exit is the entry point.
    /// </summary>
    public class HighJumpPlatform : PathNode
    {
        public override float MinHorizontalDistance => 1f;
        public override float MaxHorizontalDistance => 2f;
        public override float MinVerticalDistance => 5f;
        public override float MaxVerticalDistance => 8f;

        public override Vector3 Spawn(Vector3 position, Quaternion rotation, M_Level level)
        {
            GameObject cubePrefab = PathNode.GetPrefab("Cube", level);
            if (cubePrefab != null)
            {
                SpawnVoxelPlatform(position, rotation, new Vector3Int(2, 1, 2), cubePrefab, level.transform);
            }
            return position;
        }
    }

    /// <summary>
    /// Offshoot-only 2-by-2 pad that also spawns one to three items just above it.
    /// </summary>
    public class ItemPlatform : PathNode
    {
        public override bool OffshootOnly => true;

        public override float MinHorizontalDistance => 1f;
        public override float MaxHorizontalDistance => 2f;
        public override float MinVerticalDistance => 5f;
        public override float MaxVerticalDistance => 8f;

        /// <summary>
        /// Items are picked uniformly by index, so duplicates raise the odds: of 13 entries, beans
        /// have 4, rebar bone 3, food bar 2 and the rest 1 each.
        /// </summary>
        public List<string> itemIds = new List<string> 
        { 
            "Item_Beans", "Item_Beans", "Item_Beans",
            "Item_Rebar_Bone", "Item_Beans", "Item_Rebar_Bone", "Item_Rebar_Bone", "Item_Rebar_Explosive", "Item_Injector", "Item_Food_Bar", "Item_Food_Bar",  "Item_Pillbottle", "Item_Wishbone"
        };

        public override Vector3 Spawn(Vector3 position, Quaternion rotation, M_Level level)
        {
            GameObject cubePrefab = PathNode.GetPrefab("Cube", level);
            if (cubePrefab != null)
            {
                // GetComponentInChildren checks the object itself first, so this yields the pad
                // root's own transform, which becomes the items' parent.
                Transform platform = SpawnVoxelPlatform(position, rotation, new Vector3Int(2, 1, 2), cubePrefab, level.transform).GetComponentInChildren<Transform>();

                SpawnRandomItems(position, rotation, level, platform);
            }
            return position;
        }

        private void SpawnRandomItems(Vector3 position, Quaternion rotation, M_Level level, Transform parent)
        {
            if (itemIds == null || itemIds.Count == 0) return;

            // 1 to 3 items, since 4 is excluded.
            int count = UnityEngine.Random.Range(1, 4);
            for (int i = 0; i < count; i++)
            {
                string id = itemIds[UnityEngine.Random.Range(0, itemIds.Count)];
                // Each id is looked up in the shared cache as an item component; when none is
                // found, a wishbone is spawned through WishboneStuff at a position chosen the same
                // way.
                Item_Object prefabComp = Bralarel.WelveRel.EndlessConfiguration.GetCachedObject<Item_Object>(id);
                GameObject prefab = null;
                if(prefabComp != null) {
                    prefab = prefabComp.gameObject;
                }

                if (prefab != null)
                {
                    // Items sit 0.6 above the entry, within ±0.8 on the pad's local x and z, with
                    // gravity disabled so they hover rather than drop.
                    Vector3 localOffset = new Vector3(UnityEngine.Random.Range(-0.8f, 0.8f), 0.6f, UnityEngine.Random.Range(-0.8f, 0.8f));
                    Vector3 spawnPos = position + rotation * localOffset;
                    GameObject itemInstance = UnityEngine.Object.Instantiate(prefab, spawnPos, rotation, parent);
                    var rb = itemInstance.GetComponent<Rigidbody>();
                    rb.useGravity = false;
                }
                else
                {
                    Vector3 localOffset = new Vector3(UnityEngine.Random.Range(-0.8f, 0.8f), 0.6f, UnityEngine.Random.Range(-0.8f, 0.8f));
                    Vector3 spawnPos = position + rotation * localOffset;
                    WishboneStuff.SpawnWishbone(spawnPos);
                }
            }
        }
    }
}
