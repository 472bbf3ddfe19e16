/*
 * Turns ammo-like pickups into single-throw rocks while the Stoner gamemode setting is active. At
 * gamemode initialization it registers default rock definitions and builds one hidden rock
 * template prefab from the rubble item, swapping its hand component for an Item_Stoner_Rock. A
 * registered item that enters the inventory is destroyed and replaced by AmmoAmount rock items.
 * Each rock carries a RockComponent holding the source id, colour and fire callback. Fire finds
 * that component, runs the callback and destroys the held rock, and the item initialize and load
 * hooks reattach components so rocks keep their source's behaviour.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using WelveRelTrue;
using UnityEngine;

public static class Stoner
{
    public const string SettingId = "Stoner";
    public const string RockId = "Item_Stoner_Rock";
    public const string RockTag = "RockComponent";

    /// <summary>
    /// This is evaluated on every read, so it always follows the gamemode that is current at that
    /// moment.
    /// </summary>
    public static bool Enabled
    {
        get
        {
            M_Gamemode mode = CL_GameManager.GetCurrentGamemode();
            return mode != null && mode.HasActiveSetting(SettingId);
        }
    }

    /// <summary>
    /// Describes one source item: the id that gets converted, how many rocks it yields, their tint
    /// and what throwing one does.
    /// </summary>
    public readonly struct RockDefinition
    {
        public readonly string Id;
        public readonly string Name;
        public readonly int AmmoAmount;
        public readonly Color Color;
        public readonly Action<HandItem_Shoot, RockComponent> OnFire;

        public RockDefinition(string id, string name, int ammoAmount, Color color, Action<HandItem_Shoot, RockComponent> onFire)
        {
            Id = id;
            Name = name;
            // The yield is clamped to at least one, e.g. an ammoAmount of 0 or -5 becomes 1.
            AmmoAmount = Mathf.Max(1, ammoAmount);
            Color = color;
            OnFire = onFire;
        }
    }

    /// <summary>
    /// Keys ignore case, so "item_piton" and "Item_Piton" refer to the same definition.
    /// </summary>
    private static readonly Dictionary<string, RockDefinition> RockDefinitions = new Dictionary<string, RockDefinition>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// assetRegistered guards the one-time template build. converting blocks re-entry into the
    /// inventory patch while rocks are being added.
    /// </summary>
    private static bool assetRegistered;
    private static bool converting;

    /// <summary>
    /// Registering an id that already exists replaces the old definition. Blank ids and null
    /// callbacks are ignored without any error.
    /// </summary>
    public static void RegisterRock(string id, string name, int ammoAmount, Color color, Action<HandItem_Shoot, RockComponent> onFire)
    {
        if (string.IsNullOrWhiteSpace(id) || onFire == null)
        {
            return;
        }

        RockDefinitions[id] = new RockDefinition(id, name, ammoAmount, color, onFire);
    }

    public static bool TryGetRock(string id, out RockDefinition definition)
    {
        // A null id is looked up as the empty string because Dictionary keys cannot be null.
        return RockDefinitions.TryGetValue(id ?? string.Empty, out definition);
    }

    /// <summary>
    /// Each default is added only if its id is absent, so an earlier registration under the same id
    /// is kept.
    /// </summary>
    public static void RegisterDefaultRocks()
    {
        if (!RockDefinitions.ContainsKey("Item_10mm_Ammo"))
        {
            RegisterRock("Item_10mm_Ammo", "10mm Ammo Rock", 12, Color.white, FireHandgun);
        }

        if (!RockDefinitions.ContainsKey("Item_Piton"))
        {
            RegisterRock("Item_Piton", "Piton Rock", 3, new Color(0.55f, 0.7f, 1f), FirePiton);
        }
    }

    /// <summary>
    /// Runs after every gamemode Initialize, so the definitions and template are set up whenever a
    /// gamemode initializes.
    /// </summary>
    [HarmonyPatch(typeof(M_Gamemode), "Initialize")]
    private static class GamemodePatch
    {
        private static void Postfix()
        {
            EnsureAssets();
        }
    }

    /// <summary>
    /// The definitions are checked on every call, but the template build below completes at most
    /// once. If it returns early because the rubble prefab or its shoot hand is missing,
    /// assetRegistered stays false and the next call tries again.
    /// </summary>
    public static void EnsureAssets()
    {
        RegisterDefaultRocks();
        if (assetRegistered)
        {
            return;
        }

        Item_Object sourcePrefab = CL_AssetManager.GetItemObjectPrefab("Item_Rubble");
        if (sourcePrefab == null)
        {
            return;
        }

        // The rubble prefab is instantiated, and its item data is replaced with a GetClone result
        // before being renamed and retagged as the rock.
        Item_Object rockPrefab = UnityEngine.Object.Instantiate(sourcePrefab);
        rockPrefab.itemData = sourcePrefab.itemData.GetClone(sourcePrefab.itemData);
        rockPrefab.name = RockId;
        rockPrefab.gameObject.name = RockId;
        rockPrefab.itemData.prefabName = RockId;
        rockPrefab.itemData.itemName = "Rock";
        rockPrefab.itemData.itemTag = RockTag;
        rockPrefab.itemData.itemTags = new List<string> { RockTag };

        rockPrefab.itemData.SetItemAsset(rockPrefab);
        HandItem_Shoot originalHand = rockPrefab.itemData.handItemAsset as HandItem_Shoot;
        string handJson = JsonUtility.ToJson(originalHand);
        if (originalHand == null)
        {
            UnityEngine.Object.Destroy(rockPrefab.gameObject);
            return;
        }

        // The hand object is duplicated and kept inactive, and its HandItem_Shoot is swapped for
        // an Item_Stoner_Rock. The JSON snapshot taken from the original hand is then written over
        // the new component as well.
        GameObject handObject = UnityEngine.Object.Instantiate(originalHand.gameObject);
        handObject.name = RockId;
        handObject.SetActive(false);
        Item_Stoner_Rock rockHand = ReplaceHandComponent(handObject, originalHand);
        JsonUtility.FromJsonOverwrite(handJson, handObject.GetComponent<Item_Stoner_Rock>());
        // With ammo, reloading and destroy-after-shoot turned off, removing the thrown item is
        // left to Fire, which destroys it itself.
        rockHand.useAmmo = false;
        rockHand.canReload = false;
        rockHand.destroyItemAfterShoot = false;
        rockPrefab.itemData.handItemAsset = rockHand;
        rockPrefab.itemData.prefabName = RockId;
        // The template's own component is configured with RockId, a yield of 1, grey and FireRock.
        // Converted rocks get the source's settings on their own drop objects instead.
        RockComponent rock = rockPrefab.GetComponent<RockComponent>() ?? rockPrefab.gameObject.AddComponent<RockComponent>();
        rock.Configure(RockId, 1, new Color(0.45f, 0.45f, 0.45f), FireRock);

        // Both objects stay inactive and survive scene loads, so they serve as templates rather
        // than live objects.
        rockPrefab.gameObject.SetActive(false);
        UnityEngine.Object.DontDestroyOnLoad(rockPrefab.gameObject);
        UnityEngine.Object.DontDestroyOnLoad(handObject);

        WKAssetDatabase database = CL_AssetManager.GetBaseAssetDatabase();
        // The Contains check stops a repeated call from adding the prefab twice. The list is
        // refreshed only when an entry was actually added.
        if (database != null && !database.itemPrefabs.Contains(rockPrefab.gameObject))
        {
            database.itemPrefabs.Add(rockPrefab.gameObject);
            CL_AssetManager.RefreshDatabaseList();
        }

        assetRegistered = true;
    }

    /// <summary>
    /// Adds the new component before removing the old one and copies fields from the original
    /// asset's hand, not from the duplicate. Because the copied anim would point at the original,
    /// it is re-pointed at the duplicate's own child Animator when one exists.
    /// </summary>
    private static Item_Stoner_Rock ReplaceHandComponent(GameObject handObject, HandItem_Shoot original)
    {
        HandItem_Shoot converted = handObject.GetComponent<HandItem_Shoot>();
        Item_Stoner_Rock rockHand = handObject.AddComponent<Item_Stoner_Rock>();
        CopyHandFields(original, rockHand);
        Animator animator = handObject.GetComponentInChildren<Animator>(true);
        if (animator != null)
        {
            rockHand.anim = animator;
        }
        if (converted != null)
        {
            // DestroyImmediate removes the old component at once, so GetComponent<HandItem_Shoot>
            // on this object now finds only the rock hand.
            UnityEngine.Object.DestroyImmediate(converted);
        }
        return rockHand;
    }

    /// <summary>
    /// Walks from HandItem_Shoot up each base type, stopping at MonoBehaviour, and copies every
    /// declared instance field, public or private. Readonly fields are skipped, and a field that
    /// throws on get or set simply keeps its current value.
    /// </summary>
    private static void CopyHandFields(HandItem_Shoot source, HandItem_Shoot destination)
    {
        for (Type type = typeof(HandItem_Shoot); type != null && type != typeof(MonoBehaviour); type = type.BaseType)
        {
            System.Reflection.FieldInfo[] fields = type.GetFields(
                System.Reflection.BindingFlags.Instance |
                System.Reflection.BindingFlags.Public |
                System.Reflection.BindingFlags.NonPublic |
                System.Reflection.BindingFlags.DeclaredOnly);

            foreach (System.Reflection.FieldInfo field in fields)
            {
                if (field.IsStatic || field.IsInitOnly)
                {
                    continue;
                }
                try
                {
                    field.SetValue(destination, field.GetValue(source));
                }
                catch
                {
                }
            }
        }
    }

    /// <summary>
    /// Returns null for a null item, for an id with no registered definition, or when a component
    /// would have to be made but the item has no drop object.
    /// </summary>
    public static RockComponent GetRockComponent(Item item)
    {
        if (item == null)
        {
            return null;
        }
        // The component lives on the item's drop object: it is made on first request and resolved
        // on later ones. A rock is looked up by the source id its component carries, since every
        // rock's prefabName is RockId.
        Item_Object drop = item.GetDropObject(false);
        RockComponent component = drop == null ? null : drop.GetComponent<RockComponent>();
        // An existing component's rockId takes priority over the prefab name. For example, a rock
        // made from Item_Piton has prefabName RockId but rockId Item_Piton, so it resolves to the
        // Piton definition.
        if (TryGetRock(component != null ? component.rockId : item.prefabName, out RockDefinition definition))
        {
            if (component != null)
            {
                component.Resolve();
                return component;
            }
            if (drop == null)
            {
                return null;
            }
            component = drop.gameObject.AddComponent<RockComponent>();
            component.Configure(definition.Id, definition.AmmoAmount, definition.Color, definition.OnFire);
            return component;
        }
        return null;
    }

    private static bool IsRockItem(Item item)
    {
        return item != null && (item.prefabName == RockId || item.HasTag(RockTag) || GetRockComponent(item) != null);
    }

    /// <summary>
    /// Rock items themselves are excluded, so a rock entering the inventory is never converted a
    /// second time.
    /// </summary>
    private static bool TryGetRegisteredRock(Item item, out RockDefinition definition)
    {
        definition = default;
        if (item == null || item.prefabName == RockId)
        {
            return false;
        }
        return TryGetRock(item.prefabName, out definition);
    }

    /// <summary>
    /// A stoner hand holds the rock item by prefab name. IsRockHand also accepts any item whose
    /// RockComponent resolves.
    /// </summary>
    private static bool IsStonerHand(HandItem_Shoot hand)
    {
        return hand != null && hand.item != null && hand.item.prefabName == RockId;
    }

    private static bool IsRockHand(HandItem_Shoot hand)
    {
        return IsStonerHand(hand) || GetRockComponent(hand == null ? null : hand.item) != null;
    }

    /// <summary>
    /// Prefers the held item's own component. Otherwise it falls back to the template prefab's
    /// component, which fires with FireRock.
    /// </summary>
    private static RockComponent GetHeldRock(HandItem_Shoot hand)
    {
        if (hand == null || hand.item == null)
        {
            return null;
        }
        RockComponent component = GetRockComponent(hand.item);
        if (component != null)
        {
            return component;
        }
        // Fall back to the registered rock prefab's component.
        Item_Object prefab = CL_AssetManager.GetItemObjectPrefab(RockId);
        return prefab == null ? null : prefab.GetComponent<RockComponent>();
    }

    /// <summary>
    /// Does nothing unless the hand counts as a rock hand and some RockComponent is found for it.
    /// </summary>
    public static void Fire(HandItem_Shoot hand)
    {
        if (!IsRockHand(hand))
        {
            return;
        }

        RockComponent rock = GetHeldRock(hand);
        if (rock == null)
        {
            return;
        }

        if (IsStonerHand(hand))
        {
            hand.item.SetFirstDataStringsofType("uses", "1");
        }

        // The callback runs before the item is destroyed because the projectile code reads
        // hand.item and the hand's transform.
        rock.OnFire?.Invoke(hand, rock);
        hand.item.Destroy(true);
    }

    public static void FireRock(HandItem_Shoot hand, RockComponent rock)
    {
        // Aims along the main camera's forward vector, or along the hand's own forward vector when
        // there is no main camera.
        FireHandProjectile(hand, Camera.main == null ? hand.transform.forward : Camera.main.transform.forward, rock.color);
    }

    public static void FireHandgun(HandItem_Shoot hand, RockComponent rock)
    {
        FireHandProjectile(hand, Camera.main == null ? hand.transform.forward : Camera.main.transform.forward, rock.color);
    }

    /// <summary>
    /// Fires a harpoon at the hand's shootSpeed. On hit it places a handhold facing out along the
    /// surface normal, using the Handhold_Piton prefab when found and CreateHandhold otherwise.
    /// </summary>
    public static void FirePiton(HandItem_Shoot hand, RockComponent rock)
    {
        Projectile projectile = FireProjectile("Projectile_Harpoon", hand.transform.position, Camera.main == null
            ? hand.transform.forward
            : Camera.main.transform.forward, hand.shootSpeed, rock.color, hand.item);
        if (projectile == null)
        {
            return;
        }
        // Pitons deal no damage.
        projectile.damage = 0f;
        // The handler captures rock, so the fallback handhold's colour is read at the moment of
        // the hit.
        projectile._OnProjectileHit += (hitProjectile, hit, tagger) =>
        {
            GameObject handholdPrefab = AssetUtils.GetPrefab("Handhold_Piton", false);
            if (handholdPrefab != null)
            {
                GameObject.Instantiate(handholdPrefab, hit.point, Quaternion.LookRotation(hit.normal));
            }
            else
            {
                CreateHandhold(hit.point, hit.normal, rock.color);
            }
        };
    }

    /// <summary>
    /// Returns null and leaves no object behind if the prefab is missing or lacks a Projectile
    /// component.
    /// </summary>
    public static Projectile FireProjectile(string prefabName, Vector3 position, Vector3 direction, float speed, Color color, Item source)
    {
        GameObject prefab = AssetUtils.GetPrefab(prefabName, false);
        if (prefab == null)
        {
            return null;
        }
        GameObject clone = GameObject.Instantiate(prefab, position, Quaternion.LookRotation(direction));
        Projectile projectile = clone.GetComponent<Projectile>();
        if (projectile == null)
        {
            GameObject.Destroy(clone);
            return null;
        }
        // The velocity is direction.normalized times speed, e.g. a direction of (0,0,2) at speed
        // 30 gives (0,0,30).
        projectile.damageTags.Add("player");
        projectile.Initialize(direction.normalized * speed, ENT_Player.GetPlayer(), source);
        SetColor(clone, color);
        return projectile;
    }

    /// <summary>
    /// Works like FireProjectile, but uses the hand's own projectile prefab, position, shootSpeed
    /// and item.
    /// </summary>
    private static Projectile FireHandProjectile(HandItem_Shoot hand, Vector3 direction, Color color)
    {
        if (hand == null || hand.projectile == null)
        {
            return null;
        }
        GameObject clone = GameObject.Instantiate(hand.projectile, hand.transform.position, Quaternion.LookRotation(direction));
        Projectile projectile = clone.GetComponent<Projectile>();
        if (projectile == null)
        {
            GameObject.Destroy(clone);
            return null;
        }
        projectile.damageTags.Add("player");
        projectile.Initialize(direction.normalized * hand.shootSpeed, ENT_Player.GetPlayer(), hand.item);
        SetColor(clone, color);
        return projectile;
    }

    /// <summary>
    /// Builds a fallback handhold on an empty GameObject. Its three events are created before
    /// Initialize is called, and it starts out secure and active.
    /// </summary>
    private static CL_Handhold CreateHandhold(Vector3 position, Vector3 normal, Color color)
    {
        GameObject handhold = new GameObject("Stoner_Handhold");
        handhold.transform.SetPositionAndRotation(position, Quaternion.LookRotation(normal));
        CL_Handhold component = handhold.AddComponent<CL_Handhold>();
        component.activeEvent = new UnityEngine.Events.UnityEvent();
        component.stopEvent = new UnityEngine.Events.UnityEvent();
        component.hammerEvent = new UnityEngine.Events.UnityEvent();
        component.secure = true;
        component.secureAmount = 1f;
        component.active = true;
        component.Initialize();
        SetColor(handhold, color);
        return component;
    }

    /// <summary>
    /// Sets three common colour property names so that whichever one a renderer's shader uses gets
    /// tinted. Property blocks change only that renderer, not its shared material.
    /// </summary>
    private static void SetColor(GameObject target, Color color)
    {
        foreach (Renderer renderer in target.GetComponentsInChildren<Renderer>(true))
        {
            // The existing block is read first so that the renderer's other per-renderer overrides
            // are kept.
            MaterialPropertyBlock block = new MaterialPropertyBlock();
            renderer.GetPropertyBlock(block);
            block.SetColor("_Color", color);
            block.SetColor("_BaseColor", color);
            block.SetColor("_TintColor", color);
            renderer.SetPropertyBlock(block);
        }
    }

    [HarmonyPatch(typeof(Inventory), "AddItemToInventoryScreen")]
    private static class InventoryAddPatch
    {
        /// <summary>
        /// Returning false skips the game's own add, and returning true lets it run.
        /// </summary>
        private static bool Prefix(Item item)
        {
            // converting stops this patch from converting again if adding the rocks calls back
            // into this method.
            if (!Enabled || converting || item == null || item.prefabName == RockId)
            {
                return true;
            }
            if (!TryGetRegisteredRock(item, out RockDefinition definition))
            {
                return true;
            }
            // For example, picking up Item_10mm_Ammo destroys it and adds 12 rocks in its place.
            converting = true;
            AddRegisteredRocks(definition);
            item.Destroy(true);
            converting = false;
            return false;
        }
    }

    /// <summary>
    /// Each rock is a fresh clone of the template item. Its drop object gets a component carrying
    /// the source definition, so that GetRockComponent later resolves to the source's callback.
    /// </summary>
    private static void AddRegisteredRocks(RockDefinition definition)
    {
        if (Inventory.instance == null || definition.AmmoAmount <= 0)
        {
            return;
        }
        Item_Object prefab = CL_AssetManager.GetItemObjectPrefab(RockId);
        if (prefab == null)
        {
            return;
        }
        for (int i = 0; i < definition.AmmoAmount; i++)
        {
            Item clone = prefab.itemData.GetClone(prefab.itemData);
            Item_Object drop = clone.GetDropObject(true);
            RockComponent component = drop.GetComponent<RockComponent>() ?? drop.gameObject.AddComponent<RockComponent>();
            component.Configure(definition.Id, definition.AmmoAmount, definition.Color, definition.OnFire);
            AddRockToInventory(clone);
        }
    }

    /// <summary>
    /// Places the item straight into the bag: its drop is parented under itemRoot with a zeroed
    /// local pose, scaled by inventoryScale and moved to the Inventory layer.
    /// </summary>
    private static void AddRockToInventory(Item item)
    {
        if (item == null || Inventory.instance == null)
        {
            return;
        }

        Item_Object drop = item.GetDropObject(true);
        if (drop == null)
        {
            return;
        }

        item.inventory = Inventory.instance;
        item.inBag = true;
        drop.transform.SetParent(Inventory.instance.itemRoot, false);
        drop.transform.localPosition = Vector3.zero;
        drop.transform.localRotation = Quaternion.identity;
        drop.transform.localScale = Vector3.one * item.inventoryScale;
        drop.gameObject.layer = LayerMask.NameToLayer("Inventory");
        foreach (Renderer renderer in drop.GetComponentsInChildren<Renderer>(true))
        {
            // Renderers on the Scanner layer keep that layer.
            if (renderer.gameObject.layer != LayerMask.NameToLayer("Scanner"))
            {
                renderer.gameObject.layer = LayerMask.NameToLayer("Inventory");
            }
        }
        // The rigidbody is made kinematic and stopped, so physics does not move the item while it
        // sits in the bag.
        Rigidbody rigidbody = drop.GetComponent<Rigidbody>();
        if (rigidbody != null)
        {
            rigidbody.isKinematic = true;
            rigidbody.velocity = Vector3.zero;
            rigidbody.angularVelocity = Vector3.zero;
        }
        drop.gameObject.SetActive(true);
        // The Contains check prevents the bag from listing the same item twice.
        if (!Inventory.instance.bagItems.Contains(item))
        {
            Inventory.instance.bagItems.Add(item);
        }
        item.InitializeItemData(drop);
        drop.OnDrop();
        // OnPlaceInInventory is looked up by reflection, including non-public methods, and is
        // called only if it exists.
        var invokeOnPlace = drop.GetType().GetMethod("OnPlaceInInventory", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
        invokeOnPlace?.Invoke(drop, null);
    }

    /// <summary>
    /// While Stoner is active, this reattaches or resolves the rock component whenever an item's
    /// data initializes.
    /// </summary>
    [HarmonyPatch(typeof(Item), "InitializeItemData")]
    private static class ItemInitializePatch
    {
        private static void Postfix(Item __instance)
        {
            if (Enabled)
            {
                GetRockComponent(__instance);
            }
        }
    }

    /// <summary>
    /// This does the same for items restored by Load, so loaded rocks again fire with their
    /// source's callback.
    /// </summary>
    [HarmonyPatch(typeof(Item), "Load")]
    private static class ItemLoadPatch
    {
        private static void Postfix(Item __instance)
        {
            if (Enabled)
            {
                GetRockComponent(__instance);
            }
        }
    }
}
