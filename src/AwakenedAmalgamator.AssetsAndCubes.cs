/*
 * Registers the built-in combination recipes and builds the mod's runtime item prefabs by cloning
 * existing game prefabs. RegisterRecipe keeps the shared Recipes list ordered by input count,
 * largest first, with ties kept in registration order. EnsureAssets runs recipe registration, then
 * creates the amalgamator item, the combined buff injector and the cube reagent items. Each
 * builder clones a prefab and its hand item, links the two in both directions, recolors them,
 * hides them, keeps them across scene loads and adds them to the base asset database. Static flags
 * mark finished builders, and a builder that lacks a prefab or the database returns without
 * setting its flag, so a later call retries it.
 */
using System;
using System.Collections.Generic;
using DG.Tweening;
using UnityEngine;
using Object = UnityEngine.Object;

public static partial class AwakenedAmalgamator
{
    private static void AddVanillaRecipes()
    {
        // Each shorthand string is assembled from item-name and count constants, joined by the And
        // and Becomes constants and literal commas; how it is split into inputs and outputs is
        // decided by RegisterRecipeShorthand.
        RegisterRecipeShorthand(Scrap + CountFour + And + Rapier + "," + AutoPiton + "," + Cleaver + "," + Hammer + "," + Pipewrench + And + BlinkEye + Becomes + Cleaver);
        RegisterRecipeShorthand(BlinkEye + CountTwo + And + Beans + Becomes + PeripheryBeans);
        RegisterRecipeShorthand(BlinkEye + CountTwo + And + AutoPiton + And + RoachPlatinum + CountTwo + Becomes + Rapier);
        RegisterRecipeShorthand(BlinkEye + CountTwo + And + FloppyTwo + And + RoachPlatinum + Becomes + Remote);
        RegisterRecipeShorthand(BlinkEye + CountTwo + And + CommonRebar + CountThree + And + RoachRuby + And + FlareAmmo + Becomes + ReturnRebar);
        RegisterRecipeShorthand(BlinkEye + CountThree + And + RoachGold + "," + RoachLemon + CountThree + And + Scrap + CountThree + Becomes + Translocator);
        RegisterRecipeShorthand(BlinkEye + CountTwo + And + Scrap + CountTwo + And + RoachPlatinum + And + FloppyOne + Becomes + Timepiece);
        RegisterRecipeShorthand(RoachPlatinum + CountThree + And + Cryogun + "," + Flaregun + "," + Handgun + And + PowerCell + Becomes + Cryogun);
        RegisterRecipeShorthand(Cryogun + "," + Flaregun + "," + Handgun + And + TrinketCalmingBuddy + "," + TrinketCarabiner + "," + TrinketChalk + "," + TrinketClimbingShoes + "," + TrinketEmployeeId + "," + TrinketHeadlamp + "," + TrinketHelmet + "," + TrinketMassDamper + "," + TrinketMoonRock + "," + TrinketNugget + "," + TrinketPhotoHome + "," + TrinketRhoAmulet + And + RoachGold + "," + RoachLemon + Becomes + Scanner);
        RegisterRecipeShorthand(Flaregun + And + RoachPlatinum + CountTwo + And + AutoPiton + "," + GrapplePiton + "," + Piton + Becomes + Handgun);
        RegisterRecipeShorthand(FlareAmmo + CountTwo + And + CommonRebar + CountTwo + Becomes + Flaregun);
        RegisterRecipeShorthand(FlareAmmo + And + Scrap + And + RoachRuby + "," + RoachGold + "," + RoachLemon + "," + RoachPlatinum + Becomes + Ammo10mm);
        RegisterRecipeShorthand(AutoPiton + "," + GrapplePiton + "," + Piton + And + Scrap + CountFour + Becomes + TrinketCarabiner);
        RegisterRecipeShorthand(Scanner + "," + Flaregun + "," + Flashlight + And + RoachRuby + "," + RoachGold + "," + RoachLemon + "," + RoachPlatinum + "," + BeansEmpty + "," + MilkEmpty + Becomes + TrinketHeadlamp);

        // This recipe's output is a function tag rather than an item name, and its spawn behavior
        // is attached afterwards through CreateFunction on the returned recipe instead of the
        // createFunction parameter.
        var randomTrinketRecipe = RegisterRecipe(new[]
        {
            ExactItemInput(BlinkEye, CountOne),
            ExactItemInput(Note, CountOne),
            ItemContainsInput(Scrap, CountOne)
        }, new[] { "func:random_trinket" });
        randomTrinketRecipe.CreateFunction = location =>
        {
            // Pool of trinket prefab names the recipe may produce; names the asset manager cannot
            // resolve are dropped below, so the pool shrinks instead of the recipe failing.
            var candidates = new[]
            {
                TrinketCarabiner,
                TrinketHeadlamp,
                TrinketChalk,
                TrinketClimbingShoes,
                TrinketCalmingBuddy,
                TrinketHelmet,
                TrinketMoonRock,
                TrinketPhotoHome
            };
            var prefabs = new List<Item_Object>();
            for (var index = 0; index < candidates.Length; index++)
            {
                var prefab = CL_AssetManager.GetItemObjectPrefab(candidates[index], "");
                if (prefab != null)
                {
                    prefabs.Add(prefab);
                }
            }

            // If no candidate resolved, the recipe spawns nothing and raises no error.
            if (prefabs.Count == 0)
            {
                return;
            }

            // The integer overload of Random.Range excludes its upper bound, so with three
            // resolved prefabs the index is 0, 1 or 2.
            var selected = prefabs[UnityEngine.Random.Range(0, prefabs.Count)];
            var dropped = UnityEngine.Object.Instantiate(selected.gameObject, location, Quaternion.identity,
                WorldLoader.GetCurrentLevelParentRoot());
            // The trinket starts at 5% scale and DOTween grows it to full size over half a second
            // with an in-out quadratic ease, so it visibly pops out of the drop point.
            dropped.transform.localScale = Vector3.one * 0.05f;
            dropped.transform.DOScale(Vector3.one, 0.5f).SetEase(Ease.InOutQuad);
        };

        // These two recipes are inverses of each other: FlareAmmo with CountFour becomes
        // PowerCell, and PowerCell becomes FlareAmmo with CountFour.
        RegisterRecipeShorthand(FlareAmmo + CountFour + Becomes + PowerCell);
        RegisterRecipeShorthand(PowerCell + Becomes + FlareAmmo + CountFour);
        RegisterRecipeShorthand(Beans + "," + Candy + "," + Meat + "," + Milk + CountTwo + Becomes + FoodBar);
        // These two recipes take the same FoodBar or Wine input and differ only in the count
        // constant and the result.
        RegisterRecipeShorthand(FoodBar + "," + Wine + CountThree + Becomes + Injector);
        RegisterRecipeShorthand(FoodBar + "," + Wine + CountTwo + Becomes + PillBottle);
        RegisterRecipeShorthand(FloppyTwo + And + RoachGold + "," + RoachLemon + "," + FloppyOne + Becomes + FloppyThree);
        RegisterRecipeShorthand(FloppyOne + CountTwo + Becomes + FloppyTwo);
        RegisterRecipeShorthand(Note + And + Scrap + Becomes + FloppyOne);
        RegisterRecipeShorthand(Rebar + And + FlareAmmo + CountThree + Becomes + RebarExplosive);
        RegisterRecipeShorthand(Rebar + And + RebarExplosive + Becomes + RebarExplosive);
        RegisterRecipeShorthand(Rebar + CountTwo + Becomes + RebarRope);
        RegisterRecipeShorthand(AutoPiton + CountThree + Becomes + GrapplePiton);

        // These four recipes produce their results through DenizenOutput rather than plain item
        // names, and build their inputs explicitly instead of through shorthand.
        RegisterRecipe(new[]
        {
            ExactItemInput(Grub, CountTwo)
        }, new[] { DenizenOutput(GrubSister) });
        // ExactItemOptions takes a single count and an array of names for one input entry.
        RegisterRecipe(new[]
        {
            ExactItemOptions(CountThree, new[] { RoachGold, RoachLemon })
        }, new[] { DenizenOutput(RoachPlatinum) });
        RegisterRecipe(new[]
        {
            ExactItemInput(RoachPlatinum, CountTwo)
        }, new[] { DenizenOutput(RoachRuby) });
        RegisterRecipe(new[]
        {
            ExactItemOptions(CountOne, new[] { RoachRuby, RoachGold, RoachLemon, RoachPlatinum }),
            ExactItemInput(FlareAmmo, CountOne)
        }, new[] { DenizenOutput(RoachRed) });

        RegisterRecipeShorthand(Scrap + "," + Piton + CountThree + Becomes + Rebar);
        RegisterRecipeShorthand(Scrap + CountTwo + Becomes + Piton);
        RegisterRecipeShorthand(Piton + CountTwo + Becomes + AutoPiton);
        RegisterRecipeShorthand(Milk + Becomes + Beans);
        RegisterRecipeShorthand(Beans + Becomes + Milk);
        RegisterRecipeShorthand(RoachGold + CountTen + Becomes + TrinketNugget);
        RegisterRecipeShorthand(Grub + CountTwo + And + GrapplePiton + CountTwo + Becomes + BarnacleHook);
    }

