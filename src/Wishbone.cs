/*
 * Builds a custom held item at runtime and gives it a charge-then-release behaviour. SpawnWishbone
 * clones an existing item template and gives it a rescaled mesh from a prefab. It then builds a
 * new hand object carrying HandItem_Wishbone, whose charge sprites come from an asset bundle that
 * GetBundle finds. A disabled copy is added to the game's base asset database, and a Harmony
 * prefix strips null entries from that database before its dictionary is rebuilt. While held, the
 * hand component turns elapsed time into three charge levels. On use it spawns a tinted handhold
 * with a boost scaled by charge, removes the item and makes the hand grab the handhold.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Bralarel.WelveRel;
using HarmonyLib;
using MortarLib;
using static ProcGen;
using Unity.VisualScripting;
using UnityEngine;
using UnityEngine.Events;
using static CL_AssetManager;

public class WishboneStuff {
    /// <summary>
    /// Looks for the bundle in the folder of the executing assembly, trying four sources in turn:
    /// the exact path in the shared cache, then any cached key ending with the same name, then the
    /// optional framework, then the file on disk. Bundles found through the framework or loaded
    /// from disk are cached under the full path, so later calls stop at the first check. It returns
    /// null if the folder is unknown, the file is missing or loading fails.
    /// </summary>
    static AssetBundle GetBundle(string bundleName)
    {
        string executingAssemblyFilePath = Assembly.GetExecutingAssembly().Location;
        string modFolder = Path.GetDirectoryName(executingAssemblyFilePath);

        if (string.IsNullOrEmpty(modFolder))
            return null;

        string bundlePath = Path.Combine(modFolder, bundleName);

        // The null test uses Unity's overloaded equality, so a cached bundle that has since been
        // unloaded falls through to the later lookups.
        if (CustomLevelLoader._cachedBundles.TryGetValue(bundlePath, out AssetBundle cachedBundle) && cachedBundle != null)
        {
            return cachedBundle;
        }

        foreach (KeyValuePair<string, AssetBundle> cachedLevelBundle in CustomLevelLoader._cachedBundles)
        {
            // The case-insensitive suffix match lets a bundle cached under another folder's path
            // be reused instead of loading the same file a second time.
            if (cachedLevelBundle.Key.EndsWith(bundleName, StringComparison.OrdinalIgnoreCase) && cachedLevelBundle.Value != null)
            {
                return cachedLevelBundle.Value;
            }
        }

        AssetBundle frameworkBundle = GetFrameworkBundle(modFolder, bundleName);
        if (frameworkBundle != null)
        {
            CustomLevelLoader._cachedBundles[bundlePath] = frameworkBundle;
            return frameworkBundle;
        }

        if (File.Exists(bundlePath))
        {
            try
            {
                AssetBundle loadedBundle = AssetBundle.LoadFromFile(bundlePath);
                if (loadedBundle != null)
                {
                    CustomLevelLoader._cachedBundles[bundlePath] = loadedBundle;
                    return loadedBundle;
                }
            }
            catch
            {
                // Keep WelveRel alive when another mod owns/unloads this bundle.
            }
        }

        return null;
    }

    /// <summary>
    /// Type.GetType is called with throwOnError false, so it returns null when that assembly isn't
    /// loaded, and the null-conditional chain then yields null. Exceptions from Invoke are
    /// swallowed, and a return value that isn't an AssetBundle becomes null through the "as" cast.
    /// </summary>
    static AssetBundle GetFrameworkBundle(string modFolder, string bundleName)
    {
        Type frameworkType = Type.GetType("Bralarel.GamemodeFramework.GamemodeFramework, GamemodeFramework", false);
        MethodInfo method = frameworkType?.GetMethod(
            "GetCachedAssetBundle",
            BindingFlags.Public | BindingFlags.Static,
            null,
            new[] { typeof(string), typeof(string) },
            null);

        try
        {
            return method?.Invoke(null, new object[] { modFolder, bundleName }) as AssetBundle;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Returns null when the remote template or its hand asset can't be found; the translocator
    /// template is optional and only supplies extra visuals.
    /// </summary>
    public static Item_Object SpawnWishbone(Vector3 position)
    {
        Item_Object templateRemote = EndlessConfiguration.GetCachedObject<Item_Object>("Item_Artifact_Remote");
        Item_Object translocatorTemplate = EndlessConfiguration.GetCachedObject<Item_Object>("Item_Artifact_Translocator");

        if (templateRemote == null || templateRemote.itemData == null || templateRemote.itemData.handItemAsset == null)
            return null;

        Item_Object newItem = UnityEngine.Object.Instantiate(templateRemote, position, Quaternion.identity);

        GameObject wishbonePrefab = PathNode.GetPrefab("Wishbone");

        if (wishbonePrefab != null)
        {
            MeshFilter sourceFilter = wishbonePrefab.GetComponentInChildren<MeshFilter>();

            if (sourceFilter != null && sourceFilter.sharedMesh != null)
            {
                // The mesh is copied so the prefab's shared mesh stays unchanged. The source
                // transform's localScale is then baked into the vertices: with scale (2,2,2), a
                // vertex at (0.1,0,0.05) becomes (0.2,0,0.1).
                Mesh hardScaledMesh = UnityEngine.Object.Instantiate(sourceFilter.sharedMesh);

                Vector3[] verts = hardScaledMesh.vertices;
                Vector3 s = sourceFilter.transform.localScale;

                for (int v = 0; v < verts.Length; v++)
                {
                    verts[v] = Vector3.Scale(verts[v], s);
                }

                hardScaledMesh.vertices = verts;
                // Bounds and normals are recomputed because the vertices moved, and a non-uniform
                // scale would otherwise leave the old normals wrong.
                hardScaledMesh.RecalculateBounds();
                hardScaledMesh.RecalculateNormals();

                // Inactive children are included, and every filter on the clone receives the same
                // baked mesh.
                MeshFilter[] newFilters = newItem.GetComponentsInChildren<MeshFilter>(true);
                foreach (MeshFilter mf in newFilters)
                {
                    mf.sharedMesh = hardScaledMesh;
                }
            }
        }

        if (templateRemote != null && templateRemote.itemData != null && templateRemote.itemData.handItemAsset != null)
        {
            HandItem templateHand = templateRemote.itemData.handItemAsset;

            // The hand is built from a fresh GameObject rather than a clone, copying only the
            // name, the scale and the sprite render settings from the template.
            var wishboneHand = new GameObject(templateHand.gameObject.name);
            wishboneHand.transform.localScale = templateHand.transform.localScale;

            var sprite = templateHand.GetComponent<SpriteRenderer>();
            var wishboneSprite = wishboneHand.AddComponent<SpriteRenderer>();

            if (sprite != null)
            {
                wishboneSprite.sharedMaterial = sprite.sharedMaterial;
                wishboneSprite.sprite = sprite.sprite;
                wishboneSprite.color = sprite.color;
                wishboneSprite.sortingLayerID = sprite.sortingLayerID;
                wishboneSprite.sortingOrder = sprite.sortingOrder;
            }

            // The object is deactivated before components are added, so HandItem_Wishbone's Awake
            // and OnEnable don't run until the item is actually used in hand.
            wishboneHand.SetActive(false);
            EndlessConfiguration.RegisterRuntimeObject(wishboneHand, cleanup: false);

            ViewSway templateViewSway = templateHand.GetComponent<ViewSway>();
            ViewSway wishboneViewSway = wishboneHand.AddComponent<ViewSway>();

            // The JSON round trip copies ViewSway's serialized fields onto the new component. When
            // the template has none, the parameters may stay null, which the next check covers.
            if (templateViewSway != null)
                JsonUtility.FromJsonOverwrite(JsonUtility.ToJson(templateViewSway), wishboneViewSway);

            if (wishboneViewSway.parameters == null)
                wishboneViewSway.parameters = new ViewSway.ViewSwayParameters();

            var wishboneHandItem = wishboneHand.AddComponent<HandItem_Wishbone>();

            // A component added at runtime gets no serialized defaults, so its lists and events
            // are created here before anything iterates them.
            wishboneHandItem.interactionModules = new List<Item_InteractionModule>();
            wishboneHandItem.itemCosmetics = new List<Cosmetic_Item>();
            wishboneHandItem.useStats = new List<string>();
            wishboneHandItem.simpleUseModules = new List<SimpleModule>();
            wishboneHandItem.firstGrabEvent = new UnityEvent();
            wishboneHandItem.itemUseEvent = new UnityEvent();

            {
                foreach (var sc in wishboneHand.GetComponentsInChildren<Hand_SpriteController>(true))
                {
                    sc.spriteName = "none";
                    sc.enabled = false;
                }

                // At this point the only renderer here is the one just added, and it is hidden;
                // the template sprite is kept only for its material and sort settings.
                foreach (var srk in wishboneHand.GetComponentsInChildren<SpriteRenderer>(true))
                {
                    srk.enabled = false;
                }

                SpriteRenderer fingersSR = null;

                // Only the first translocator renderer whose name contains "Sprite" is cloned,
                // parented and rotated 45 degrees about Z. A descendant named ItemFingers is
                // remembered so the target can share its sorting layer.
                if (translocatorTemplate != null &&
                    translocatorTemplate.itemData != null &&
                    translocatorTemplate.itemData.handItemAsset != null)
                {
                    var templateRenderers = translocatorTemplate
                        .itemData
                        .handItemAsset
                        .GetComponentsInChildren<SpriteRenderer>(true);

                    foreach (var srt in templateRenderers)
                    {
                        if (srt.name.ContainsInsensitive("Sprite"))
                        {
                            GameObject handleClone = UnityEngine.Object.Instantiate(srt.gameObject);
                            handleClone.transform.SetParent(wishboneHand.transform, false);
                            handleClone.transform.Rotate(0, 0, 45);

                            foreach (var child in handleClone.GetComponentsInChildren<SpriteRenderer>(true))
                            {
                                if (child.name.ContainsInsensitive("ItemFingers"))
                                    fingersSR = child;
                            }

                            break;
                        }
                    }
                }


                // The cloned handle and finger pieces are hidden, while the other renderers on the
                // clone stay visible.
                foreach (var srt in wishboneHand.GetComponentsInChildren<SpriteRenderer>(true))
                {
                    if (srt.name.ContainsInsensitive("handle") || srt.name.ContainsInsensitive("Fingers"))
                        srt.enabled = false;
                }

                // HandItem_Wishbone swaps this renderer's sprite as the charge rises; sortingOrder
                // 2 puts it in front of order 0 or 1 within its sorting layer.
                GameObject targetChild = new GameObject("WishboneTarget");
                targetChild.transform.SetParent(wishboneHand.transform);

                SpriteRenderer targetSr = targetChild.GetComponent<SpriteRenderer>();
                if (targetSr == null) targetSr = targetChild.AddComponent<SpriteRenderer>();

                if (sprite != null) targetSr.sharedMaterial = sprite.sharedMaterial;

                wishboneHandItem.targetRenderer = targetSr;
                if (fingersSR != null) wishboneHandItem.targetRenderer.sortingLayerID = fingersSR.sortingLayerID;

                wishboneHandItem.targetRenderer.sortingOrder = 2;

                // Without the bundle the three sprites stay null, and UpdateSprite then assigns a
                // null sprite, leaving the target blank.
                AssetBundle wishboneBundle = GetBundle("anywhere");

                if (wishboneBundle != null) {
                    wishboneHandItem.spriteC1 = wishboneBundle.LoadAsset<Sprite>("WishC1");
                    wishboneHandItem.spriteC2 = wishboneBundle.LoadAsset<Sprite>("WishC2");
                    wishboneHandItem.spriteC3 = wishboneBundle.LoadAsset<Sprite>("WishC3");
                }

                newItem.itemData.handItemAsset = wishboneHandItem;
            }

            newItem.itemData.SetItemAsset(newItem);
            newItem.itemData.prefabName = "Item_Wishbone";
            newItem.name = newItem.itemData.prefabName;
            newItem.gameObject.name = newItem.itemData.prefabName;
            newItem.itemData.handItemAsset.name = newItem.itemData.prefabName;

            // The disabled copy serves as the registered database prefab, while the active newItem
            // is what the caller receives. Naming both "Item_Wishbone" is what lets
            // AddItemToBaseDatabase detect a duplicate.
            GameObject prefabToRegister = UnityEngine.Object.Instantiate(newItem.gameObject);
            prefabToRegister.name = newItem.itemData.prefabName;
            prefabToRegister.SetActive(false);

            EndlessConfiguration.RegisterRuntimeObject(prefabToRegister, cleanup: false);

            AddItemToBaseDatabase(prefabToRegister);

            newItem.gameObject.SetActive(true);

            return newItem;
        }

        return null;
    }

    /// <summary>
    /// Null entries are purged first, and the prefab is added only if no entry has the same name,
    /// ignoring case. On a second spawn "Item_Wishbone" already exists, so nothing is added, and
    /// the list is refreshed only if nulls were removed.
    /// </summary>
    public static void AddItemToBaseDatabase(GameObject itemPrefab)
    {
        WKAssetDatabase baseDb = GetBaseAssetDatabase();
        if (baseDb != null && itemPrefab != null)
        {
            if (baseDb.itemPrefabs == null)
                baseDb.itemPrefabs = new List<GameObject>();

            bool removed = baseDb.itemPrefabs.RemoveAll(prefab => prefab == null) > 0;
            bool exists = baseDb.itemPrefabs.Exists(prefab => prefab != null
                && string.Equals(prefab.name, itemPrefab.name, StringComparison.OrdinalIgnoreCase));
            if (!exists)
            {
                baseDb.itemPrefabs.Add(itemPrefab);
            }

            if (!exists || removed)
                RefreshDatabaseList();
        }
    }
}

/// <summary>
/// Runs before RefreshDictionary and makes sure both prefab lists exist and hold no null or
/// destroyed entries. Destroyed Unity objects compare equal to null, so runtime prefabs that were
/// destroyed are removed too.
/// </summary>
[HarmonyPatch(typeof(WKDatabaseHolder), "RefreshDictionary")]
public static class AssetDatabaseNullPrefabPatcher
{
    [HarmonyPrefix]
    public static void Prefix(WKDatabaseHolder __instance)
    {
        if (__instance == null || __instance.database == null) return;

        if (__instance.database.itemPrefabs == null) __instance.database.itemPrefabs = new System.Collections.Generic.List<GameObject>();
        if (__instance.database.entityPrefabs == null) __instance.database.entityPrefabs = new System.Collections.Generic.List<GameObject>();

        __instance.database.itemPrefabs.RemoveAll(prefab => prefab == null);
        __instance.database.entityPrefabs.RemoveAll(prefab => prefab == null);
    }
}

public class HandItem_Wishbone : HandItem
{
    float holdTime;
    bool isCharging;

    UT_AudioClipHandler clipHandler;

    public Sprite spriteC1;
    public Sprite spriteC2;
    public Sprite spriteC3;

    public SpriteRenderer targetRenderer;

    public int uses = 1;

    /// <summary>
    /// The collections are null-guarded before base.Initialize for instances not built by
    /// SpawnWishbone, and charging starts as soon as the item is initialized.
    /// </summary>
    public override void Initialize(Item i, ENT_Player.Hand h)
    {
        if (interactionModules == null) interactionModules = new List<Item_InteractionModule>();
        if (itemCosmetics == null) itemCosmetics = new List<Cosmetic_Item>();
        if (useStats == null) useStats = new List<string>();
        if (simpleUseModules == null) simpleUseModules = new List<SimpleModule>();

        if (firstGrabEvent == null) firstGrabEvent = new UnityEvent();
        if (itemUseEvent == null) itemUseEvent = new UnityEvent();

        base.Initialize(i, h);

        anim = GetComponent<Animator>();

        if (clipHandler == null)
        {
            clipHandler = GetComponent<UT_AudioClipHandler>();
        }

        StartCharging();
    }

    /// <summary>
    /// Each time the hand is enabled, the hold time resets to zero and charging restarts.
    /// </summary>
    public override void OnEnable()
    {
        base.OnEnable();
        StartCharging();
    }

    /// <summary>
    /// Pocketing or dropping the item stops charging, sets the animator's "Uses" to 0 and shows the
    /// first sprite.
    /// </summary>
    public override void OnTryPocket()
    {
        base.OnTryPocket();
        ResetCharge();
    }

    public override void OnDrop()
    {
        base.OnDrop();
        ResetCharge();
    }

    void StartCharging()
    {
        isCharging = true;
        holdTime = 0f;
        UpdateSprite(0);
    }

    void ResetCharge()
    {
        isCharging = false;
        holdTime = 0f;
        if (anim != null)
        {
            anim.SetInteger("Uses", 0);
        }
        UpdateSprite(0);
    }

    /// <summary>
    /// Charge levels outside 0 to 2 leave the current sprite unchanged.
    /// </summary>
    void UpdateSprite(int chargeLevel)
    {
        if (targetRenderer == null) return;

        if (chargeLevel == 0)
        {
            targetRenderer.sprite = spriteC1;
        }
        else if (chargeLevel == 1)
        {
            targetRenderer.sprite = spriteC2;
        }
        else if (chargeLevel == 2)
        {
            targetRenderer.sprite = spriteC3;
        }
    }

    public override void LateUpdate()
    {
        base.LateUpdate();

        if (isCharging)
        {
            holdTime += Time.deltaTime;

            // Truncation maps time to levels: 0 to 0.99 s gives 0, 1 to 1.99 s gives 1, and 2 s or
            // more gives 2. "Uses" therefore reads 1 to 3 while charging and 0 after a reset.
            int currentCharge = Mathf.Clamp((int)holdTime, 0, 2);

            if (anim != null)
            {
                anim.SetInteger("Uses", currentCharge + 1);
            }

            UpdateSprite(currentCharge);
        }
    }

    public override void Use()
    {
        var player = ENT_Player.GetPlayer();

        // If the handhold template is missing, only a warning is logged: used stays false and the
        // item is kept, so a later use can try again.
        if (!used && item != null && item.inventory != null && hand != null && player != null && player.cam != null)
        {
            CL_Handhold handholdTemplate = EndlessConfiguration.GetCachedObject<CL_Handhold>("Item_Artifact_Remote_Handhold");
            if (handholdTemplate == null)
            {
                UnityEngine.Debug.LogWarning("WelveRel could not use the Wishbone: Item_Artifact_Remote_Handhold is unavailable.");
                return;
            }

            base.Use();
            used = true;

            // The charge is derived the same way as in LateUpdate, so the release matches the
            // sprite the player last saw.
            int currentCharge = Mathf.Clamp((int)holdTime, 0, 2);

            CL_Handhold newHandhold = null;
            if (handholdTemplate != null)
            {
                Transform playerView = ENT_Player.GetPlayer().cam.transform;

                // The handhold appears one unit in front of the camera, facing the look direction.
                Vector3 spawnPosition = playerView.position + (playerView.forward * 1.0f);
                Quaternion spawnRotation = Quaternion.LookRotation(playerView.forward);

                newHandhold = UnityEngine.Object.Instantiate(
                    handholdTemplate,
                    spawnPosition,
                    spawnRotation
                );

                var module = newHandhold.modules?.Find(test => test is HandholdModule_JumpBoost) as HandholdModule_JumpBoost;

                // Full charge sets boostInLookDir to 1, multiplies the FOV by 5 and the jump by 4,
                // and turns off the double-hand boost. Lower charges multiply the FOV and jump by
                // charge plus one, so level 0 gives x1 and level 1 gives x2; boostInLookDir times
                // 1 stays as it was.
                if (module != null && currentCharge == 2)
                {
                    module.boostInLookDir = 1f;
                    module.fovAdjust *= 5f;
                    module.doubleHandBoost = false;
                    module.jumpBoost *= 4f;
                }
                else if (module != null)
                {
                    module.boostInLookDir *= 1;
                    module.fovAdjust *= currentCharge + 1;
                    module.jumpBoost *= currentCharge + 1;
                }

                // The timer's end event is invoked once right away, then the component is
                // disabled.
                var timer = newHandhold.GetComponent<UT_Timer>();
                if (timer != null)
                {
                    timer.endEvent.Invoke();
                    timer.enabled = false;
                }

                // The tint is red/5 times (charge+1), and every channel including alpha is scaled.
                // Level 0 gives (0.2,0,0,0.2) and level 2 gives (0.6,0,0,0.6); the ProcGen helpers
                // apply it to particles and meshes alike.
                foreach (ParticleSystem p in newHandhold.GetComponentsInChildren<ParticleSystem>())
                {
                    ProcGen.SetTheFuckingColorOfThisParticleSystem(p,
                        (Color.red / 5f) * (currentCharge + 1),
                        includeChildren: true
                    );
                }

                ProcGen.SetTheFuckingColorOfThisMesh(newHandhold.gameObject,
                    (Color.red / 5f) * (currentCharge + 1),
                    includeChildren: true
                );

                newHandhold.dropOnInactive = false;
            }

            // The hand is copied to a local before RemoveItem, so the forced grab uses the hand
            // that triggered the use whatever RemoveItem does to the field.
            var useHand = hand;

            isCharging = false;
            RemoveItem();

            if (newHandhold != null && useHand != null)
            {
                GameUtils.ForceGrabHandhold(
                    useHand,
                    newHandhold.transform
                );
            }
        }
    }
}
