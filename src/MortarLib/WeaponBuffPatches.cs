/*
 * Harmony patches read player buff amounts through GameUtils and apply them to held weapons after
 * the game's own logic runs. Postfixes on Update for shooting and melee items rewrite the animator
 * speed every frame from speed-up and speed-down buffs, with the melee slowdown weighted by how
 * far the swing has progressed. Postfixes on Shoot, Hit and OnChargeAttack apply recoil only when
 * the recoil buff is positive. A prefix blocks grip strength damage while the ironGrip buff is
 * held.
 */
using HarmonyLib;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace MortarLib {
    [HarmonyPatch(typeof(HandItem_Shoot), "Update")]
    public class Patch_HandItem_Shoot_Speed {
        private static void Postfix(HandItem_Shoot __instance) {
            if (__instance.anim == null || __instance.hand == null) return;

            float speed = 1f;
            speed += GameUtils.GetPlayerBuffAmount("weaponSpeedUp");
            speed -= GameUtils.GetPlayerBuffAmount("weaponSpeedDown");

            // The 0.04 floor keeps a large slowdown from stopping or reversing the animation; with
            // no speed-up and a 1.5 slowdown, speed is -0.5 and is raised to 0.04.
            __instance.anim.speed = Mathf.Max(0.04f, speed);
        }
    }

    [HarmonyPatch(typeof(HandItem_Melee), "Update")]
    public class Patch_HandItem_Melee_Speed {
        // Scales the weapon slowdown buff over the course of the swing animation.
        private static readonly AnimationCurve SlowIntensityCurve = new AnimationCurve(
            new Keyframe(0f, 3f),   // Start of swing: strong slowdown
            new Keyframe(0.05f, 0f),        // Swing start: full speed
            new Keyframe(1f, 0.2f)          // End of swing: slight slowdown
        );

        private static void Postfix(HandItem_Melee __instance) {
            if (__instance.anim == null || __instance.hand == null) return;

            float speed = 1f;
            speed += GameUtils.GetPlayerBuffAmount("weaponSpeedUp");

            float downBuff = GameUtils.GetPlayerBuffAmount("weaponSpeedDown");
            // Only a positive slowdown is applied, so a zero or negative value leaves melee speed
            // set by the speed-up buff alone.
            if (downBuff > 0) {
                AnimatorStateInfo stateInfo = __instance.anim.GetCurrentAnimatorStateInfo(0);
                // normalizedTime keeps counting past 1 as a state loops, so the remainder keeps
                // the curve lookup within one swing.
                float normalizedTime = stateInfo.normalizedTime % 1f;

                // At time 0 the multiplier is 3, so a 0.5 slowdown subtracts 1.5 and gives -0.5,
                // which is then clamped; at 0.05 the multiplier is 0 and there is no slowdown.
                float timeMultiplier = SlowIntensityCurve.Evaluate(normalizedTime);
                speed -= downBuff * timeMultiplier;
            }

            __instance.anim.speed = Mathf.Max(0.04f, speed);
        }
    }

    [HarmonyPatch(typeof(HandItem_Shoot), "Shoot")]
    public class Patch_HandItem_Shoot_Recoil {
        public static void Postfix() {
            float recoil = GameUtils.GetPlayerBuffAmount("weaponRecoil");
            if (recoil > 0) {
                GameUtils.ApplyRecoil(recoil);
            }
        }
    }

    [HarmonyPatch(typeof(HandItem_Melee), "Hit")]
    public class Patch_HandItem_Melee_Hit_Recoil {
        public static void Postfix() {
            float recoil = GameUtils.GetPlayerBuffAmount("weaponRecoil");
            if (recoil > 0) {
                // Light melee hit recoil
                GameUtils.ApplyRecoil(recoil * 0.65f);
            }
        }
    }

    [HarmonyPatch(typeof(HandItem_Melee), "OnChargeAttack")]
    public class Patch_HandItem_Melee_Charge_Recoil {
        public static void Postfix() {
            float recoil = GameUtils.GetPlayerBuffAmount("weaponRecoil");
            if (recoil > 0) {
                // Full melee charge swing recoil
                GameUtils.ApplyRecoil(recoil);
            }
        }
    }

    [HarmonyPatch(typeof(ENT_Player.Hand), "DamageGripStrength")]
    public class Patch_PlayerHand_IronGrip {
        /// <summary>
        /// Harmony runs the original method only when a prefix returns true.
        /// </summary>
        public static bool Prefix() {
            // Skip grip strength damage while the Iron Grip buff is active
            return !GameUtils.HasPlayerBuff("ironGrip");
        }
    }
}
