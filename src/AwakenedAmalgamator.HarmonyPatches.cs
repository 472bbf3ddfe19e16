/*
 * Hooks game methods with Harmony so the amalgamator's rules take effect: infused ammo on shoot
 * items, spawn grace against rat-king damage, starter items for the Student setting, crafting
 * through TryCraft, and keeping infused items instead of destroying them. Prefixes that return
 * false skip the original method; the others run before or after it.
 * allowAwakenedCraftingWithInventoryOpen is shared state: the crafter Update prefix sets it, the
 * IsShowingInventory prefix reads it during that Update, and the Update postfix and finalizer
 * clear it. A transpiler swaps the piton Instantiate call for InstantiatePlacedPiton.
 */
using System;
using System.Reflection;
using System.Collections.Generic;
using System.Collections;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

public static partial class AwakenedAmalgamator
{
    [HarmonyPatch(typeof(HandItem_Shoot), "Initialize")]
    private static class InfusedShootItemPatch
    {
        /// <summary>
        /// Runs after the game's own Initialize, so the values set here replace the defaults it
        /// loaded.
        /// </summary>
        private static void Postfix(HandItem_Shoot __instance)
        {
            if (__instance == null || __instance.item == null)
            {
                return;
            }

            int tier = ParseDataInt(__instance.item, "AwakenedAmmoTier");
            int capacity = ParseDataInt(__instance.item, "AwakenedAmmoCapacity");

            // A positive AwakenedAmmoCapacity wins over the tier; the tier branch runs only when
            // no capacity is set.
            if (capacity > 0)
            {
                // The item becomes a fixed-capacity ammo weapon that cannot be reloaded and is
                // neither destroyed nor dropped after a shot.
                __instance.useAmmo = true;
                __instance.canReload = false;
                __instance.destroyItemAfterShoot = false;
                __instance.dropOnlyItemAfterShoot = false;
                __instance.maxAmmo = capacity;

                int currentShots = capacity;
                string savedAmmo = __instance.item.GetFirstDataStringByType("ammo", false);
                if (!String.IsNullOrEmpty(savedAmmo)
                    && Int32.TryParse(savedAmmo, out int restoredAmmo))
                {
                    // Saved ammo is clamped into range: with capacity 5, a saved "9" restores 5
                    // and "-2" restores 0; a missing or non-numeric value leaves the item full.
                    currentShots = Mathf.Clamp(restoredAmmo, 0, capacity);
                }

                // ShootAmmoField comes from reflection; if it was not found, the in-memory count
                // is left alone but the ammo data string is still written.
                ShootAmmoField?.SetValue(__instance, currentShots);
                // Writing the count with invariant culture keeps it readable by the Int32.TryParse
                // calls here and in the Destroy prefix.
                __instance.item.SetFirstDataStringsofType(
                    "ammo",
                    currentShots.ToString(
                        System.Globalization.CultureInfo.InvariantCulture));
            }
            else if (tier > 0)
            {

                // Tier 2 and up multiply capacity, so maxAmmo 4 at tier 3 becomes 12; fill per
                // ammo is scaled too, but only when it is positive.
                if (tier >= 2)
                {
                    __instance.maxAmmo *= tier;
                    if (__instance.fillAmountPerAmmo > 0)
                    {
                        __instance.fillAmountPerAmmo *= tier;
                    }
                }

                // Tier 1 keeps the default capacity but starts the item full and records that
                // count in its data.
                if (tier == 1)
                {
                    int initialAmmo = __instance.GetMaxAmmo();
                    ShootAmmoField?.SetValue(__instance, initialAmmo);
                    __instance.item.SetFirstDataStringsofType("ammo", initialAmmo.ToString(
                        System.Globalization.CultureInfo.InvariantCulture));
                }
            }
        }
    }

