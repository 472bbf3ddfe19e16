/*
 * With a 25% chance, and only when the "fun_boost_roaches" toggle is on, a starting roach's pickup
 * is turned into a perk item. Ten stacking perks are defined once and added to the base asset
 * database on first use. The postfix swaps the Item_Object for a JSON copy and gives it copied
 * item data whose only module grants one random perk on entering the inventory. It then registers
 * a disabled clone under that perk's id.
 */
using HarmonyLib;
using MortarLib;
using WelveRelTrue;
using Bralarel.WelveRel;
using static Bralarel.WelveRel.EndlessConfiguration;
using System.Collections.Generic;
using UnityEngine;

[HarmonyPatch(typeof(DEN_Roach), "Start")]
public class RoachPatch
{
    /// <summary>
    /// Each perk stacks up to 1000 times and has a buff duration of -1. The three addCapacity perks
    /// differ only in slots per stack: 3, 2 and 1.
    /// </summary>
    public static List<Perk> perkList = new List<Perk>
    {
        new PerkBuilder("perk_roach_jump_buff", "Jump Roach")
        .WithStacking(true, 1000)
        .WithDescription( "Each stack of this roach gives +5% jump height.")
        .WithBuff(
            buffId: "roach_jump_height",
            type: "addJump",
            value: 0.05f,
            duration: -1f
        )
        .Build(),
        new PerkBuilder("perk_roach_reach_buff", "Reach Roach")
        .WithStacking(true, 1000)
        .WithDescription("Each stack of this roach gives +5% reach.")
        .WithBuff(
            buffId: "roach_reach",
            type: "addReach",
            value: 0.05f,
            duration: -1f
        )
        .Build(),
        new PerkBuilder("perk_roach_gravity_buff", "Gravity Roach")
        .WithStacking(true, 1000)
        .WithDescription("Each stack of this roach gives -5% gravity.")
        .WithBuff(
            buffId: "roach_gravity",
            type: "addGravity",
            value: -0.05f,
            duration: -1f
        )
        .Build(),
        new PerkBuilder("perk_roach_climb_speed_buff", "Climb Speed Roach")
        .WithStacking(true, 1000)
        .WithDescription("Each stack of this roach gives +10% climb speed.")
        .WithBuff(
            buffId: "roach_climb_speed",
            type: "addClimb",
            value: 0.1f,
            duration: -1f
        )
        .Build(),
        new PerkBuilder("perk_roach_recoil_buff", "Recoil Roach")
        .WithStacking(true, 1000)
        .WithDescription("Each stack of this roach gives +0.15 weapon recoil.")
        .WithBuff(
            buffId: "roach_weapon_recoil",
            type: "weaponRecoil",
            value: 0.15f,
            duration: -1f
        )
        .Build(),
        new PerkBuilder("perk_roach_weapon_speed_buff", "Weapon Speed Roach")
        .WithStacking(true, 1000)
        .WithDescription("Each stack of this roach gives +5% weapon speed.")
        .WithBuff(
            buffId: "roach_weapon_speed",
            type: "weaponSpeedUp",
            value: 0.05f,
            duration: -1f
        )
        .Build(),
        new PerkBuilder("perk_roach_stamina_buff", "Stamina Roach")
        .WithStacking(true, 1000)
        .WithDescription("Each stack of this roach gives +5% maximum stamina.")
        .WithBuff(
            buffId: "roach_stamina",
            type: "addStamina",
            value: 0.05f,
            duration: -1f
        )
        .Build(),
        new PerkBuilder("perk_roach_inventory1", "Microscopic Roach")
        .WithStacking(true, 1000)
        .WithDescription("Each stack of this roach gives +3 inventory slots.")
        .WithBuff(
            buffId: "roach_inventory1",
            type: "addCapacity",
            value: 3f,
            duration: -1f
        )
        .Build(),
        new PerkBuilder("perk_roach_inventory2", "Tiny Roach")
        .WithStacking(true, 1000)
        .WithDescription("Each stack of this roach gives +2 inventory slots.")
        .WithBuff(
            buffId: "roach_inventory2",
            type: "addCapacity",
            value: 2f,
            duration: -1f
        )
        .Build(),
        new PerkBuilder("perk_roach_inventory3", "Small Roach")
        .WithStacking(true, 1000)
        .WithDescription("Each stack of this roach gives +1 inventory slot.")
        .WithBuff(
            buffId: "roach_inventory3",
            type: "addCapacity",
            value: 1f,
            duration: -1f
        )
        .Build()
    };