    /// <summary>
    /// Builds a recipe record, appends it to the shared Recipes list and re-sorts the list.
    /// InputCount is the sum of GetInputCount over every input string, with its out value
    /// discarded, and Id is the inputs joined with '+', so two registrations with identical inputs
    /// get identical Ids; nothing here rejects such duplicates. A null inputs array becomes empty
    /// and gives InputCount 0; null reserved or preserved arrays also become empty.
    /// </summary>
    public static CombinationRecipe RegisterRecipe(string[] inputs, string[] outputs, string[] reservedInputs = null,
        Action<Vector3> createFunction = null, string[] preservedInputs = null)
    {
        var itemInputs = inputs ?? new string[0];
        var inputCount = 0;
        for (var index = 0; index < itemInputs.Length; index++)
        {
            string ignored;
            inputCount += GetInputCount(itemInputs[index], out ignored);
        }

        // RegistrationOrder is the list size before the add, so the first recipe gets 0 and each
        // later one the next integer; it serves as the tie-breaker in the sort below.
        var recipe = new CombinationRecipe
        {
            Id = string.Join("+", itemInputs),
            Inputs = itemInputs,
            Outputs = NormalizeOutputs(outputs),
            ReservedInputs = reservedInputs ?? new string[0],
            CreateFunction = createFunction,
            InputCount = inputCount,
            RegistrationOrder = Recipes.Count
            , PreservedInputs = preservedInputs ?? new string[0]
        };
        Recipes.Add(recipe);
        // The whole list is re-sorted after every add: larger InputCount first, then lower
        // RegistrationOrder. The explicit tie-break matters because List.Sort is not stable.
        // Example: A (count 2, order 0), B (count 5, order 1) and C (count 2, order 2) sort to B,
        // A, C.
        Recipes.Sort((left, right) =>
        {
            var countComparison = right.InputCount.CompareTo(left.InputCount);
            return countComparison != 0
                ? countComparison
                : left.RegistrationOrder.CompareTo(right.RegistrationOrder);
        });
        return recipe;
    }

