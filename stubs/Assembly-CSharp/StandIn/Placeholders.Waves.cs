// Stand-in only: the blank content of the enemy waves and the trinket roaches: the denizen prefabs the waves spawn by
// name, a level in a closed room of walls, and a roach that can be picked up.
using System.Collections.Generic;
using UnityEngine;
using Attack = DenizenAttackModule_Basic.AttackClass;

namespace StandIn
{
    public static partial class Placeholders
    {
        /// <summary>The prefabs the waves spawn by name, each with a renderer and 10 health: Denizen_Bloodbug (a flier with
        /// a melee and a charge attack), Denizen_Bloodbug_Spitter (a flier with a ranged attack), Denizen_Hopper (a melee
        /// denizen), Denizen_Drone and Denizen_Drone_Buddy, Denizen_Barnacle_Small (one tongue), Denizen_Gasbag_Vernal,
        /// Denizen_Roach_Explosive and Prop_Barrel_Explosive.</summary>
        public static void AddWaveDenizens()
        {
            Denizen<DEN_BasicDenizen_Flier>("Denizen_Bloodbug").attackModule = Attacks(
                new Attack { attackType = Attack.AttackType.Melee, attackCooldown = 1f, meleeAttackHitDamage = 5f },
                new Attack { attackType = Attack.AttackType.Charge, attackCooldown = 2f, meleeAttackHitDamage = 10f, chargeAttackDistance = 10f });
            Denizen<DEN_BasicDenizen_Flier>("Denizen_Bloodbug_Spitter").attackModule = Attacks(new Attack
            {
                attackType = Attack.AttackType.Ranged, projectileCount = 1, rangedAttackCooldown = 2f, projectileMaximumAttackDistance = 30f,
                attackProjectile = new Attack.AttackProjectile { speed = 20f },
            });
            Denizen<DEN_BasicDenizen>("Denizen_Hopper").attackModule = Attacks(new Attack { attackType = Attack.AttackType.Melee, attackCooldown = 1f, meleeAttackHitDamage = 5f });
            Denizen<DEN_Drone>("Denizen_Drone").flySpeed = 5f;
            Denizen<DEN_Drone>("Denizen_Drone_Buddy").flySpeed = 5f;
            DEN_Barnacle barnacle = Denizen<DEN_Barnacle>("Denizen_Barnacle_Small");
            barnacle.tongueInterface = new Barnacle_Tongue_Interface_Module_Basic { tongues = { new Barnacle_Tongue_Basic { tongue = Child<Transform>(barnacle, "Barnacle_Tongue_0") } } };
            Denizen<DEN_Gasbag>("Denizen_Gasbag_Vernal").explodeDamage = 20f;
            Denizen<GameEntity>("Denizen_Roach_Explosive");
            Denizen<GameEntity>("Prop_Barrel_Explosive");
        }

        static T Denizen<T>(string name) where T : GameEntity
        {
            var denizen = Prefab(name, typeof(T), typeof(Renderer)).GetComponent<T>();
            denizen.health = denizen.maxHealth = 10f;
            return denizen;
        }

        static DenizenAttackModule_Basic Attacks(params Attack[] attacks) => new DenizenAttackModule_Basic { attacks = new List<Attack>(attacks) };

        /// <summary>A level at this position in a closed room of walls (layer 0) 10 wide, 10 deep and 30 high, with its
        /// entrance 2 above the floor and its exit 2 below the ceiling.</summary>
        public static M_Level WalledLevel(Vector3 position)
        {
            M_Level level = Level("M_Walled_Room", Quaternion.identity, Quaternion.identity);
            level.transform.position = position;
            level.levelEntrance.localPosition = new Vector3(0f, 2f, 0f);
            level.levelExit.localPosition = new Vector3(0f, 28f, 0f);
            foreach (var (center, size) in new[]
            {
                (new Vector3(-5.5f, 15f, 0f), new Vector3(1f, 32f, 12f)), (new Vector3(5.5f, 15f, 0f), new Vector3(1f, 32f, 12f)),
                (new Vector3(0f, 15f, -5.5f), new Vector3(12f, 32f, 1f)), (new Vector3(0f, 15f, 5.5f), new Vector3(12f, 32f, 1f)),
                (new Vector3(0f, -0.5f, 0f), new Vector3(12f, 1f, 12f)), (new Vector3(0f, 30.5f, 0f), new Vector3(12f, 1f, 12f)),
            })
            {
                var wall = Child<BoxCollider>(level, "Wall");
                wall.center = center;
                wall.size = size;
            }
            return level;
        }

        /// <summary>A roach in the world at this position that is an item too (Item_Roach), with a renderer.</summary>
        public static DEN_Roach Roach(Vector3 position)
        {
            var roach = new GameObject("Denizen_Roach", typeof(DEN_Roach), typeof(Item_Object), typeof(Renderer));
            roach.transform.position = position;
            roach.GetComponent<Item_Object>().itemData = new Item { prefabName = "Item_Roach", itemName = "Roach", inventoryScale = 1f };
            return roach.GetComponent<DEN_Roach>();
        }
    }
}
