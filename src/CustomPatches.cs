/*
 * Harmony patches that change perk and buff behaviour in the game. Most of them take effect only
 * while a CustomUIManager toggle is on: "fun_limitless_perks" for the perk patches and
 * "fun_limitless_buffs" for the buff patches. The perk prefixes save a field in __state, scale it
 * by the perk's stack for one Update call, and restore it in a finalizer. Because of that restore,
 * the scaling never builds up from frame to frame.
 */
using HarmonyLib;
using System;
using UnityEngine;
using static Bralarel.WelveRel.EndlessConfiguration;

[HarmonyPatch(typeof(PerkModule_MassProximityEffect), "Update")]
public static class MassProximityStackPatcher
{
    [HarmonyPostfix]
    public static void Postfix(PerkModule_MassProximityEffect __instance, Perk ___perk)
    {
        // With the toggle off, the postfix does nothing and the game's own Update result stands.
        if (!CustomUIManager.GetToggleState("fun_limitless_perks")) return;

        if (ENT_Player.GetPlayer() != null && DEN_DeathFloor.instance != null && ___perk != null)
        {
            // This is the player's height above the death floor's surface.
            float currentDepth = ENT_Player.GetPlayer().transform.position.y - DEN_DeathFloor.GetHeight();

            if (currentDepth < __instance.massProximityDistance && DEN_DeathFloor.instance.IsActiveAndMoving())
            {
                // A stack below 1 counts as 1, so the multiplier is never less than
                // proximityMassSpeedMult. For example, a multiplier of 2 with 3 stacks gives 6.
                float safeStack = Mathf.Max(1f, ___perk.GetStackAmount());
                DEN_DeathFloor.instance.SetUpdateSpeedMultiplier(__instance.proximityMassSpeedMult * safeStack);

                // The method is looked up by reflection on every call. If it is not found,
                // faceMethod is null and the ?. skips the call. The null target means it is
                // invoked as a static method.
                var faceMethod = AccessTools.Method(typeof(DEN_Face), "SetGlobalUpdateSpeedMultiplier");
                faceMethod?.Invoke(null, new object[] { __instance.proximityMassSpeedMult * safeStack });
            }
        }
    }
}

[HarmonyPatch(typeof(PerkModule_ObjectSpawner), "Update")]
public static class ObjectSpawnerStackPatcher
{
    [HarmonyPrefix]
    public static void Prefix(PerkModule_ObjectSpawner __instance, Perk ___perk, out float __state)
    {
        // The original value is saved first, because the division below would otherwise compound
        // on every frame.
        __state = __instance.spawnFrequency;

        if (CustomUIManager.GetToggleState("fun_limitless_perks"))
        {
            // For example, a spawnFrequency of 10 with 4 stacks becomes 2.5 for this Update only.
            __instance.spawnFrequency /= Mathf.Max(1f, ___perk.GetStackAmount());
        }
    }

    [HarmonyFinalizer]
    public static void Finalizer(PerkModule_ObjectSpawner __instance, float __state)
    {
        // A finalizer runs after the original Update even if it throws, so the field is always put
        // back.
        __instance.spawnFrequency = __state;
    }
}

[HarmonyPatch(typeof(PerkModule_HungerMeter), "Update")]
public static class HungerMeterStackPatcher
{
    [HarmonyPrefix]
    public static void Prefix(PerkModule_HungerMeter __instance, Perk ___perk, out float __state)
    {
        __state = __instance.hungerDecayRate;

        if (CustomUIManager.GetToggleState("fun_limitless_perks"))
        {
            // For example, a decay rate of 0.5 with 3 stacks becomes 1.5 for this Update only.
            __instance.hungerDecayRate *= Mathf.Max(1f, ___perk.GetStackAmount());
        }
    }

    [HarmonyFinalizer]
    public static void Finalizer(PerkModule_HungerMeter __instance, float __state)
    {
        // This restores the unscaled rate saved by the prefix.
        __instance.hungerDecayRate = __state;
    }
}