    /// <summary>
    /// Returns a copy of outputs, so the caller's array is not modified; null yields an empty
    /// array. Only entries whose text before the first colon trims to "item", in any case, are
    /// rewritten: the prefix and colon are kept verbatim, and the rest is trimmed of whitespace and
    /// then of surrounding double quotes. Example: 'item: "Flare" ' becomes 'item:Flare', while
    /// 'func:random_trinket' and blank entries pass through unchanged.
    /// </summary>
    private static string[] NormalizeOutputs(string[] outputs)
    {
        var result = outputs == null ? new string[0] : (string[])outputs.Clone();
        for (var index = 0; index < result.Length; index++)
        {
            var output = result[index];
            if (string.IsNullOrWhiteSpace(output))
            {
                continue;
            }

            var prefix = output.IndexOf(':');
            if (prefix >= 0 &&
                output.Substring(0, prefix).Trim().Equals("item", StringComparison.OrdinalIgnoreCase))
            {
                // Whitespace is trimmed before quotes, so padding inside the quotes survives: a
                // remainder of '"  Flare "' leaves '  Flare '.
                result[index] = output.Substring(0, prefix + 1) + output.Substring(prefix + 1).Trim().Trim('"');
            }
        }

        return result;
    }

    /// <summary>
    /// Runs recipe registration and the asset builders on every call. The amalgamator block runs
    /// only while assetRegistered is false, and that flag is set only once the database exists. A
    /// call made before the database is available therefore leaves nothing behind, and a later call
    /// builds the item. The calls after the block run whether or not it did anything.
    /// </summary>
    public static void EnsureAssets()
    {
        RegisterAllRecipes();
        EnsureCombinedBuffAsset();
        Item_Object craftcubePrefab;
        HandItem_Crafter template;
        if (!assetRegistered)
        {
            // The amalgamator is derived from the stock craftcube prefab and is built only if that
            // prefab's hand item is a HandItem_Crafter, because the crafter settings below need
            // that type.
            craftcubePrefab = CL_AssetManager.GetItemObjectPrefab("Item_Artifact_Craftcube", "");
            if (craftcubePrefab != null &&
                craftcubePrefab.itemData != null &&
                craftcubePrefab.itemData.handItemAsset is HandItem_Crafter)
            {
                template = craftcubePrefab.itemData.handItemAsset as HandItem_Crafter;
                var itemObject = CloneInactive(craftcubePrefab.gameObject).GetComponent<Item_Object>();
                itemObject.gameObject.name = ItemId;
                itemObject.name = ItemId;
                // itemData is replaced with the result of GetClone before being renamed and
                // retagged; itemAsset is then pointed at the new object so the prefab and its item
                // data reference each other.
                itemObject.itemData = craftcubePrefab.itemData.GetClone(craftcubePrefab.itemData, false);
                itemObject.itemData.itemName = ItemId;
                itemObject.itemData.prefabName = ItemId;
                itemObject.itemData.itemTag = "AwakenedAmalgamator";
                itemObject.itemData.itemTags = new List<string> { "AwakenedAmalgamator", "Item" };
                itemObject.itemData.itemAsset = itemObject;

                var handItem = CloneInactive(template.gameObject).GetComponent<HandItem_Crafter>();
                handItem.gameObject.name = ItemId;
                handItem.craftables = new List<Craft_Base>();
                handItem.limitToItems = false;
                handItem.craftTimer = 1.0f;
                // The pickup mask keeps its existing layers and ORs in three more;
                // LayerMask.GetMask contributes no bit for a name that is not a defined layer.
                handItem.pickupMask = handItem.pickupMask |
                    LayerMask.GetMask("Interactable", "Interactable Only World Collide", "Pickupable");
                handItem.tagWhitelist = new List<string>();
                handItem.tagBlacklist = new List<string>();
                // The hand item and item data are linked in both directions here, the same pairing
                // every builder in this class sets up.
                handItem.item = itemObject.itemData;
                itemObject.itemData.handItemAsset = handItem;
                itemObject.gameObject.AddComponent<AwakenedAmalgamatorColorFilter>();
                handItem.gameObject.AddComponent<AwakenedAmalgamatorColorFilter>();
                TintObject(itemObject.gameObject, PurpleTint);
                TintObject(handItem.gameObject, PurpleTint);
                // Both clones are deactivated and kept across scene loads, so they persist as
                // inactive prefabs once listed in the database.
                itemObject.gameObject.SetActive(false);
                handItem.gameObject.SetActive(false);
                Object.DontDestroyOnLoad(itemObject.gameObject);
                Object.DontDestroyOnLoad(handItem.gameObject);

                var database = CL_AssetManager.GetBaseAssetDatabase();
                if (database != null)
                {
                    // The Contains check prevents a second entry for the same object, and
                    // RefreshDatabaseList runs only when the list actually changed.
                    if (!database.itemPrefabs.Contains(itemObject.gameObject))
                    {
                        database.itemPrefabs.Add(itemObject.gameObject);
                        CL_AssetManager.RefreshDatabaseList();
                    }

                    assetRegistered = true;
                }
                else
                {
                    // Without a database the clones are destroyed and assetRegistered stays false,
                    // so the next call starts over from fresh clones instead of leaving orphaned
                    // objects.
                    Object.Destroy(itemObject.gameObject);
                    Object.Destroy(handItem.gameObject);
                }
            }
        }

        // EnsureCubeItems reads the amalgamator prefab by ItemId for its sprite layout, so it must
        // follow the block above; if the amalgamator is not registered yet, it returns early and
        // is retried on a later call.
        EnsureCubeItems();
        EnsureDemalgamatorAsset();
        EnsureHolidayItemAssets();
    }

