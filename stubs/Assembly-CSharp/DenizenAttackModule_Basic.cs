// Stand-in for the game's basic attack module: a denizen's list of melee, ranged and charge attacks and their tuning.
using System;
using System.Collections.Generic;

/// <summary>
/// Serializable data only: a list of attack entries, each a type with melee, ranged and charge
/// settings and a projectile's speed and bounces.
/// </summary>
[Serializable]
public class DenizenAttackModule_Basic : DenizenAttackModule
{
    public List<AttackClass> attacks = new List<AttackClass>();

    [Serializable]
    public class AttackClass
    {
        public AttackType attackType;
        public float attackCooldown;
        public float meleeAttackHitDamage;
        public float meleeAttackHitForce;
        public float meleeAttackHitUpForce;
        public float meleeStaminaDamage;
        public bool meleeAttackDropHang;
        public float dropHangMinimumStaminaThreshhold;
        public AttackProjectile attackProjectile;
        public int projectileCount;
        public float projectileMaximumAttackDistance;
        public float projectileSpread;
        public float projectileShootDelay;
        public float projectileLeadAmount;
        public float rangedAttackCooldown;
        public float chargeAttackDelay;
        public float chargeAttackDistance;
        public float chargeAttackBeginWait;
        public float chargeAttackReboundForce;

        public enum AttackType { Melee, Ranged, Charge }

        /// <summary>What a ranged attack shoots.</summary>
        [Serializable]
        public class AttackProjectile
        {
            public float speed;
            public int maxBounces;
        }
    }
}