    [HarmonyPatch(typeof(UT_DamageTrigger), "Damage")]
    private static class RatKingSpawnDamagePatch
    {
        [HarmonyPrefix]
        private static bool PreventSpawnDamage(UT_DamageTrigger __instance)
        {
            AmalgamatorRatKingSpawnGrace grace =
                __instance.GetComponentInParent<AmalgamatorRatKingSpawnGrace>();
            // Returning false skips the original Damage; with no grace component, or once
            // Time.time reaches DamageEnabledAt, damage goes ahead.
            return grace == null || Time.time >= grace.DamageEnabledAt;
        }
    }
    [HarmonyPatch(typeof(M_Gamemode), "Initialize")]
    private static class GamemodeInitializePatch
    {
        /// <summary>
        /// As a prefix this runs first, so recipes, assets and the Student perks are registered
        /// before the original Initialize runs.
        /// </summary>
        private static void Prefix()
        {
            RegisterAllRecipes();
            EnsureAssets();
            WelveRelTrue.StudentPerks.EnsureRegistered();
        }
    }

    [HarmonyPatch(typeof(Item), "InitializeItemData")]
    private static class RuntimeItemDataPatch
    {
        /// <summary>
        /// The same two calls run again in the hand prefix below, so an item is prepared whether it
        /// arrives through data initialization or directly in a hand.
        /// </summary>
        private static void Postfix(Item __instance)
        {
            RestoreRuntimeItemReferences(__instance);
            PrepareCraftedVariant(__instance);
        }
    }

    [HarmonyPatch(typeof(Item), "InitializeInHand")]
    private static class RuntimeItemHandPatch
    {
        private static void Prefix(Item __instance)
        {
            RestoreRuntimeItemReferences(__instance);
            PrepareCraftedVariant(__instance);

            // Drop the applied-buff and recoil markers before the item is drawn.
            __instance?.data?.RemoveAll(value =>
                value != null
                && (value.StartsWith(
                        "AwakenedBuffValueApplied=",
                        StringComparison.Ordinal)
                    || value.StartsWith(
                        "AwakenedRecoilApplied=",
                        StringComparison.Ordinal)
                    || value.StartsWith(
                        "AwakenedPowerRecoilApplied=",
                        StringComparison.Ordinal)));
        }

        private static void Postfix(
            Item __instance,
            ENT_Player.Hand h)
        {
            // Keep the injector's X scale positive while it is held in hand 0.
            if (__instance == null
                || h == null
                || h.id != 0
                || (__instance.prefabName != "Item_Injector"
                    && __instance.prefabName != CombinedBuffItemId))
            {
                return;
            }

            // Only hand 0 holding an injector or the combined buff item gets this far.
            HandItem handItem = __instance.GetHandItem();
            if (handItem == null)
            {
                return;
            }

            Vector3 scale = handItem.transform.localScale;
            // Taking the absolute value turns a mirrored X scale of -1 into 1 and leaves an
            // already positive scale unchanged.
            scale.x = Mathf.Abs(scale.x);
            handItem.transform.localScale = scale;

            // The component is added once and then reused; HandItem is reassigned on every call so
            // it points at the current hand item, which it then corrects every frame.
            InjectorLeftHandAnimationFix fix =
                handItem.GetComponent<InjectorLeftHandAnimationFix>();
            if (fix == null)
            {
                fix = handItem.gameObject.AddComponent<
                    InjectorLeftHandAnimationFix>();
            }
            fix.HandItem = handItem;
        }
    }


    [HarmonyPatch(typeof(Inventory), "IsShowingInventory")]
    private static class AwakenedCraftingInventoryPatch
    {
        private static bool Prefix(ref bool __result)
        {
            // The flag is true only during an awakened crafter's Update, so at any other time the
            // original IsShowingInventory runs unchanged.
            if (!allowAwakenedCraftingWithInventoryOpen)
            {
                return true;
            }

            // Reporting false lets crafting go ahead while the inventory is open, and returning
            // false skips the original method.
            __result = false;
            return false;
        }
    }