    /// <summary>
    /// Builds the Amalgamated Injector from the stock injector prefab. Unlike the amalgamator
    /// block, every prerequisite, including the database, is checked before anything is cloned, so
    /// a failed call creates nothing and leaves combinedBuffAssetRegistered false for a retry.
    /// </summary>
    private static void EnsureCombinedBuffAsset()
    {
        if (combinedBuffAssetRegistered)
        {
            return;
        }

        var injectorPrefab = CL_AssetManager.GetItemObjectPrefab("Item_Injector", "");
        HandItem_Buff template = injectorPrefab != null && injectorPrefab.itemData != null
            ? injectorPrefab.itemData.handItemAsset as HandItem_Buff
            : null;
        var database = CL_AssetManager.GetBaseAssetDatabase();
        if (injectorPrefab == null || template == null || database == null)
        {
            return;
        }

        var itemObject = CloneInactive(injectorPrefab.gameObject).GetComponent<Item_Object>();
        itemObject.gameObject.name = CombinedBuffItemId;
        itemObject.name = CombinedBuffItemId;
        itemObject.itemData = injectorPrefab.itemData.GetClone(injectorPrefab.itemData, false);
        itemObject.itemData.itemName = "Amalgamated Injector";
        itemObject.itemData.prefabName = CombinedBuffItemId;
        itemObject.itemData.itemTag = "Buff";
        itemObject.itemData.itemTags = new List<string> { "Buff", "Item" };
        itemObject.itemData.itemAsset = itemObject;

        var handItem = CloneInactive(template.gameObject).GetComponent<HandItem_Buff>();
        // The hand item gets a fixed object name of its own, while the item object and prefabName
        // use CombinedBuffItemId.
        handItem.gameObject.name = "AmalgamatedInjectorHandItem";
        handItem.item = itemObject.itemData;
        itemObject.itemData.handItemAsset = handItem;
        itemObject.gameObject.AddComponent<AwakenedAmalgamatorColorFilter>();
        handItem.gameObject.AddComponent<AwakenedAmalgamatorColorFilter>();
        TintObject(itemObject.gameObject, PurpleTint);
        TintObject(handItem.gameObject, PurpleTint);
        itemObject.gameObject.SetActive(false);
        handItem.gameObject.SetActive(false);
        Object.DontDestroyOnLoad(itemObject.gameObject);
        Object.DontDestroyOnLoad(handItem.gameObject);

        if (!database.itemPrefabs.Contains(itemObject.gameObject))
        {
            database.itemPrefabs.Add(itemObject.gameObject);
            CL_AssetManager.RefreshDatabaseList();
        }

        combinedBuffAssetRegistered = true;
    }

