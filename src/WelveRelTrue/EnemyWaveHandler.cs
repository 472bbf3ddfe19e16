/*
 * Builds randomised enemy waves for a level from a catalogue of wave types, each a subclass of
 * WaveInformation with a point cost and a Spawn routine. Init finds every such subclass by
 * reflection and keeps one instance of each in the static waves list. SpawnWaves calls Init on
 * first use, turns the player's corrected height into a point budget and spends it on up to three
 * waves. Each wave spawns prefabs by name through SpawnEntity, which clones a cached object at a
 * random spawner of the level and parents it to the level, then edits the clone's health, size,
 * attack or movement fields. The clones are then recoloured by writing material property blocks on
 * their renderers and by rewriting particle colours, with SpawnModified and the Apply...WaveStats
 * helpers holding the shared spawn-and-tweak steps.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using System;
using Unity.VisualScripting;
using HarmonyLib;
using BepInEx;
using DG.Tweening;
using Object = UnityEngine.Object;
using TMPro;
using Debug = UnityEngine.Debug;

using Color = UnityEngine.Color;

namespace WelveRelTrue
{
public partial class EnemyWaveHandler
{
    /// <summary>
    /// One instance of each wave type, filled by Init and read by SpawnWaves. The list is static,
    /// so every level reuses the same instances, and any field a wave set during Spawn would carry
    /// over to later spawns.
    /// </summary>
    static List<WaveInformation> waves = new List<WaveInformation>();
    /// <summary>
    /// Set before the list is filled, so any later Init call returns at once without rebuilding the
    /// catalogue.
    /// </summary>
    static bool initialized = false;
    static readonly Dictionary<string, UnityEngine.Object> objectCache = new Dictionary<string, UnityEngine.Object>();
    /// <summary>
    /// Shader colour property names written by the mesh-colour helper. A name the material's shader
    /// doesn't use just stores a value nothing reads, so the long list covers shaders that tint
    /// through different properties at no cost.
    /// </summary>
    private static readonly string[] ColorPropertyNames =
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
            "_DetailColor",
        };

    /// <summary>
    /// Base of every wave type. GetPoints is the cost charged against the spawn budget and Spawn
    /// places the wave's enemies. Init skips this base type itself, so its zero cost and empty
    /// Spawn are never picked.
    /// </summary>
    private class WaveInformation
    {
        public virtual int GetPoints() { return 0; }
        public virtual void Spawn(M_Level level) { return; }
    }

    /// <summary>
    /// Cost 1: four plain small barnacles. These clones are never passed to SetActive(true), so
    /// each keeps whatever active state the cached source object has.
    /// </summary>
    private class Barnacles : WaveInformation
    {
        public override int GetPoints() {return 1;}
        public override void Spawn(M_Level level)
        {
            for (int i = 0; i < 4; i++)
            {
                SpawnEntity("Denizen_Barnacle_Small", level);
            }

            return;
        }
    }

    /// <summary>
    /// Cost 1: four unmodified bloodbugs, each activated after cloning. A null from SpawnEntity (no
    /// cached object or no spawner found) is skipped, so the wave may place fewer than four.
    /// </summary>
    private class Bloodbugs : WaveInformation
    {
        public override int GetPoints() {return 1;}
        public override void Spawn(M_Level level)
        {
            for (int i = 0; i < 4; i++)
            {
                GameObject bloodbugObject = SpawnEntity("Denizen_Bloodbug", level);
                if (bloodbugObject != null)
                {
                    bloodbugObject.SetActive(true);
                }
            }

            return;
        }
    }

    private class BigBloodbugs : WaveInformation
    {
        public override int GetPoints() {return 3;}
        public override void Spawn(M_Level level)
        {
            for (int i = 0; i < 3; i++)
            {
                GameObject bloodbugObject = SpawnEntity("Denizen_Bloodbug", level);
                if (bloodbugObject != null)
                {
                    bloodbugObject.SetActive(true);
                    DEN_BasicDenizen_Flier _basicDen = bloodbugObject.GetComponent<DEN_BasicDenizen_Flier>();
                    // Health and max health get the same factor, so the ratio between them holds:
                    // a 10/10 bug becomes 30/30.
                    _basicDen.maxHealth *= 3;
                    _basicDen.health *= 3;
                    bloodbugObject.transform.localScale *= 2;

                    // The attack module is cast to the basic type and its second attack (index 1)
                    // is edited. The prefab must therefore carry a basic attack module with at
                    // least two attacks.
                    DenizenAttackModule_Basic attackModule = _basicDen.attackModule as DenizenAttackModule_Basic;
                    // AttackClass is a reference type, since the foreach loops elsewhere edit
                    // their iteration variable's fields, which C# forbids for structs. Edits
                    // through this local therefore change the entry the module holds.
                    DenizenAttackModule_Basic.AttackClass attack = attackModule.attacks[1];
                    attack.attackCooldown *= 2;
                    attack.meleeAttackHitDamage *= 5;
                    attack.meleeAttackHitForce *= 5;
                    attack.meleeStaminaDamage *= 5;
                    Color targetColor = new Color(0.5f, 0f, 0f);
                    SetTheFuckingColorOfThisMesh(bloodbugObject, targetColor);

                    // Particle systems under the bug, inactive ones included, get the same dark
                    // red. The mesh pass runs first, so the particle pass's property-block colours
                    // are the ones left on particle renderers.
                    ParticleSystem[] particleSystems =
                        bloodbugObject.GetComponentsInChildren<ParticleSystem>(true);

                    foreach (ParticleSystem ps in particleSystems)
                    {
                        SetTheFuckingColorOfThisParticleSystem(ps, targetColor);
                    }
                }
            }
        }
    }

    private class UFO : WaveInformation
    {
        public override int GetPoints() {return 4;}
        public override void Spawn(M_Level level)
        {
            // A single drone, written as a one-pass loop like the other waves.
            for (int i = 0; i < 1; i++)
            {
                GameObject droneObject = SpawnEntity("Denizen_Drone", level);
                if (droneObject != null)
                {
                    droneObject.SetActive(true);
                    DEN_Drone _drone = droneObject.GetComponent<DEN_Drone>();
                    // Ten times the health, triple size, half the charge cooldown, flight speed
                    // and speed clamp, a third of the turn rate and four times the charge
                    // distance.
                    _drone.maxHealth *= 10;
                    _drone.health *= 10;
                    droneObject.transform.localScale *= 3;
                    _drone.chargeCooldown /= 2;
                    _drone.flySpeed /= 2;
                    _drone.flySpeedClamp /= 2;
                    _drone.rotationSpeed /= 3;
                    _drone.chargeDistance *= 4;
                    // Only renderers are tinted here; the drone's particle systems keep their own
                    // start colours.
                    Color targetColor = Color.cyan;
                    SetTheFuckingColorOfThisMesh(droneObject, targetColor);
                }
            }
        }
    }

    private class TinyBloodbugs : WaveInformation
    {
        public override int GetPoints() {return 3;}
        public override void Spawn(M_Level level)
        {
            for (int i = 0; i < 6; i++)
            {
                GameObject bloodbugObject = SpawnEntity("Denizen_Bloodbug", level);
                if (bloodbugObject != null)
                {
                    bloodbugObject.SetActive(true);
                    DEN_BasicDenizen_Flier _basicDen = bloodbugObject.GetComponent<DEN_BasicDenizen_Flier>();
                    // The inverse of BigBloodbugs: health, max health and scale are divided, so a
                    // 30/30 bug becomes 10/10 at half size.
                    _basicDen.maxHealth /= 3;
                    _basicDen.health /= 3;
                    bloodbugObject.transform.localScale /= 2;

                    DenizenAttackModule_Basic attackModule = _basicDen.attackModule as DenizenAttackModule_Basic;
                    DenizenAttackModule_Basic.AttackClass attack = attackModule.attacks[1];
                    // The second attack's cooldown drops to a sixth, e.g. 3 to 0.5. As in
                    // BigBloodbugs, at least two attacks are needed.
                    attack.attackCooldown /= 6;
                    Color targetColor = Color.yellow;
                    SetTheFuckingColorOfThisMesh(bloodbugObject, targetColor);
                }
            }
        }
    }

    private class Drones : WaveInformation
    {
        public override int GetPoints() {return 1;}
        public override void Spawn(M_Level level)
        {
            for (int i = 0; i < 4; i++)
            {
                GameObject droneObject = SpawnEntity("Denizen_Drone", level);
                if (droneObject != null)
                {
                    droneObject.SetActive(true);
                    // Dividing a Color divides all four channels, so Color.blue / 2 is (0, 0, 0.5,
                    // 0.5) and the alpha is halved too.
                    Color targetColor = Color.blue / 2;
                    SetTheFuckingColorOfThisMesh(droneObject, targetColor);
                    // Only the four regular drones are forced to target the player. The buddy
                    // drone below keeps its prefab setting and its own colours.
                    droneObject.GetComponent<DEN_Drone>().alwaysTargetPlayer = true;
                }
            }

            // One buddy drone is added after the loop, so a full wave is five drones.
            GameObject buddyDroneObject = SpawnEntity("Denizen_Drone_Buddy", level);
            if (buddyDroneObject != null)
            {
                buddyDroneObject.SetActive(true);
            }
        }
    }

    private class MoreBloodbugs : WaveInformation
    {
        public override int GetPoints() {return 4;}
        public override void Spawn(M_Level level)
        {
            // Four spitters that are not activated here, followed by eight plain bloodbugs that
            // are.
            for (int i = 0; i < 4; i++)
            {
                SpawnEntity("Denizen_Bloodbug_Spitter", level);
            }

            for (int i = 0; i < 8; i++)
            {
                GameObject bloodbugObject = SpawnEntity("Denizen_Bloodbug", level);
                if (bloodbugObject != null)
                {
                    bloodbugObject.SetActive(true);
                }
            }

            return;
        }
    }

    private class ReallyAngrySpitter : WaveInformation
    {
        public override int GetPoints() {return 5;}
        public override void Spawn(M_Level level)
        {
            for (int i = 0; i < 1; i++)
            {
                GameObject spitterObject = SpawnEntity("Denizen_Bloodbug_Spitter", level);
                if (spitterObject != null)
                {
                    // This wave never calls SetActive(true), so the clone keeps the cached
                    // source's active state.
                    DEN_BasicDenizen_Flier _basicDen = spitterObject.GetComponent<DEN_BasicDenizen_Flier>();
                    DenizenAttackModule_Basic attackModule = _basicDen.attackModule as DenizenAttackModule_Basic;
                    // Attack edits are skipped when the module isn't the basic type, but the size,
                    // health and colour changes below still apply.
                    if (attackModule != null)
                    {
                        // Index 0 is read without a count check, so the basic module must hold at
                        // least one attack.
                        DenizenAttackModule_Basic.AttackClass attack = attackModule.attacks[0];
                        attack.attackCooldown *= 2;
                        attack.projectileMaximumAttackDistance *= 4;
                        attack.attackProjectile.speed *= 2;
                        attack.projectileSpread = 0;
                        attack.attackProjectile.maxBounces = 2;
                        attack.chargeAttackDelay = 0.1f;
                    }

                    // Scale and health are changed after the attack edits. The order between these
                    // is free, since neither reads the other.
                    spitterObject.transform.localScale *= 3;
                    _basicDen.maxHealth *= 5;
                    _basicDen.health *= 5;

                    Color targetColor = new Color(0.8f, 0.1f, 0.1f);

                    SetTheFuckingColorOfThisMesh(spitterObject, targetColor);

                    ParticleSystem[] particleSystems =
                        spitterObject.GetComponentsInChildren<ParticleSystem>(true);

                    foreach (ParticleSystem ps in particleSystems)
                    {
                        SetTheFuckingColorOfThisParticleSystem(ps, targetColor);
                    }
                }
            }
        }
    }

    private class BoomBaby : WaveInformation
    {
        public override int GetPoints() {return 2;}
        public override void Spawn(M_Level level)
        {
            // Fifteen gasbags and five explosive barrels, each placed by its own random spawner
            // query. None are activated or tinted.
            for (int i = 0; i < 15; i++)
            {
                SpawnEntity("Denizen_Gasbag_Vernal", level);
            }
            for (int i = 0; i < 5; i++)
            {
                SpawnEntity("Prop_Barrel_Explosive", level);
            }
        }
    }

    private class ExplosiveRoaches : WaveInformation
    {
        public override int GetPoints() {return 2;}
        public override void Spawn(M_Level level)
        {
            // Forty roaches, each from its own spawner query, tinted yellow on renderers and on
            // every particle system beneath them.
            for (int i = 0; i < 40; i++)
            {
                GameObject roachObject = SpawnEntity("Denizen_Roach_Explosive", level);
                if (roachObject != null)
                {
                    Color targetColor = Color.yellow;

                    SetTheFuckingColorOfThisMesh(roachObject, targetColor);

                    ParticleSystem[] particleSystems =
                        roachObject.GetComponentsInChildren<ParticleSystem>(true);

                    foreach (ParticleSystem ps in particleSystems)
                    {
                        SetTheFuckingColorOfThisParticleSystem(ps, targetColor);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Cost 2: five green barnacles, each given three extra tongues cloned from its first one.
    /// MegaBarnacles and GigaBarnacles repeat the same steps with more tongues, wider scatter and
    /// other colours.
    /// </summary>
    private class BigBarnacles : WaveInformation
    {
        public override int GetPoints() {return 2;}
        public override void Spawn(M_Level level)
        {
            for (int i = 0; i < 5; i++)
            {
                GameObject barnacleObject = SpawnEntity("Denizen_Barnacle_Small", level);
                if (barnacleObject == null)
                {
                    continue;
                }

                SetTheFuckingColorOfThisMesh(barnacleObject, Color.green);

                // The root must carry a DEN_Barnacle, because its tongueInterface is read without
                // a null check.
                DEN_Barnacle barnacle = barnacleObject.GetComponent<DEN_Barnacle>();
                Barnacle_Tongue_Interface_Module_Basic tongueInterface =
                    barnacle.tongueInterface as Barnacle_Tongue_Interface_Module_Basic;

                // A barnacle whose tongue module isn't the basic type, or that has no tongue to
                // copy, keeps its stock tongues. It still has the green tint applied above.
                if (tongueInterface == null || tongueInterface.tongues == null || tongueInterface.tongues.Count == 0)
                {
                    continue;
                }

                // Tongue 0 is the template for every clone, so all clones start as copies of the
                // stock tongue rather than of each other.
                GameObject sourceTongue = tongueInterface.tongues[0].tongue.gameObject;
                // Clones go under the same parent as the source, so the local transform copies
                // below place them where the source sits. A tongue with no parent falls back to
                // the barnacle's own transform.
                Transform tongueParent = sourceTongue.transform.parent != null
                    ? sourceTongue.transform.parent
                    : barnacle.transform;

                int extraTongues = 3;
                for (int j = 0; j < extraTongues; j++)
                {
                    GameObject tongueClone = Object.Instantiate(sourceTongue, tongueParent);
                    // The name uses the count before the new tongue is added. With one stock
                    // tongue, the clones are named _1, _2 and _3.
                    tongueClone.name = "Barnacle_Tongue_" + tongueInterface.tongues.Count;
                    // Local position, rotation and scale are copied explicitly, so each clone
                    // matches the source in its parent's space whatever placement Instantiate gave
                    // it.
                    tongueClone.transform.localPosition = sourceTongue.transform.localPosition;
                    tongueClone.transform.localRotation = sourceTongue.transform.localRotation;
                    tongueClone.transform.localScale = sourceTongue.transform.localScale;

                    // Each clone gets its own tongue object bound to the cloned transform. That
                    // object is initialised against the shared interface before it joins the
                    // interface's tongue list.
                    Barnacle_Tongue_Basic newTongue = new Barnacle_Tongue_Basic();
                    newTongue.tongue = tongueClone.transform;
                    newTongue.Initialize(tongueInterface);
                    tongueInterface.tongues.Add(newTongue);
                    // Scatter and aim time are set to the same fixed values on every pass, while
                    // tongueSpeed grows by 0.1 per extra tongue. Three clones add 0.3 here.
                    tongueInterface.tongueScatter = 0.5f;
                    tongueInterface.tongueAimTime = 0f;
                    tongueInterface.tongueSpeed += 0.1f;
                }

            }
        }
    }

    /// <summary>
    /// Same steps as BigBarnacles with six extra tongues, scatter 0.6 and a blue tint. With one
    /// stock tongue, each barnacle ends with seven tongues and tongueSpeed rises by 0.6.
    /// </summary>
    private class MegaBarnacles : WaveInformation
    {
        public override int GetPoints() {return 3;}
        public override void Spawn(M_Level level)
        {
            for (int i = 0; i < 5; i++)
            {
                GameObject barnacleObject = SpawnEntity("Denizen_Barnacle_Small", level);
                if (barnacleObject == null)
                {
                    continue;
                }

                SetTheFuckingColorOfThisMesh(barnacleObject, Color.blue);

                DEN_Barnacle barnacle = barnacleObject.GetComponent<DEN_Barnacle>();
                Barnacle_Tongue_Interface_Module_Basic tongueInterface =
                    barnacle.tongueInterface as Barnacle_Tongue_Interface_Module_Basic;

                if (tongueInterface == null || tongueInterface.tongues == null || tongueInterface.tongues.Count == 0)
                {
                    continue;
                }

                GameObject sourceTongue = tongueInterface.tongues[0].tongue.gameObject;
                Transform tongueParent = sourceTongue.transform.parent != null
                    ? sourceTongue.transform.parent
                    : barnacle.transform;

                int extraTongues = 6;
                for (int j = 0; j < extraTongues; j++)
                {
                    GameObject tongueClone = Object.Instantiate(sourceTongue, tongueParent);
                    tongueClone.name = "Barnacle_Tongue_" + tongueInterface.tongues.Count;
                    tongueClone.transform.localPosition = sourceTongue.transform.localPosition;
                    tongueClone.transform.localRotation = sourceTongue.transform.localRotation;
                    tongueClone.transform.localScale = sourceTongue.transform.localScale;

                    Barnacle_Tongue_Basic newTongue = new Barnacle_Tongue_Basic();
                    newTongue.tongue = tongueClone.transform;
                    newTongue.Initialize(tongueInterface);
                    tongueInterface.tongues.Add(newTongue);
                    tongueInterface.tongueScatter = 0.6f;
                    tongueInterface.tongueAimTime = 0f;
                    tongueInterface.tongueSpeed += 0.1f;
                }

            }
        }
    }

    /// <summary>
    /// Same steps as BigBarnacles with ten extra tongues, scatter 0.9 and a magenta tint. With one
    /// stock tongue, each barnacle ends with eleven tongues (clones named _1 to _10) and
    /// tongueSpeed rises by 1.0.
    /// </summary>
    private class GigaBarnacles : WaveInformation
    {
        public override int GetPoints() {return 5;}
        public override void Spawn(M_Level level)
        {
            for (int i = 0; i < 5; i++)
            {
                GameObject barnacleObject = SpawnEntity("Denizen_Barnacle_Small", level);
                if (barnacleObject == null)
                {
                    continue;
                }

                SetTheFuckingColorOfThisMesh(barnacleObject, Color.magenta);

                DEN_Barnacle barnacle = barnacleObject.GetComponent<DEN_Barnacle>();
                Barnacle_Tongue_Interface_Module_Basic tongueInterface =
                    barnacle.tongueInterface as Barnacle_Tongue_Interface_Module_Basic;

                if (tongueInterface == null || tongueInterface.tongues == null || tongueInterface.tongues.Count == 0)
                {
                    continue;
                }

                GameObject sourceTongue = tongueInterface.tongues[0].tongue.gameObject;
                Transform tongueParent = sourceTongue.transform.parent != null
                    ? sourceTongue.transform.parent
                    : barnacle.transform;

                int extraTongues = 10;
                for (int j = 0; j < extraTongues; j++)
                {
                    GameObject tongueClone = Object.Instantiate(sourceTongue, tongueParent);
                    tongueClone.name = "Barnacle_Tongue_" + tongueInterface.tongues.Count;
                    tongueClone.transform.localPosition = sourceTongue.transform.localPosition;
                    tongueClone.transform.localRotation = sourceTongue.transform.localRotation;
                    tongueClone.transform.localScale = sourceTongue.transform.localScale;

                    Barnacle_Tongue_Basic newTongue = new Barnacle_Tongue_Basic();
                    newTongue.tongue = tongueClone.transform;
                    newTongue.Initialize(tongueInterface);
                    tongueInterface.tongues.Add(newTongue);
                    tongueInterface.tongueScatter = 0.9f;
                    tongueInterface.tongueAimTime = 0f;
                    tongueInterface.tongueSpeed += 0.1f;
                }

            }
        }
    }

    private class GatlingSpitters : WaveInformation
    {
        public override int GetPoints() {return 4;}
        public override void Spawn(M_Level level)
        {
            for (int i = 0; i < 3; i++)
            {
                GameObject spitterObject = SpawnEntity("Denizen_Bloodbug_Spitter", level);
                if (spitterObject != null)
                {
                    spitterObject.SetActive(true);
                    DEN_BasicDenizen_Flier _basicDen = spitterObject.GetComponent<DEN_BasicDenizen_Flier>();

                    DenizenAttackModule_Basic attackModule = _basicDen.attackModule as DenizenAttackModule_Basic;
                    // Unlike ReallyAngrySpitter, this checks the count before reading attack 0, so
                    // a spitter without attacks is only recoloured.
                    if (attackModule != null && attackModule.attacks.Count > 0)
                    {
                        DenizenAttackModule_Basic.AttackClass attack = attackModule.attacks[0];
                        // These are absolute values rather than multipliers, so the result doesn't
                        // depend on the prefab's own numbers.
                        attack.projectileCount = 8;
                        attack.projectileShootDelay = 0.05f;
                        attack.projectileSpread = 0.25f;
                        attack.rangedAttackCooldown = 3f;
                        attack.projectileLeadAmount = 0.5f;
                    }

                    SetTheFuckingColorOfThisMesh(spitterObject, Color.yellow);
                }
            }
        }
    }

    private class LeechSwarm : WaveInformation
    {
        public override int GetPoints() {return 3;}
        public override void Spawn(M_Level level)
        {
            for (int i = 0; i < 5; i++)
            {
                GameObject bloodbugObject = SpawnEntity("Denizen_Bloodbug", level);
                if (bloodbugObject != null)
                {
                    bloodbugObject.SetActive(true);
                    DEN_BasicDenizen_Flier _basicDen = bloodbugObject.GetComponent<DEN_BasicDenizen_Flier>();
                    // Half health and three-quarter size.
                    _basicDen.maxHealth /= 2;
                    _basicDen.health /= 2;
                    bloodbugObject.transform.localScale *= 0.75f;

                    DenizenAttackModule_Basic attackModule = _basicDen.attackModule as DenizenAttackModule_Basic;
                    if (attackModule != null)
                    {
                        // Every attack is rewritten, not one index. Hit damage goes to zero while
                        // stamina damage is multiplied by five, drop-hang is forced on with a 999
                        // threshold and the cooldown is set to 1.
                        foreach (DenizenAttackModule_Basic.AttackClass attack in attackModule.attacks)
                        {
                            attack.meleeStaminaDamage *= 5;
                            attack.meleeAttackDropHang = true;
                            attack.dropHangMinimumStaminaThreshhold = 999f;
                            attack.meleeAttackHitDamage = 0;
                            attack.attackCooldown = 1;
                        }
                    }
                    // The mesh is tinted green first, then the particles red. The particle pass
                    // overwrites _Color, _TintColor, _BaseColor and _EmissionColor on particle
                    // renderers, while the other names in ColorPropertyNames stay green from the
                    // mesh pass.
                    SetTheFuckingColorOfThisMesh(bloodbugObject, Color.green);

                    ParticleSystem[] particleSystems =
                        bloodbugObject.GetComponentsInChildren<ParticleSystem>(true);

                    foreach (ParticleSystem ps in particleSystems)
                    {
                        SetTheFuckingColorOfThisParticleSystem(ps, Color.red);
                    }
                }
            }
        }
    }

    private class BloodbugRammers : WaveInformation
    {
        public override int GetPoints() {return 4;}
        public override void Spawn(M_Level level)
        {
            for (int i = 0; i < 2; i++)
            {
                GameObject rammerObject = SpawnEntity("Denizen_Bloodbug", level);
                if (rammerObject != null)
                {
                    rammerObject.SetActive(true);
                    DEN_BasicDenizen_Flier _basicDen = rammerObject.GetComponent<DEN_BasicDenizen_Flier>();
                    _basicDen.maxHealth *= 2;
                    _basicDen.health *= 2;
                    rammerObject.transform.localScale *= 1.5f;

                    DenizenAttackModule_Basic attackModule = _basicDen.attackModule as DenizenAttackModule_Basic;
                    if (attackModule != null)
                    {
                        foreach (DenizenAttackModule_Basic.AttackClass attack in attackModule.attacks)
                        {
                            // Only Charge-type attacks are changed; any other attack type on the
                            // bug keeps its prefab values.
                            if (attack.attackType != DenizenAttackModule_Basic.AttackClass.AttackType.Charge)
                            {
                                continue;
                            }

                            // Absolute values, not multipliers, so every rammer charges the same
                            // regardless of the prefab's numbers.
                            attack.chargeAttackDistance = 35f;
                            attack.meleeAttackHitForce = 30f;
                            attack.meleeAttackHitUpForce = 12f;
                            attack.chargeAttackBeginWait = 0.2f;
                            attack.attackCooldown = 1.5f;
                            attack.chargeAttackReboundForce = 2f;
                        }
                    }

                    SetTheFuckingColorOfThisMesh(rammerObject, Color.grey);

                    ParticleSystem[] particleSystems =
                        rammerObject.GetComponentsInChildren<ParticleSystem>(true);

                    foreach (ParticleSystem ps in particleSystems)
                    {
                        SetTheFuckingColorOfThisParticleSystem(ps, Color.grey);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Shared loop for the later waves: spawns count clones of prefabName, skips null results, and
    /// activates each clone before passing it to modify, so modifiers always get an active object.
    /// A count of zero or less spawns nothing, and a null modify just spawns and activates.
    /// </summary>
    private static void SpawnModified(string prefabName, int count, M_Level level, Action<GameObject> modify)
    {
        for (int i = 0; i < count; i++)
        {
            GameObject entity = SpawnEntity(prefabName, level);
            if (entity == null)
            {
                continue;
            }

            entity.SetActive(true);
            modify?.Invoke(entity);
        }
    }

    /// <summary>
    /// Scales a basic denizen's health, size and every attack by the given factors, then tints it.
    /// Health and scale need a DEN_BasicDenizen on the root, and attack edits also need a basic
    /// attack module. The tint at the end is applied even when neither is found.
    /// </summary>
    private static void ApplyBasicWaveStats(
        GameObject entity,
        float healthMultiplier,
        float scaleMultiplier,
        float attackCooldownMultiplier,
        float damageMultiplier,
        float forceMultiplier,
        float rangedCooldownMultiplier,
        float projectileSpeedMultiplier,
        float projectileRangeMultiplier,
        float projectileCountMultiplier,
        Color color)
    {
        DEN_BasicDenizen basicDen = entity.GetComponent<DEN_BasicDenizen>();
        if (basicDen != null)
        {
            basicDen.maxHealth *= healthMultiplier;
            basicDen.health *= healthMultiplier;
            basicDen.transform.localScale *= scaleMultiplier;

            DenizenAttackModule_Basic attackModule = basicDen.attackModule as DenizenAttackModule_Basic;
            if (attackModule != null && attackModule.attacks != null)
            {
                foreach (DenizenAttackModule_Basic.AttackClass attack in attackModule.attacks)
                {
                    // Null entries in the attack list are skipped rather than ending the loop.
                    if (attack == null)
                    {
                        continue;
                    }

                    // Melee and ranged fields are scaled on every attack whatever its type. One
                    // force factor drives both the hit force and the upward hit force.
                    attack.attackCooldown *= attackCooldownMultiplier;
                    attack.meleeAttackHitDamage *= damageMultiplier;
                    attack.meleeAttackHitForce *= forceMultiplier;
                    attack.meleeAttackHitUpForce *= forceMultiplier;
                    attack.rangedAttackCooldown *= rangedCooldownMultiplier;
                    attack.projectileMaximumAttackDistance *= projectileRangeMultiplier;
                    // Projectile count is rounded and kept at least 1. Mathf.RoundToInt rounds
                    // halves to even, so 1 × 2.5 gives 2 while 2 × 2.5 gives 5. A factor of 1
                    // still lifts a count of 0 to 1.
                    attack.projectileCount = Mathf.Max(1, Mathf.RoundToInt(attack.projectileCount * projectileCountMultiplier));

                    // Projectile speed is only scaled when the attack has a projectile set.
                    if (attack.attackProjectile != null)
                    {
                        attack.attackProjectile.speed *= projectileSpeedMultiplier;
                    }
                }
            }
        }

        SetTheFuckingColorOfThisMesh(entity, color);
    }

    private class DroneInterceptors : WaveInformation
    {
        public override int GetPoints() {return 4;}
        public override void Spawn(M_Level level)
        {
            SpawnModified("Denizen_Drone", 4, level, entity =>
            {
                // Arguments in order: health 0.8, scale 0.8, fly speed 2.5, speed clamp 2, charge
                // cooldown 0.5, charge distance 1.5, hit force 1.5, rotation 2, always target the
                // player, cyan.
                ApplyDroneWaveStats(entity, 0.8f, 0.8f, 2.5f, 2f, 0.5f, 1.5f, 1.5f, 2f, true, Color.cyan);
            });
        }
    }

    private class DroneBulwarks : WaveInformation
    {
        public override int GetPoints() {return 5;}
        public override void Spawn(M_Level level)
        {
            SpawnModified("Denizen_Drone", 2, level, entity =>
            {
                // Arguments in order: health 5, scale 2, fly speed 0.6, speed clamp 0.7, charge
                // cooldown 1.5, charge distance 2, hit force 3, rotation 0.6, always target the
                // player, dark blue.
                ApplyDroneWaveStats(entity, 5f, 2f, 0.6f, 0.7f, 1.5f, 2f, 3f, 0.6f, true, new Color(0.15f, 0.25f, 0.8f));
            });
        }
    }

    /// <summary>
    /// Multiplies a drone's health, size, flight, charge and turn fields by the given factors,
    /// overwrites alwaysTargetPlayer, then tints the drone. If the root lacks a DEN_Drone it
    /// returns before tinting, unlike ApplyBasicWaveStats.
    /// </summary>
    private static void ApplyDroneWaveStats(
        GameObject entity,
        float healthMultiplier,
        float scaleMultiplier,
        float flySpeedMultiplier,
        float flyClampMultiplier,
        float cooldownMultiplier,
        float distanceMultiplier,
        float forceMultiplier,
        float rotationMultiplier,
        bool alwaysTargetPlayer,
        Color color)
    {
        DEN_Drone drone = entity.GetComponent<DEN_Drone>();
        if (drone == null)
        {
            return;
        }

        drone.maxHealth *= healthMultiplier;
        drone.health *= healthMultiplier;
        drone.transform.localScale *= scaleMultiplier;
        drone.flySpeed *= flySpeedMultiplier;
        drone.flySpeedClamp *= flyClampMultiplier;
        drone.chargeCooldown *= cooldownMultiplier;
        drone.chargeDistance *= distanceMultiplier;
        drone.chargeHitForce *= forceMultiplier;
        drone.rotationSpeed *= rotationMultiplier;
        drone.alwaysTargetPlayer = alwaysTargetPlayer;

        SetTheFuckingColorOfThisMesh(entity, color);
    }

    /// <summary>
    /// Multiplies a roach's walk speed, run speed and sight distance, overwrites fearPlayer, then
    /// tints it. It returns untinted when the root has no DEN_Roach.
    /// </summary>
    private static void ApplyRoachWaveStats(
        GameObject entity,
        float speedMultiplier,
        float runSpeedMultiplier,
        float sightMultiplier,
        bool fearPlayer,
        Color color)
    {
        DEN_Roach roach = entity.GetComponent<DEN_Roach>();
        if (roach == null)
        {
            return;
        }

        roach.speed *= speedMultiplier;
        roach.runSpeed *= runSpeedMultiplier;
        roach.sightDistance *= sightMultiplier;
        roach.fearPlayer = fearPlayer;

        SetTheFuckingColorOfThisMesh(entity, color);
    }

    private class BloodbugSkirmishers : WaveInformation
    {
        public override int GetPoints() {return 3;}
        public override void Spawn(M_Level level)
        {
            SpawnModified("Denizen_Bloodbug", 8, level, entity =>
            {
                // Arguments in order: health 0.6, scale 0.8, attack cooldown 0.45, melee damage
                // 0.85, force 0.8. The four ranged factors are 1, so ranged stats are unchanged
                // apart from the projectile-count floor of 1.
                ApplyBasicWaveStats(entity, 0.6f, 0.8f, 0.45f, 0.85f, 0.8f, 1f, 1f, 1f, 1f, new Color(0.35f, 1f, 0.45f));
            });
        }
    }

    private class HopperMarch : WaveInformation
    {
        public override int GetPoints() {return 3;}
        public override void Spawn(M_Level level)
        {
            SpawnModified("Denizen_Hopper", 5, level, entity =>
            {
                // Health 1.5, scale 1.3, cooldown 0.75, damage 1.4, force 1.5, ranged factors 1,
                // orange tint.
                ApplyBasicWaveStats(entity, 1.5f, 1.3f, 0.75f, 1.4f, 1.5f, 1f, 1f, 1f, 1f, new Color(1f, 0.45f, 0.1f));
            });
        }
    }

    private class HopperPinball : WaveInformation
    {
        public override int GetPoints() {return 3;}
        public override void Spawn(M_Level level)
        {
            SpawnModified("Denizen_Hopper", 4, level, entity =>
            {
                // Health 0.7, scale 0.85, cooldown 0.45, damage 0.9, force 2, ranged factors 1,
                // yellow tint.
                ApplyBasicWaveStats(entity, 0.7f, 0.85f, 0.45f, 0.9f, 2f, 1f, 1f, 1f, 1f, Color.yellow);
            });
        }
    }

    private class HopperJuggernaut : WaveInformation
    {
        public override int GetPoints() {return 5;}
        public override void Spawn(M_Level level)
        {
            SpawnModified("Denizen_Hopper", 2, level, entity =>
            {
                // Health 4, scale 1.8, cooldown 1.5, damage 2.5, force 3, ranged factors 1, red
                // tint.
                ApplyBasicWaveStats(entity, 4f, 1.8f, 1.5f, 2.5f, 3f, 1f, 1f, 1f, 1f, Color.red);
            });
        }
    }

    private class SpitterGatlingMkII : WaveInformation
    {
        public override int GetPoints() {return 5;}
        public override void Spawn(M_Level level)
        {
            SpawnModified("Denizen_Bloodbug_Spitter", 3, level, entity =>
            {
                // Health 1.4 and scale 1.2 with melee factors at 1. Ranged cooldown 0.7,
                // projectile speed 1.2, range 1.3 and count 2.5, so a single projectile becomes 2
                // and two become 5.
                ApplyBasicWaveStats(entity, 1.4f, 1.2f, 1f, 1f, 1f, 0.7f, 1.2f, 1.3f, 2.5f, Color.yellow);
            });
        }
    }

    private class SpitterSnipers : WaveInformation
    {
        public override int GetPoints() {return 4;}
        public override void Spawn(M_Level level)
        {
            SpawnModified("Denizen_Bloodbug_Spitter", 2, level, entity =>
            {
                // Health 2, scale 1.2, attack cooldown 1.5, melee damage 1.4, force 1, ranged
                // cooldown 1.5, projectile speed and range 2.5, count 0.6 (two projectiles round
                // to 1).
                ApplyBasicWaveStats(entity, 2f, 1.2f, 1.5f, 1.4f, 1f, 1.5f, 2.5f, 2.5f, 0.6f, Color.cyan);
            });
        }
    }

    private class SpitterCloud : WaveInformation
    {
        public override int GetPoints() {return 5;}
        public override void Spawn(M_Level level)
        {
            SpawnModified("Denizen_Bloodbug_Spitter", 7, level, entity =>
            {
                // Seven small spitters: health 0.65, scale 0.75, cooldown 0.6, and 0.8 on damage,
                // force, ranged cooldown, projectile speed and range. The count factor is 1.5, so
                // two projectiles become 3.
                ApplyBasicWaveStats(entity, 0.65f, 0.75f, 0.6f, 0.8f, 0.8f, 0.8f, 0.8f, 0.8f, 1.5f, new Color(0.6f, 0.25f, 0.85f));
            });
        }
    }

    private class BloodbugRammersMkII : WaveInformation
    {
        public override int GetPoints() {return 4;}
        public override void Spawn(M_Level level)
        {
            SpawnModified("Denizen_Bloodbug", 4, level, entity =>
            {
                // Health 2.5, scale 1.4, cooldown 0.7, damage 2, force 4. Unlike BloodbugRammers,
                // this scales every attack rather than setting Charge attacks to fixed values.
                ApplyBasicWaveStats(entity, 2.5f, 1.4f, 0.7f, 2f, 4f, 1f, 1f, 1f, 1f, Color.grey);
            });
        }
    }

    private class GasbagRushers : WaveInformation
    {
        public override int GetPoints() {return 3;}
        public override void Spawn(M_Level level)
        {
            SpawnModified("Denizen_Gasbag_Vernal", 10, level, entity =>
            {
                // Arguments in order: speed 2.5, explosion damage 0.8, explosion force 1.2, detect
                // radius 0.85, size 0.75, green.
                ApplyGasbagWaveStats(entity, 2.5f, 0.8f, 1.2f, 0.85f, 0.75f, Color.green);
            });
        }
    }

    private class GasbagVolatiles : WaveInformation
    {
        public override int GetPoints() {return 5;}
        public override void Spawn(M_Level level)
        {
            SpawnModified("Denizen_Gasbag_Vernal", 5, level, entity =>
            {
                // Speed 0.8, explosion damage 3, force 3, detect radius 2, size 1.5, red.
                ApplyGasbagWaveStats(entity, 0.8f, 3f, 3f, 2f, 1.5f, Color.red);
            });
        }
    }

    /// <summary>
    /// Multiplies a gasbag's speed and explosion fields and tints it, returning untinted when the
    /// root has no DEN_Gasbag. Size goes through minSize and maxSize rather than the transform, so
    /// both ends scale together: a range of 1 to 2 with factor 0.75 becomes 0.75 to 1.5.
    /// </summary>
    private static void ApplyGasbagWaveStats(
        GameObject entity,
        float speedMultiplier,
        float damageMultiplier,
        float forceMultiplier,
        float radiusMultiplier,
        float sizeMultiplier,
        Color color)
    {
        DEN_Gasbag gasbag = entity.GetComponent<DEN_Gasbag>();
        if (gasbag == null)
        {
            return;
        }

        gasbag.speed *= speedMultiplier;
        gasbag.explodeDamage *= damageMultiplier;
        gasbag.explodeForce *= forceMultiplier;
        gasbag.explodeDetectRadius *= radiusMultiplier;
        gasbag.minSize *= sizeMultiplier;
        gasbag.maxSize *= sizeMultiplier;

        SetTheFuckingColorOfThisMesh(entity, color);
    }

    private class BarnacleSnapline : WaveInformation
    {
        public override int GetPoints() {return 4;}
        public override void Spawn(M_Level level)
        {
            SpawnModified("Denizen_Barnacle_Small", 4, level, entity =>
            {
                DEN_Barnacle barnacle = entity.GetComponent<DEN_Barnacle>();
                if (barnacle == null)
                {
                    // Returning here leaves this barnacle unmodified and untinted, but
                    // SpawnModified carries on with the next one.
                    return;
                }

                barnacle.damage *= 2f;
                barnacle.attackRate *= 2f;
                barnacle.attackDistance *= 1.5f;

                Barnacle_Tongue_Interface_Module_Basic tongueInterface =
                    barnacle.tongueInterface as Barnacle_Tongue_Interface_Module_Basic;
                // Tongue speed and aim time only change when the tongue module is the basic type;
                // damage, rate and distance above apply either way.
                if (tongueInterface != null)
                {
                    tongueInterface.tongueSpeed *= 1.5f;
                    // Halving leaves an aim time of 0 at 0.
                    tongueInterface.tongueAimTime *= 0.5f;
                }

                SetTheFuckingColorOfThisMesh(entity, new Color(0.9f, 0.2f, 0.65f));
            });
        }
    }

    /// <summary>
    /// Builds the wave catalogue once by reflection. Every concrete type in this assembly that
    /// derives from WaveInformation, private nested ones included, is created through Activator
    /// with nonPublic true. A new wave type therefore joins the pool just by subclassing
    /// WaveInformation with a parameterless constructor.
    /// </summary>
    public static void Init()
    {
        if (initialized)
        {
            return;
        }

        initialized = true;
        waves.Clear();

        IEnumerable<Type> loadableWaves = Assembly.GetExecutingAssembly().GetTypes()
            .Where(t => typeof(WaveInformation).IsAssignableFrom(t)
                        && !t.IsAbstract
                        && t != typeof(WaveInformation));

        foreach (Type type in loadableWaves)
        {
            if (Activator.CreateInstance(type, true) is WaveInformation wave)
            {
                waves.Add(wave);
            }
        }
    }

    public static void SpawnWaves(M_Level level)
    {
        if (!initialized)
        {
            Init();
        }

        if (waves.Count == 0)
        {
            return;
        }

        // The budget is one point per 300 units of corrected height: a height of 1500 gives 5
        // points.
        int points = ConversionUtility.ConvertTo<int>(CL_GameManager.gMan.GetPlayerCorrectedHeight() / 300f);
        int count = 0;
        // Cheapest cost in the catalogue; three of the waves here cost 1. Once the remaining
        // budget drops below it nothing is affordable, so the loop stops.
        var lowestPoints = waves.Min(w => w.GetPoints());
        // At most three waves are spawned per call.
        while (count < 3)
        {
            if (points < lowestPoints)
            {
                break;
            }

            var possible = new List<WaveInformation>();
            // Three candidates are drawn uniformly with replacement, so one wave can appear more
            // than once. Random.Range with int bounds never returns waves.Count.
            for (int i = 0; i < 3; i++)
            {
                possible.Add(waves[UnityEngine.Random.Range(0, waves.Count)]);
            }

            // The most expensive candidate that fits the remaining budget is chosen. If none fit,
            // count isn't advanced and the loop draws again; since the budget is at least the
            // cheapest cost, some wave can always fit. Example: 5 points and candidates costing 1,
            // 3 and 4 give the 4-point wave, leaving 1 point.
            var wave = possible.Where(w => w.GetPoints() <= points).OrderByDescending(w => w.GetPoints()).FirstOrDefault();
            if (wave != null)
            {
                wave.Spawn(level);
                points -= wave.GetPoints();
                count++;
            }
        }
    }

    /// <summary>
    /// Clones the cached object named name at a random spawner of the level, facing along the
    /// spawner's normal, and parents the clone to the level. Returns null when no cached object
    /// exists or the spawner query fails; the spawner is queried even when the object is missing.
    /// The level's GameObject must carry a SpawnSystem, as it is used unchecked.
    /// </summary>
    public static GameObject SpawnEntity(string name, M_Level level)
    {
        Transform entity = Bralarel.WelveRel.EndlessConfiguration.GetCachedObject<Transform>(name);
        SpawnerResult result = level.gameObject.GetComponent<SpawnSystem>().QueryRandomSpawner();
        if (result.success && entity != null)
        {
            // LookRotation turns the clone's forward axis to the spawner's surface normal.
            GameObject gameObject = Object.Instantiate(entity.gameObject, result.location,
                Quaternion.LookRotation(result.normal));

            // SetParent keeps the world position, so the clone stays where it was placed.
            gameObject.transform.SetParent(level.transform);

            return gameObject;
        }


        return null;
    }

    /// <summary>
    /// Forces one colour onto a particle system and, by default, every system under it: start
    /// colour, lifetime and speed tints, trails, custom data, renderer property block and live
    /// particles. With includeChildren true, callers that loop over child systems recolour nested
    /// ones more than once, with the same colour each time.
    /// </summary>
    public static void SetTheFuckingColorOfThisParticleSystem(
        ParticleSystem ps,
        UnityEngine.Color targetColor,
        bool includeChildren = true)
    {
        if (ps == null)
            return;

        ParticleSystem[] systems = includeChildren
            ? ps.GetComponentsInChildren<ParticleSystem>(true)
            : new[] { ps };

        foreach (ParticleSystem system in systems)
        {
            // A MinMaxGradient built from one colour is a constant rather than a range, so every
            // new particle starts with exactly this colour.
            ParticleSystem.MinMaxGradient instantColor = new ParticleSystem.MinMaxGradient(targetColor);

            // Main color
            ParticleSystem.MainModule main = system.main;
            main.startColor = instantColor;

            // Color Over Lifetime
            ParticleSystem.ColorOverLifetimeModule colorOverLifetime = system.colorOverLifetime;
            // The colour-over-lifetime and colour-by-speed modules are switched on even if the
            // prefab had them off; they multiply the start colour, so they are set to white.
            colorOverLifetime.enabled = true;
            colorOverLifetime.color = Color.white;

            // Color By Speed
            ParticleSystem.ColorBySpeedModule colorBySpeed = system.colorBySpeed;
            colorBySpeed.enabled = true;
            colorBySpeed.color = Color.white;

            // Trail color, if trails are enabled
            ParticleSystem.TrailModule trails = system.trails;
            if (trails.enabled)
            {
                // Trails are only recoloured when already on; unlike the lifetime and speed
                // modules, they are not switched on.
                trails.colorOverLifetime = instantColor;
                trails.colorOverTrail = instantColor;
            }

            // Custom data color, if present
            ParticleSystem.CustomDataModule customData = system.customData;
            if (customData.enabled)
            {
                // Both custom data streams get the target colour, but only when the module is
                // already enabled.
                customData.SetColor(ParticleSystemCustomData.Custom1, targetColor);
                customData.SetColor(ParticleSystemCustomData.Custom2, targetColor);
            }

            // Material color/tint through renderer property block.
            ParticleSystemRenderer renderer = system.GetComponent<ParticleSystemRenderer>();
            if (renderer != null)
            {
                // Reading the existing block first keeps values set earlier, such as the mesh
                // pass's colours, and overrides only these four names.
                MaterialPropertyBlock block = new MaterialPropertyBlock();
                renderer.GetPropertyBlock(block);

                block.SetColor("_Color", targetColor);
                block.SetColor("_TintColor", targetColor);
                block.SetColor("_BaseColor", targetColor);
                block.SetColor("_EmissionColor", targetColor);

                renderer.SetPropertyBlock(block);
            }

            // Rewrite the colour of particles that are already alive.
            ParticleSystem.Particle[] particles = new ParticleSystem.Particle[system.particleCount];
            int liveParticles = system.GetParticles(particles);
            for (int i = 0; i < liveParticles; i++)
            {
                particles[i].startColor = targetColor;
            }
            system.SetParticles(particles, liveParticles);
        }
    }

    /// <summary>
    /// Tints every Renderer, UI Graphic and CanvasRenderer on the object and, by default, on all
    /// its descendants, inactive ones included. Renderer colours go through a
    /// MaterialPropertyBlock, so the shared materials stay unchanged and each clone carries its own
    /// tint.
    /// </summary>
    public static void SetTheFuckingColorOfThisMesh(UnityEngine.GameObject target, UnityEngine.Color targetColor, bool includeChildren = true)
    {
        if (target == null)
        {
            return;
        }

        // GetComponentsInChildren<Transform> includes the root object itself.
        var targets = includeChildren
            ? target.GetComponentsInChildren<Transform>(true)
            : new[] { target.transform };

        foreach (Transform entry in targets)
        {
            GameObject obj = entry.gameObject;

            Renderer renderer = obj.GetComponent<Renderer>();
            if (renderer != null)
            {
                var block = new UnityEngine.MaterialPropertyBlock();
                // Fetching the current block first keeps overrides already on the renderer, which
                // is why later passes can layer on top of this one.
                renderer.GetPropertyBlock(block);
                foreach (var name in ColorPropertyNames)
                {
                    block.SetColor(name, targetColor);
                }
                renderer.SetPropertyBlock(block);
            }

            UnityEngine.UI.Graphic uiGraphic = obj.GetComponent<UnityEngine.UI.Graphic>();
            if (uiGraphic != null)
            {
                // UI elements are tinted directly through their colour property rather than a
                // property block.
                uiGraphic.color = targetColor;
            }

            UnityEngine.CanvasRenderer canvasRenderer = obj.GetComponent<UnityEngine.CanvasRenderer>();
            if (canvasRenderer != null)
            {
                canvasRenderer.SetColor(targetColor);
            }
        }
    }
}
}