[HarmonyPatch(typeof(ENT_Player), "Movement")]
public static class GravityBuffCapPatcher
{
    [HarmonyPrefix]
    public static void Prefix(ENT_Player __instance, ref float ___gravityMult, out float __state)
    {
        // The prefix saves gravityMult so the finalizer can undo the adjustment once Movement
        // finishes.
        __state = ___gravityMult;

        float rawGravity = 1f + __instance.curBuffs.GetBuff("addGravity");
        float safeBase = Mathf.Max(rawGravity, 0.2f);
        // The ratio is 1 whenever rawGravity is at least 0.2, so only low gravity is changed: the
        // game's gravity, gravityMult times rawGravity, is raised to gravityMult times 0.2. For
        // example, addGravity -0.9 gives rawGravity 0.1 and safeBase 0.2, so gravityMult is
        // doubled. At rawGravity 0 no ratio can raise it. This runs whatever the toggles are set to.
        if (rawGravity != 0f) ___gravityMult = ___gravityMult * (safeBase / rawGravity);
    }

    [HarmonyFinalizer]
    public static void Finalizer(ref float ___gravityMult, float __state)
    {
        ___gravityMult = __state;
    }
}
/// <summary>
/// Every prefix here returns true when "fun_limitless_buffs" is off, which lets the game's method
/// run unchanged.
/// </summary>
[HarmonyPatch]
public static class BuffPatches
{
    // ==========================================
    // UNLIMITED TIMER PATCH
    // ==========================================
    [HarmonyPatch(typeof(BuffContainer), "Update")]
    [HarmonyPrefix]
    public static bool Update_Prefix(BuffContainer __instance, ref bool __result)
    {
        if (!CustomUIManager.GetToggleState("fun_limitless_buffs")) return true;

        // Hijack the visual timer so it never runs out and fully fills its arrays
        __instance.buffTime = 1f;
        // A null list or null entries are skipped. Every remaining buff is refilled to maxAmount
        // on each Update.
        if (__instance.buffs != null)
        {
            for (int i = 0; i < __instance.buffs.Count; i++)
            {
                if (__instance.buffs[i] != null)
                {
                    __instance.buffs[i].amount = __instance.buffs[i].maxAmount;
                }
            }
        }

        // Return false = "Don't run the original timer logic. Keep stacking."
        __result = false;
        return false;
    }

    [HarmonyPatch(typeof(GameEntity), "RemoveBuff", new Type[] { typeof(string) })]
    [HarmonyPrefix]
    public static bool RemoveBuff_Prefix()
    {
        // Returning false skips the original removal, so buffs stay while the toggle is on. The
        // four prefixes cover both the string and the container overloads on GameEntity and
        // EntityBuff.
        if (!CustomUIManager.GetToggleState("fun_limitless_buffs")) return true;
        return false; // Abort!
    }

    [HarmonyPatch(typeof(GameEntity), "RemoveBuff", new Type[] { typeof(BuffContainer) })]
    [HarmonyPrefix]
    public static bool RemoveBuffByContainer_Prefix()
    {
        if (!CustomUIManager.GetToggleState("fun_limitless_buffs")) return true;
        return false; // Abort!
    }

    [HarmonyPatch(typeof(GameEntity.EntityBuff), "RemoveBuffContainer", new Type[] { typeof(string) })]
    [HarmonyPrefix]
    public static bool RemoveBuffContainer_Prefix()
    {
        if (!CustomUIManager.GetToggleState("fun_limitless_buffs")) return true;
        return false; // Abort!
    }

    [HarmonyPatch(typeof(GameEntity.EntityBuff), "RemoveBuffContainer", new Type[] { typeof(BuffContainer) })]
    [HarmonyPrefix]
    public static bool RemoveBuffContainerByContainer_Prefix()
    {
        if (!CustomUIManager.GetToggleState("fun_limitless_buffs")) return true;
        return false; // Abort!
    }
}