    /// <summary>
    /// Recolors every renderer under root, inactive ones included. Sprite renderers on or under a
    /// Hand_SpriteController are left alone. Other sprite renderers get SpritePurpleTint through
    /// their color, with any property block cleared. The color argument is used only for non-sprite
    /// renderers.
    /// </summary>
    private static void TintObject(GameObject root, Color color)
    {
        var renderers = root.GetComponentsInChildren<Renderer>(true);
        for (var index = 0; index < renderers.Length; index++)
        {
            var renderer = renderers[index];
            var spriteRenderer = renderer as SpriteRenderer;
            // GetComponentInParent checks the renderer's own object first, so a sprite renderer
            // sitting on the controller's object is skipped too.
            if (spriteRenderer != null && spriteRenderer.GetComponentInParent<Hand_SpriteController>() != null)
            {
                continue;
            }

            var tint = spriteRenderer == null ? color : SpritePurpleTint;
            if (spriteRenderer != null)
            {
                spriteRenderer.color = tint;
                renderer.SetPropertyBlock(null);
            }
            else
            {
                // Starting from the renderer's current block keeps its other values; the same tint
                // is written under three common shader color names so that whichever one the
                // material's shader reads picks it up, and names the shader lacks have no effect.
                var block = new MaterialPropertyBlock();
                renderer.GetPropertyBlock(block);
                block.SetColor("_Color", tint);
                block.SetColor("_BaseColor", tint);
                block.SetColor("_TintColor", tint);
                renderer.SetPropertyBlock(block);
            }

            if (spriteRenderer == null)
            {
                // Non-sprite renderers also pass through SetRendererColor after the property block
                // is applied.
                SetRendererColor(renderer, color);
            }
        }
    }