    /// <summary>
    /// This flag is set only after a registration succeeds, so a call made while the base asset
    /// database is still null is retried by the next converted roach.
    /// </summary>
    private static bool perksRegistered = false;

    public static void RegisterPerks()
    {
        if (perksRegistered) return;

        var baseAssetDb = CL_AssetManager.GetBaseAssetDatabase();
        if (baseAssetDb == null) return;

        foreach (var perk in perkList)
        {
            if (!baseAssetDb.perkAssets.Contains(perk))
            {
                baseAssetDb.perkAssets.Add(perk);
            }
        }

        perksRegistered = true;
    }

    public static void Postfix(DEN_Roach __instance)
    {
        // Random.value lies in [0,1], so values above 0.25 leave about three roaches in four
        // unchanged. This roll happens before the toggle check.
        if (Random.value > 0.25f) return;

        if (!CustomUIManager.GetToggleState("fun_boost_roaches")) return;

        // The asset manager is initialized first because RegisterPerks needs the base asset
        // database and returns early while it is null.
        CL_AssetManager.InitializeAssetManager();
        RegisterPerks();

        GameObject go = __instance.gameObject;

        // Handle Item_Object safely
        Item_Object item_Object = go.GetComponent<Item_Object>();

        if (item_Object == null) return;

        // Pickup stuff needs to be destroyed immediately after instantiating
        DuplicateComponent(item_Object, go);
        // DestroyImmediate removes the old component at once, unlike the deferred Destroy, so the
        // GetComponent call below returns the copy and not the original.
        Object.DestroyImmediate(item_Object);

        // Re-reference the new Item_Object after duplication
        item_Object = go.GetComponent<Item_Object>();

        ProcGen.SetTheFuckingColorOfThisMesh(__instance.gameObject, Color.blue);

        // The item data is replaced with a JSON copy, so the module and prefab-name changes below
        // edit this roach's own Item and not the original object.
        item_Object.itemData = DuplicateItem(item_Object.itemData);

        var module = new ItemExecutionModule_PerkAdder()
        {
            onEnterInventory = true,
            onPickupAndDrop = false,
            excludeInHand = false,
            GetPerks = new List<Perk>()
        };

        if (perkList != null && perkList.Count > 0)
        {
            // Random.Range with int bounds excludes the upper bound, so Range(0, 10) yields 0 to
            // 9, and any of the ten perks can be drawn.
            Perk perk = perkList[Random.Range(0, perkList.Count)];
            module.GetPerks.Add(perk);
        }

        item_Object.itemData.executionModules = new List<ItemExecutionModule> { module };
        // The perk id becomes the prefab name, so every roach given the same perk maps to one
        // runtime cache name, for example perk_roach_stamina_buff.
        item_Object.itemData.prefabName = module.GetPerks[0].id;
        item_Object.gameObject.name = item_Object.itemData.prefabName;

        var cachePrefab = Object.Instantiate(item_Object.gameObject);
        cachePrefab.name = item_Object.itemData.prefabName;
        // The clone is deactivated so the cached template stays inert in the scene, while the live
        // item_Object stays on the roach.
        cachePrefab.SetActive(false);

        // THIS IS SO IMPORTANT
        EndlessConfiguration.RegisterRuntimeObject(cachePrefab);
        WishboneStuff.AddItemToBaseDatabase(cachePrefab);
        
        module.Initialize(item_Object.itemData);
    }

    public static T DuplicateComponent<T>(T original, GameObject destination) where T : Component
    {
        // AddComponent uses the static type T. JsonUtility then copies the original's serialized
        // fields onto the new component, and fields Unity does not serialize keep their defaults.
        T copy = destination.AddComponent<T>();

        string json = JsonUtility.ToJson(original);
        JsonUtility.FromJsonOverwrite(json, copy);

        return copy;
    }

    public static Item DuplicateItem(Item original)
    {
        Item copy = new Item();

        string json = JsonUtility.ToJson(original);
        JsonUtility.FromJsonOverwrite(json, copy);

        return copy;
    }
}