    [HarmonyPatch(typeof(M_Gamemode), "StartFreshGamemode")]
    private static class StartFreshGamemodePatch
    {
        private static void Prefix()
        {
            // Runs before the fresh run starts, so the recipe blacklist and craft buff perks from
            // the previous run are cleared first.
            StudentRecipeBlacklist.Clear();
            ClearCraftBuffPerks(ENT_Player.GetPlayer());
            EnsureAssets();
        }

        private static void Postfix(M_Gamemode __instance)
        {
            // Starter changes apply only when the Student setting is active and an inventory
            // exists.
            if (__instance == null
                || !__instance.HasActiveSetting(StudentSettingId)
                || Inventory.instance == null)
            {
                return;
            }

            ENT_Player player = ENT_Player.GetPlayer();
            // The Student perk is added only if the player lacks it, so repeated starts do not
            // stack it.
            if (player != null
                && player.GetPerk(StudentPerkId) == null)
            {
                player.AddPerk(GetStudentPerk(), 1, true);
            }

            RemoveStudentStartingHammer();
            AddStarterItem(ItemId);
            AddStarterItem(PestleItemId);
            AddStudentStarterNote();
        }

        private static void RemoveStudentStartingHammer()
        {
            if (Inventory.instance.bagItems == null)
            {
                return;
            }

            // Iterates a copy so the loop is unaffected if Destroy removes the hammer from
            // bagItems.
            foreach (Item item in Inventory.instance.bagItems.ToArray())
            {
                if (item != null && item.prefabName == Hammer)
                {
                    item.Destroy(true);
                }
            }
        }

        private static void AddStarterItem(string id)
        {
            // A bag item with the same prefab name means nothing is added, so each starter item is
            // given at most once.
            foreach (Item item in Inventory.instance.bagItems)
            {
                if (item != null && item.prefabName == id)
                {
                    return;
                }
            }

            Item_Object source = CL_AssetManager.GetItemObjectPrefab(id, "");
            if (source != null)
            {
                Inventory.instance.AddItemToInventoryCenter(
                    source.itemData.GetClone(source.itemData, false));
            }
        }

        private static void AddStudentStarterNote()
        {
            foreach (Item existing in Inventory.instance.bagItems)
            {
                // The AwakenedStudentNote marker set below is how an earlier note is recognized,
                // so no second note is added while the first is still in the bag.
                if (existing != null
                    && GetCustomData(existing, "AwakenedStudentNote") == "1")
                {
                    return;
                }
            }

            Item_Object source = CL_AssetManager.GetItemObjectPrefab(
                "Item_Note_01", "");
            if (source == null || source.itemData == null)
            {
                return;
            }

            Item note = source.itemData.GetClone(source.itemData, false);
            // The note's data modules are replaced by one random-text module, whose strings list
            // is a new copy of StudentNoteTexts rather than the shared list itself.
            note.dataModules = new List<Item_Data>
            {
                new Item_Data_Text_Random
                {
                    strings = new List<string>(StudentNoteTexts)
                }
            };
            SetCustomData(note, "AwakenedStudentNote", "1");
            Inventory.instance.AddItemToInventoryCenter(note);
        }
    }

    [HarmonyPatch(typeof(HandItem_Crafter), "TryCraft")]
    private static class TryCraftPatch
    {
        private static bool Prefix(HandItem_Crafter __instance)
        {
            // For a non-awakened crafter the original TryCraft runs only for the Craftcube
            // artifact or when the instance or its item is null; every other crafter is blocked.
            if (!IsAwakened(__instance))
            {
                return __instance == null || __instance.item == null
                    || __instance.item.prefabName == "Item_Artifact_Craftcube";
            }

            // ProcessCraft returning true means the awakened craft was handled here, so the
            // original is skipped.
            return !ProcessCraft(__instance);
        }
    }