    /// <summary>
    /// Builds the cube base item and its pestle and reagent variants from the nugget trinket
    /// prefab. All prerequisites must resolve, including the amalgamator prefab whose hand item
    /// becomes amalgamatorSpriteTemplate; that field is assigned before the check, even on an early
    /// return. The shared sprite, shader and noise texture are created once and reused on later
    /// calls.
    /// </summary>
    private static void EnsureCubeItems()
    {
        if (cubeItemsRegistered)
        {
            return;
        }

        var database = CL_AssetManager.GetBaseAssetDatabase();
        var nuggetPrefab = CL_AssetManager.GetItemObjectPrefab("Item_Trinket_Nugget", "");
        HandItem template = nuggetPrefab != null && nuggetPrefab.itemData != null ? nuggetPrefab.itemData.handItemAsset : null;
        var amalgamatorPrefab = CL_AssetManager.GetItemObjectPrefab(ItemId, "");
        amalgamatorSpriteTemplate = amalgamatorPrefab != null && amalgamatorPrefab.itemData != null
            ? amalgamatorPrefab.itemData.handItemAsset
            : null;
        if (database == null ||
            nuggetPrefab == null ||
            nuggetPrefab.itemData == null ||
            template == null ||
            amalgamatorSpriteTemplate == null)
        {
            return;
        }

        if (cubeHandSprite == null)
        {
            cubeHandSprite = CreateCubeSprite();
        }

        if (cubeShader == null)
        {
            // The shader is searched on a small crate asset first and on the nugget prefab only
            // when the crate yields none.
            var crateAsset = CL_AssetManager.GetAssetGameObject("Prop_Crate_Small_01", "");
            cubeShader = FindCubeShader(crateAsset);
            if (cubeShader == null)
            {
                cubeShader = FindCubeShader(nuggetPrefab.gameObject);
            }
        }

        if (cubeNoiseTexture == null)
        {
            cubeNoiseTexture = CreateCubeNoiseTexture();
        }

        // An existing CubeBase prefab is reused. Otherwise one is cloned from the nugget,
        // configured white at size 1, and added directly, since the lookup just showed it is
        // absent.
        var cubeBase = CL_AssetManager.GetItemObjectPrefab("Item_Amalgamate_CubeBase", "");
        if (cubeBase == null)
        {
            cubeBase = CloneInactive(nuggetPrefab.gameObject).GetComponent<Item_Object>();
            ConfigureCubeItem(cubeBase, nuggetPrefab, template, "Item_Amalgamate_CubeBase",
                "Item_Amalgamate_CubeBase", Color.white, 1.0f);
            cubeBase.gameObject.SetActive(false);
            Object.DontDestroyOnLoad(cubeBase.gameObject);
            database.itemPrefabs.Add(cubeBase.gameObject);
        }

        // Each variant is skipped if its id already resolves, so repeating this block after a
        // partial run only adds what is missing; the pestle is the only variant at size 2.0.
        CreateCubeItemVariant(cubeBase, "Item_Amalgamate_Pestle", "Amalgamate_Pestle", Color.white, 2.0f, database);
        CreateCubeItemVariant(cubeBase, TimeReagent, "Time Reagent", Color.gray, 1.0f, database);
        CreateCubeItemVariant(cubeBase, PowerReagent, "Power Reagent", new Color(1.0f, 0.82f, 0.05f, 1.0f), 1.0f, database);
        CreateCubeItemVariant(cubeBase, MagicReagent, "Magic Reagent", new Color(0.82f, 0.05f, 0.12f, 1.0f), 1.0f, database);
        CreateCubeItemVariant(cubeBase, BodyReagent, "Body Reagent", new Color(0.12f, 0.35f, 1.0f, 1.0f), 1.0f, database);
        CreateCubeItemVariant(cubeBase, SoulReagent, "Soul Reagent", new Color(0.58f, 0.08f, 0.72f, 1.0f), 1.0f, database);

        // One refresh covers every prefab added above, because CreateCubeItemVariant does not
        // refresh the list itself.
        CL_AssetManager.RefreshDatabaseList();
        cubeItemsRegistered = true;
    }

    /// <summary>
    /// Variants start from a clone of cubeBase's object and from GetClone of its item data and hand
    /// item, then get their own id, title, tags, sprite, hand item color and size, and appearance.
    /// The caller must call RefreshDatabaseList after adding them.
    /// </summary>
    private static void CreateCubeItemVariant(Item_Object cubeBase, string id, string title, Color color, float size,
        WKAssetDatabase database)
    {
        if (CL_AssetManager.GetItemObjectPrefab(id, "") != null)
        {
            return;
        }

        var itemObject = CloneInactive(cubeBase.gameObject).GetComponent<Item_Object>();
        itemObject.gameObject.name = id;
        itemObject.name = id;
        itemObject.itemData = cubeBase.itemData.GetClone(cubeBase.itemData, false);
        itemObject.itemData.itemName = title;
        itemObject.itemData.prefabName = id;
        itemObject.itemData.itemTag = "Item";
        itemObject.itemData.itemTags = new List<string> { "Item" };
        itemObject.itemData.itemAsset = itemObject;
        itemObject.itemData.normalSprite = cubeHandSprite;
        itemObject.itemData.handItemAsset = CloneCubeHandItem(
            cubeBase.itemData.handItemAsset, itemObject.itemData, color, size);
        SetCubeAppearance(itemObject.gameObject, color, size);
        itemObject.gameObject.SetActive(false);
        Object.DontDestroyOnLoad(itemObject.gameObject);
        database.itemPrefabs.Add(itemObject.gameObject);
    }

