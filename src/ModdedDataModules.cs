using System;
using System.Globalization;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

/// <summary>
/// Small shared helpers used by more than one part of the patch.
/// </summary>
public static class SoulPatchData
{
    /// <summary>
    /// True only when the item has the requested numeric flag set
    /// to a positive value. Values that are not numeric are ignored.
    /// </summary>
    public static bool HasFlag(Item item, string key)
    {
        if (item == null || item.data == null) return false;

        // Matching on "key=" keeps a key from matching a longer key with the same start. "X=0.5"
        // counts; "X=0" and "X=abc" are skipped, and later entries are still checked.
        string prefix = key + "=";

        foreach (string value in item.data)
        {
            if (value == null || !value.StartsWith(
                prefix,
                StringComparison.Ordinal))
            {
                continue;
            }

            if (float.TryParse(
                    value.Substring(prefix.Length),
                    NumberStyles.Float,
                    CultureInfo.InvariantCulture,
                    out float amount)
                && amount > 0f)
            {
                return true;
            }
        }
        return false;
    }
}
/// <summary>
/// Returns a remembered item to the inventory two minutes after the
/// perk module starts.
/// </summary>
[Serializable]
public sealed class SoulItemReturnModule : PerkModule
{
    public Item Template;
    private float timeUntilReturn;
    private bool returned;

    public override void Initialize(Perk perk, bool firstTime)
    {
        base.Initialize(perk, firstTime);
        // The countdown restarts at 120 seconds on every Initialize, whether or not firstTime is
        // set.
        this.timeUntilReturn = 120f;
        this.returned = false;
    }

    public override void Update()
    {
        base.Update();

        // Once returned, the module does nothing more; it never removes its own perk.
        if (this.returned || this.Template == null) return;

        this.timeUntilReturn -= Time.deltaTime;
        // With no inventory, the timer keeps running below zero and the item returns as soon as an
        // inventory exists.
        if (this.timeUntilReturn <= 0f
            && Inventory.instance != null)
        {
            Inventory.instance.AddItemToInventoryCenter(
                this.Template.GetClone(null, false));
            this.returned = true;
        }
    }
}
/// <summary>
/// Recharges the assigned shoot item every Interval seconds using
/// the game's own Recharge() path.
/// </summary>
public sealed class AutoReloadHandItem : MonoBehaviour
{
    public HandItem_Shoot Shoot;
    public float Interval = 30f;
    private float elapsed;
    private void Update()
    {
        if (Shoot == null || Shoot.item == null || Interval <= 0f) return;
        elapsed += Time.deltaTime;
        if (elapsed < Interval) return;
        // The modulo keeps the overshoot: Interval 30 with elapsed 31.5 leaves 1.5. Recharge runs
        // at most once per frame, even after a long frame.
        elapsed %= Interval;
        Shoot.Recharge();
    }

    /// <summary>
    /// One static set is shared by every hand of every player. Entries stay until that hand's grip
    /// rises above 0.1.
    /// </summary>
    private static readonly HashSet<ENT_Player.Hand> ExhaustedHands =
        new HashSet<ENT_Player.Hand>();

    /// <summary>
    /// Keeps the strain of a no-overheat source item at 1 while its
    /// returning rebar is in flight.
    /// </summary>
    [HarmonyPatch(typeof(Projectile_ReturnRebar), "Update")]
    private static class SoulReturnRebarPatch
    {
        private static void Prefix(Projectile_ReturnRebar __instance)
        {
            // sourceItem is read from the Projectile base type by reflection.
            Item source = __instance == null
                ? null
                : HarmonyLib.AccessTools.Field(
                    typeof(Projectile), "sourceItem")
                    ?.GetValue(__instance) as Item;
            if (source != null
                && SoulPatchData.HasFlag(
                    source, "AwakenedNoOverheat"))
            {
                source.SetFirstDataStringsofType("strain", "1");
            }
        }
    }
    /// <summary>
    /// Resets the rapier dash timer for items flagged with a dash
    /// cooldown bonus.
    /// </summary>
    [HarmonyPatch(typeof(HandItem_Melee_Rapier), "Update")]
    private static class SoulRapierDashPatch
    {
        private static void Prefix(HandItem_Melee_Rapier __instance)
        {
            if (__instance == null || __instance.item == null
                || !SoulPatchData.HasFlag(
                    __instance.item, "AwakenedDashCooldown")) return;
            // Static field used by every HandItem_Melee_Rapier instance.
            System.Reflection.FieldInfo field =
                HarmonyLib.AccessTools.Field(
                    typeof(HandItem_Melee_Rapier), "lastDashTime");
            // Because the field is static, one flagged rapier resets the dash timer for every
            // rapier.
            field?.SetValue(null, 0f);
        }
    }
    /// <summary>
    /// Tracks hands whose grip has dropped to 0.1 or below and gives
    /// such a hand one extra grabWait cooldown until its grip recovers.
    /// </summary>
    [HarmonyPatch(typeof(ENT_Player), "HandStamina")]
    private static class ExhaustedHandGrabDelayPatch
    {
        private static void Prefix(
            ENT_Player __instance,
            ENT_Player.Hand curhand)
        {
            if (curhand == null) return;

            // A hand enters the set on the first low-grip call while grabWait is under 0.1. On
            // later low-grip calls, grabWait is kept at 0.11 or more.
            if (curhand.gripStrength > 0.1f)
            {
                ExhaustedHands.Remove(curhand);
            }
            else if (ExhaustedHands.Contains(curhand))
            {
                // Keep the previous grip value while triggering exactly one
                // extra grabWait cooldown for this hand.
                curhand.grabWait = Mathf.Max(curhand.grabWait, 0.11f);
            }
            else if (curhand.grabWait < 0.1f)
            {
                ExhaustedHands.Add(curhand);
            }
        }

        private static void Postfix(ENT_Player.Hand curhand)
        {
            if (curhand != null && curhand.gripStrength > 0.1f)
            {
                ExhaustedHands.Remove(curhand);
            }
        }
    }
}