    [HarmonyPatch(typeof(Item), "Destroy")]
    private static class PreserveInfusedShootItemPatch
    {
        private static bool Prefix(Item __instance)
        {
            if (__instance == null)
            {
                return true;
            }

            // An item is kept only with a positive AwakenedAmmoCapacity and saved ammo above zero:
            // capacity 6 with ammo "3" is kept, while ammo "0" lets it be destroyed.
            int patchedCapacity = ParseDataInt(
                __instance,
                "AwakenedAmmoCapacity");
            bool hasSavedAmmo = Int32.TryParse(
                __instance.GetFirstDataStringByType("ammo", false),
                out int savedShots)
                && savedShots > 0;
            if (patchedCapacity <= 0 || !hasSavedAmmo)
            {
                // Items flagged for a soul return come back later through a perk.
                if (!__instance.hasBeenDestroyed
                    && ParseDataInt(
                        __instance,
                        "AwakenedSoulItemReturn") > 0)
                {
                    ENT_Player player = ENT_Player.GetPlayer();
                    if (player != null)
                    {
                        player.AddPerk(
                            GetSoulItemReturnPerk(__instance.GetClone(
                                null, false)),
                            1,
                            true);
                    }
                }
                return true;
            }

            // Keep the item with its saved ammo instead of destroying it.
            __instance.SetUsed(false);

            // The used flag and the animator's ammo integer are reset so the held weapon shows the
            // saved count again.
            HandItem_Shoot shootItem =
                __instance.GetHandItem() as HandItem_Shoot;
            if (shootItem != null)
            {
                shootItem.used = false;
                if (shootItem.anim != null
                    && !String.IsNullOrEmpty(
                        shootItem.ammoAnimationIntegerName))
                {
                    shootItem.anim.SetInteger(
                        shootItem.ammoAnimationIntegerName,
                        savedShots);
                }
            }

            // Falls back to the global inventory when the item has none; with neither, the item is
            // simply not destroyed.
            Inventory inventory = __instance.inventory ?? Inventory.instance;
            if (inventory == null)
            {
                return false;
            }

            // If it is already in a current hand, leave it there.
            if (inventory.itemHands != null)
            {
                foreach (Inventory.ItemHand itemHand in inventory.itemHands)
                {
                    if (itemHand != null && itemHand.currentItem == __instance)
                    {
                        return false;
                    }
                }
            }

            // Otherwise put it into an empty hand before falling back to
            // pouches or the inventory.
            if (inventory.itemHands != null)
            {
                // Only hands that are empty and have a hand object are considered, and the first
                // one found takes the item.
                foreach (Inventory.ItemHand itemHand in inventory.itemHands)
                {
                    if (itemHand == null
                        || itemHand.currentItem != null
                        || itemHand.hand == null)
                    {
                        continue;
                    }

                    inventory.AddItemToHand(__instance, itemHand.hand);
                    return false;
                }
            }

            if (inventory.pockets != null)
            {
                foreach (Inventory.Pocket pocket in inventory.pockets)
                {
                    if (pocket != null
                        && pocket.pouch != null
                        && pocket.pouch.CanAddItemToPouch(__instance))
                    {
                        pocket.pouch.AddItemToPouch(__instance, true);
                        return false;
                    }
                }
            }

            // An item already in the bag stays there; only an item found in none of these places
            // is added to the inventory center.
            if (inventory.bagItems != null
                && inventory.bagItems.Contains(__instance))
            {
                return false;
            }

            inventory.AddItemToInventoryCenter(__instance);
            return false;
        }
    }

    [HarmonyPatch(typeof(HandItem_Crafter), "Update")]
    private static class CrafterHeldCollisionPatch
    {
        private static void Prefix(HandItem_Crafter __instance)
        {
            // The flag stays set for the whole Update, so IsShowingInventory calls made inside it
            // report false for an awakened crafter.
            allowAwakenedCraftingWithInventoryOpen = IsAwakened(__instance);
            if (!allowAwakenedCraftingWithInventoryOpen)
            {
                return;
            }

            // CrafterIsPickingUpField reads the crafter's picking-up state by reflection, and this
            // step is skipped when that lookup failed.
            if (CrafterIsPickingUpField != null
                && (bool)CrafterIsPickingUpField.GetValue(__instance))
            {
                ReleaseBarnacleGrabs();
                // Nearby pitons are hammered only for the main amalgamator item, not for other
                // awakened crafters.
                if (__instance.item.prefabName == ItemId)
                {
                    HammerNearbyPitons(__instance);
                }
            }
            if (__instance.tagBlacklist == null)
            {
                __instance.tagBlacklist = new List<string>();
            }

            // The Contains check adds the block tag once, keeping repeated Update calls from
            // growing the list.
            if (!__instance.tagBlacklist.Contains(RatKingPickupBlockTag))
            {
                __instance.tagBlacklist.Add(RatKingPickupBlockTag);
            }
        }