    /// <summary>
    /// Prepares a freshly cloned cube object. Besides naming and tagging it, this resets per-item
    /// state (data list, cosmetics, picked-up and destroyed flags, respawn limit and its flag id),
    /// so values from the nugget source are overwritten.
    /// </summary>
    private static void ConfigureCubeItem(Item_Object target, Item_Object source, HandItem handTemplate, string id,
        string title, Color color, float size)
    {
        target.gameObject.name = id;
        target.name = id;
        target.itemData = source.itemData.GetClone(source.itemData, false);
        target.itemData.itemName = title;
        target.itemData.prefabName = id;
        target.itemData.itemTag = "Item";
        target.itemData.itemTags = new List<string> { "Item" };
        target.itemData.data = new List<string>();
        target.itemData.allowCosmetics = false;
        target.itemData.hasBeenPickedUp = false;
        target.itemData.hasBeenDestroyed = false;
        target.itemData.respawnLimit = -1;
        target.itemData.respawnLimitFlagID = "";
        target.itemData.itemAsset = target;
        // cubeHandSprite must already exist here; EnsureCubeItems creates it before calling this.
        target.itemData.normalSprite = cubeHandSprite;
        target.itemData.handItemAsset = CloneCubeHandItem(handTemplate, target.itemData, color, size);
        SetCubeAppearance(target.gameObject, color, size);
    }

    /// <summary>
    /// Turns a cloned hand item into a cube hand item. It strips the direct child visuals, rebuilds
    /// the amalgamator's sprite-controller hierarchy beneath the hand item, then adds a cube sprite
    /// placed where the amalgamator's Item_Cube renderer sits. The result is inactive and carries a
    /// CubeHandSpriteOverride.
    /// </summary>
    private static HandItem CloneCubeHandItem(HandItem template, Item item, Color color, float size)
    {
        var handItem = CloneInactive(template.gameObject).GetComponent<HandItem>();
        handItem.item = item;
        var crafter = handItem as HandItem_Crafter;
        if (crafter != null)
        {
            crafter.allowCrafting = false;
        }

        // The transform array is captured up front, so detaching inside the loop does not disturb
        // iteration; only direct children are removed, and their descendants go with them.
        var transforms = handItem.GetComponentsInChildren<Transform>(true);
        var removedVisualCount = 0;
        for (var index = 0; index < transforms.Length; index++)
        {
            var child = transforms[index];
            if (child == handItem.transform || child.parent != handItem.transform)
            {
                continue;
            }

            // Object.Destroy takes effect only at the end of the frame, so each child is detached
            // first; otherwise the name lookups in CopySpriteTransformPath could find and reuse a
            // child about to be destroyed. The rename also keeps such a leftover from matching a
            // copied name.
            child.SetParent(null, true);
            child.name = "RemovedGoldHandVisuals_" + removedVisualCount++;
            Object.Destroy(child.gameObject);
        }

        SpriteRenderer templateHandle = null;
        Hand_SpriteController templateController = null;
        if (amalgamatorSpriteTemplate != null)
        {
            var controllers = amalgamatorSpriteTemplate.GetComponentsInChildren<Hand_SpriteController>(true);
            for (var index = 0; index < controllers.Length; index++)
            {
                var controller = controllers[index];
                // Controllers whose object name contains Hand_Foreground, in any letter case, are
                // not copied and cannot become templateController.
                if (StringMatching.ContainsInsensitive(controller.gameObject.name, "Hand_Foreground"))
                {
                    continue;
                }

                // The first copied controller supplies the settings for the new cube sprite's
                // controller further down.
                if (templateController == null)
                {
                    templateController = controller;
                }

                // Recreates the controller's path from the template root under the new hand item,
                // so copied sprites keep the template's nesting and local transforms.
                var targetTransform = CopySpriteTransformPath(
                    controller.transform, amalgamatorSpriteTemplate.transform, handItem.transform);
                var sourceRenderer = controller.GetComponent<SpriteRenderer>();
                if (targetTransform != null && sourceRenderer != null)
                {
                    var targetRenderer = targetTransform.GetComponent<SpriteRenderer>();
                    if (targetRenderer == null)
                    {
                        targetRenderer = targetTransform.gameObject.AddComponent<SpriteRenderer>();
                    }

                    CopySpriteRenderer(sourceRenderer, targetRenderer);
                    var target = targetTransform.GetComponent<Hand_SpriteController>();
                    if (target == null)
                    {
                        target = targetTransform.gameObject.AddComponent<Hand_SpriteController>();
                    }
                    target.allowGlobalMaterialAssignments = controller.allowGlobalMaterialAssignments;
                    target.allowCustomStaminaColor = controller.allowCustomStaminaColor;
                    target.spriteName = controller.spriteName;
                }
            }

            // templateHandle is the first sprite renderer whose object name contains Item_Cube;
            // without one, the new cube sprite keeps identity placement and default sorting.
            var templateRenderers = amalgamatorSpriteTemplate.GetComponentsInChildren<SpriteRenderer>(true);
            for (var index = 0; index < templateRenderers.Length; index++)
            {
                var renderer = templateRenderers[index];
                if (StringMatching.ContainsInsensitive(renderer.gameObject.name, "Item_Cube"))
                {
                    templateHandle = renderer;
                    break;
                }
            }
        }

        var spriteObject = new GameObject("Item_Cube_Sprite");
        spriteObject.transform.SetParent(handItem.transform, false);
        if (templateHandle != null && amalgamatorSpriteTemplate != null)
        {
            // Position and rotation are converted into the template root's local space, so the
            // sprite lands in the same spot relative to the hand item; scale copies only the
            // handle's own local scale, not its parents'.
            spriteObject.transform.localPosition =
                amalgamatorSpriteTemplate.transform.InverseTransformPoint(templateHandle.transform.position);
            spriteObject.transform.localRotation = Quaternion.Inverse(amalgamatorSpriteTemplate.transform.rotation) *
                templateHandle.transform.rotation;
            spriteObject.transform.localScale = templateHandle.transform.localScale;
        }

        var spriteRenderer = spriteObject.AddComponent<SpriteRenderer>();
        if (templateHandle != null)
        {
            spriteRenderer.sortingLayerID = templateHandle.sortingLayerID;
            spriteRenderer.sortingOrder = templateHandle.sortingOrder;
            spriteRenderer.drawMode = templateHandle.drawMode;
            spriteRenderer.size = templateHandle.size;
        }
        // The sprite and color are applied whether or not a template handle was found.
        spriteRenderer.sprite = cubeHandSprite;
        spriteRenderer.color = color;

        if (templateController != null)
        {
            var spriteController = spriteObject.AddComponent<Hand_SpriteController>();
            spriteController.allowGlobalMaterialAssignments = templateController.allowGlobalMaterialAssignments;
            spriteController.allowCustomStaminaColor = templateController.allowCustomStaminaColor;
            spriteController.spriteName = templateController.spriteName;
        }

        // The override component receives the same sprite, color and size that were just applied,
        // plus the renderer they were applied to.
        var overrideComponent = handItem.gameObject.AddComponent<CubeHandSpriteOverride>();
        overrideComponent.Sprite = cubeHandSprite;
        overrideComponent.Color = color;
        overrideComponent.Size = size;
        overrideComponent.TargetRenderer = spriteRenderer;
        handItem.gameObject.SetActive(false);
        return handItem;
    }

