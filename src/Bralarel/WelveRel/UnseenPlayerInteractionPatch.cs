/*
 * Records what the player last did to the world and lets Unseen deaths read as their own cause.
 * Harmony patches report a dropped item, a tossed grabbed prop and any entity the player damages
 * into shared static fields, each with its Time.time and a version counter. Two more patches
 * change a kill tagged unseen to the type unseen. When the game manager dies with that type, they
 * set the score screen's death text.
 */
namespace Bralarel.WelveRel;
using System;
using HarmonyLib;
using UnityEngine;

/// <summary>
/// Each report overwrites the last one of its kind. The version rises on every report, even for the
/// same object, so a change in it marks a new event where comparing objects alone would not.
/// </summary>
public static class UnseenPlayerInteractionTracker
{
    public static Item_Object droppedItem;
    public static Rigidbody tossedProp;
    public static GameEntity hitEntity;
    public static float droppedItemTime;
    public static float tossedPropTime;
    public static float hitEntityTime;
    public static int droppedItemVersion;
    public static int tossedPropVersion;
    public static int hitEntityVersion;

    public static void ReportDroppedItem(Item_Object item)
    {
        if (item == null)
        {
            return;
        }
        droppedItem = item;
        droppedItemTime = Time.time;
        droppedItemVersion++;
    }

    public static void ReportTossedProp(Rigidbody rigidbody)
    {
        if (rigidbody == null)
        {
            return;
        }
        tossedProp = rigidbody;
        tossedPropTime = Time.time;
        tossedPropVersion++;
    }

    public static void ReportHitEntity(GameEntity entity)
    {
        // Player entities are never recorded, so damage the player takes does not count as a hit.
        if (entity == null || entity is ENT_Player)
        {
            return;
        }
        hitEntity = entity;
        hitEntityTime = Time.time;
        hitEntityVersion++;
    }
}

[HarmonyPatch(typeof(Inventory), nameof(Inventory.DropItemIntoWorld))]
public static class UnseenPlayerDropItemPatch
{
    [HarmonyPostfix]
    public static void Postfix(Inventory __instance, Item item)
    {
        if (__instance == null || item == null || __instance != Inventory.instance)
        {
            return;
        }
        UnseenPlayerInteractionTracker.ReportDroppedItem(item.GetDropObject(true));
    }
}

[HarmonyPatch(typeof(ENT_Player), nameof(ENT_Player.DropGrabbedProp))]
public static class UnseenPlayerTossPropPatch
{
    [HarmonyPrefix]
    public static void Prefix(ENT_Player __instance, int hand, out Rigidbody __state)
    {
        __state = null;
        if (__instance == null || __instance != ENT_Player.GetPlayer() || hand < 0 || hand >= __instance.hands.Length
            || __instance.hands[hand].grabTarget == null)
        {
            return;
        }
        __state = __instance.hands[hand].grabTarget.GetRigidbody();
    }

    [HarmonyPostfix]
    public static void Postfix(Rigidbody __state)
    {
        UnseenPlayerInteractionTracker.ReportTossedProp(__state);
    }
}

[HarmonyPatch(typeof(GameEntity), nameof(GameEntity.Damage))]
public static class UnseenPlayerDamagePatch
{
    [HarmonyPostfix]
    public static void Postfix(GameEntity __instance, Damageable.DamageInfo info)
    {
        var player = ENT_Player.GetPlayer();
        if (__instance == null || info == null || player == null)
        {
            return;
        }
        // Any one link to the player counts: the player entity as source, its game object as
        // source object, or a player tag.
        if (info.sourceEntity == player || info.sourceObject == player.gameObject || info.HasTag("player"))
        {
            UnseenPlayerInteractionTracker.ReportHitEntity(__instance);
        }
    }
}

[HarmonyPatch(typeof(ENT_Player), nameof(ENT_Player.Kill), new Type[] { typeof(string), typeof(Damageable.DamageInfo) })]
public static class UnseenPlayerKillPatch
{
    [HarmonyPrefix]
    public static void Prefix(ref string type, Damageable.DamageInfo damageInfo)
    {
        // Overwrites the kill type before the original Kill runs, whatever type the caller passed.
        if (damageInfo != null && damageInfo.HasTag("unseen"))
        {
            type = "unseen";
        }
    }
}

[HarmonyPatch(typeof(CL_GameManager), nameof(CL_GameManager.Die))]
public static class UnseenDeathMessagePatch
{
    [HarmonyPostfix]
    public static void Postfix(string type)
    {
        // The match ignores case, so Unseen or UNSEEN also sets the text.
        if (!string.Equals(type, "unseen", StringComparison.OrdinalIgnoreCase) || CL_GameManager.gMan == null
            || CL_GameManager.gMan.statManager == null)
        {
            return;
        }
        CL_GameManager.gMan.statManager.GetScoreScreen(false).SetDeathText("Inspected");
    }
}