        private static void ReleaseBarnacleGrabs()
        {
            ENT_Player player = ENT_Player.GetPlayer();
            if (player == null || EntityGrapplersField == null)
            {
                return;
            }

            List<Grappler> grapplers =
                EntityGrapplersField.GetValue(player) as List<Grappler>;
            if (grapplers == null)
            {
                return;
            }

            // Iterates a copy so the loop is unaffected if releasing a grapple removes it from the
            // player's list.
            foreach (Grappler grappler in grapplers.ToArray())
            {
                DEN_Barnacle barnacle = grappler as DEN_Barnacle;
                if (barnacle != null)
                {
                    barnacle.ReleaseGrapple();
                }
            }
        }

        private static void Postfix(HandItem_Crafter __instance)
        {
            UpdateHeldPropCollisions(__instance);
            // Clearing here keeps the inventory override from reaching IsShowingInventory calls
            // made outside Update.
            allowAwakenedCraftingWithInventoryOpen = false;
        }

        private static Exception Finalizer(Exception __exception)
        {
            // Runs even if Update throws, so the flag never stays set; returning the exception
            // lets it propagate unchanged.
            allowAwakenedCraftingWithInventoryOpen = false;
            return __exception;
        }
    }

    [HarmonyPatch(typeof(HandItem_Crafter), "StopUse")]
    private static class CrafterReleaseCollisionPatch
    {
        private static void Postfix(HandItem_Crafter __instance)
        {
            // Held-prop collisions are also updated when use stops, not only during Update.
            UpdateHeldPropCollisions(__instance);
        }
    }
    [HarmonyPatch(typeof(Item_Object), "Start")]
    private static class CraftedVariantWorldPatch
    {
        private static void Postfix(Item_Object __instance)
        {
            // Runs after the world object's Start, so the variant color is applied over its
            // initial setup.
            ApplyVariantWorldColor(__instance);
        }
    }

    // Redirects the GameObject Instantiate call in PitonHit to InstantiatePlacedPiton.
    [HarmonyPatch(typeof(HandItem_Piton), "PitonHit")]
    private static class VariantPitonPlacementPatch
    {
        private static IEnumerable<CodeInstruction> Transpiler(
            IEnumerable<CodeInstruction> instructions)
        {
            foreach (CodeInstruction instruction in instructions)
            {
                // Matches only static calls to the generic Object.Instantiate<GameObject> overload
                // with three parameters; other Instantiate calls keep their target.
                bool isInstantiateCall =
                    instruction.opcode == System.Reflection.Emit.OpCodes.Call
                    && instruction.operand is MethodInfo method
                    && method.DeclaringType == typeof(UnityEngine.Object)
                    && method.Name == "Instantiate"
                    && method.IsGenericMethod
                    && method.GetGenericArguments()[0] == typeof(UnityEngine.GameObject)
                    && method.GetParameters().Length == 3;
                if (isInstantiateCall)
                {
                    // Only the call target changes, so InstantiatePlacedPiton must take the same
                    // three arguments and return something the following IL can use as a
                    // GameObject; every matching call in PitonHit is redirected.
                    instruction.operand = AccessTools.Method(
                        typeof(AwakenedAmalgamator),
                        nameof(InstantiatePlacedPiton));
                }

                yield return instruction;
            }
        }
    }
}