    /// <summary>
    /// Recursively maps source's chain of ancestors below sourceRoot onto targetRoot and returns
    /// the matching transform. Any missing link is created with the source's local position,
    /// rotation and scale, matching by name among each level's children. Example: for
    /// sourceRoot/Arm/Hand it yields targetRoot/Arm/Hand, reusing an existing Arm and creating Hand
    /// if absent. If source is not under sourceRoot, the walk reaches a null parent and rebuilds
    /// the path from source's topmost ancestor.
    /// </summary>
    private static Transform CopySpriteTransformPath(Transform source, Transform sourceRoot, Transform targetRoot)
    {
        if (source == null || source == sourceRoot)
        {
            return targetRoot;
        }

        var targetParent = CopySpriteTransformPath(source.parent, sourceRoot, targetRoot);
        var target = targetParent.Find(source.name);
        if (target == null)
        {
            var targetObject = new GameObject(source.name);
            target = targetObject.transform;
            target.SetParent(targetParent, false);
            target.localPosition = source.localPosition;
            target.localRotation = source.localRotation;
            target.localScale = source.localScale;
        }

        return target;
    }

    /// <summary>
    /// Copies one sprite renderer's visual settings onto another and does nothing if either is
    /// null. sharedMaterial is assigned, so the target uses the source's material asset rather than
    /// a per-renderer instance.
    /// </summary>
    private static void CopySpriteRenderer(SpriteRenderer source, SpriteRenderer target)
    {
        if (source == null || target == null)
        {
            return;
        }

        target.sprite = source.sprite;
        target.color = source.color;
        target.flipX = source.flipX;
        target.flipY = source.flipY;
        target.sortingLayerID = source.sortingLayerID;
        target.sortingOrder = source.sortingOrder;
        target.drawMode = source.drawMode;
        target.size = source.size;
        target.maskInteraction = source.maskInteraction;
        target.sharedMaterial = source.sharedMaterial;
    }
}
