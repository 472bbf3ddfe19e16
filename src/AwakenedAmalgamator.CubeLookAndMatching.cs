/*
 * Turns a game object into a tinted physics cube, keeps the player's colliders from hitting props
 * held by a crafter, and decides which held entities satisfy a combination recipe.
 * SetCubeAppearance reads the shared cubeShader and cubeNoiseTexture fields, whose types match
 * what FindCubeShader and CreateCubeNoiseTexture return; without them the cube keeps its default
 * material. UpdateHeldPropCollisions keeps a per-crafter record in IgnoredPropCollisions and
 * applies only the changes since the last call. For matching, MatchInputs expands each recipe
 * input into one pattern per needed entity, and MatchInputsRecursive assigns distinct held
 * entities by backtracking. MatchesInput parses each pattern, and MatchExpression evaluates it
 * with help from SplitExpression and MatchesText.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using TMPro;
using UnityEngine;

public static partial class AwakenedAmalgamator
{
    /// <summary>
    /// Strips colliders, hides the existing renderers, adds a child cube, and gives the root a
    /// dynamic rigidbody and a box collider of the same size. For example, size 2 gives a 0.12-unit
    /// visible cube and a 0.12-unit collider.
    /// </summary>
    private static void SetCubeAppearance(GameObject root, Color color, float size)
    {
        Collider[] colliders = root.GetComponentsInChildren<Collider>(true);
        foreach (var collider in colliders)
        {
            // Only a BoxCollider on the root itself survives. Colliders on children, and non-box
            // colliders on the root, are destroyed.
            if (collider.gameObject != root || !(collider is BoxCollider))
            {
                UnityEngine.Object.Destroy(collider);
            }
        }

        // The renderer list is taken before the cube is created, so the new cube's renderer is not
        // disabled.
        Renderer[] renderers = root.GetComponentsInChildren<Renderer>(true);
        foreach (var renderer in renderers)
        {
            renderer.enabled = false;
        }

        GameObject cube = GameObject.CreatePrimitive(PrimitiveType.Cube);
        cube.name = "CubeModel";
        cube.transform.SetParent(root.transform, false);
        cube.transform.localPosition = Vector3.zero;
        cube.transform.localRotation = Quaternion.identity;
        cube.transform.localScale = Vector3.one * 0.06f * size;

        // The primitive's own collider is removed so the root's box collider, sized to match
        // below, is the only collision shape.
        var cubeCollider = cube.GetComponent<Collider>();
        if (cubeCollider != null)
        {
            UnityEngine.Object.Destroy(cubeCollider);
        }

        var cubeRenderer = cube.GetComponent<Renderer>();
        // Both texture slot names are tried because a shader may expose either one. Each is set
        // only where HasProperty confirms it.
        if (cubeShader != null)
        {
            var material = new Material(cubeShader);
            if (cubeNoiseTexture != null)
            {
                if (material.HasProperty("_MainTex"))
                {
                    material.SetTexture("_MainTex", cubeNoiseTexture);
                }
                if (material.HasProperty("_BaseMap"))
                {
                    material.SetTexture("_BaseMap", cubeNoiseTexture);
                }
            }
            cubeRenderer.material = material;
        }
        SetRendererColor(cubeRenderer, color);

        // An existing rigidbody is reused but is always forced dynamic with gravity.
        var rigidbody = root.GetComponent<Rigidbody>();
        if (rigidbody == null)
        {
            rigidbody = root.AddComponent<Rigidbody>();
        }
        rigidbody.useGravity = true;
        rigidbody.isKinematic = false;

        var rootCollider = root.GetComponent<BoxCollider>();
        if (rootCollider == null)
        {
            rootCollider = root.AddComponent<BoxCollider>();
        }
        // The collider is centred and sized exactly like the visible cube so physics matches the
        // model.
        rootCollider.center = Vector3.zero;
        rootCollider.size = Vector3.one * 0.06f * size;

        var entity = root.GetComponent<GameEntity>();
        if (entity != null)
        {
            entity.entityPrefabID = root.name;
            entity.damageable = false;
            // Max only raises values. A health of 50 becomes 1000, while 5000 stays 5000.
            entity.health = Mathf.Max(entity.health, 1000f);
            entity.maxHealth = Mathf.Max(entity.maxHealth, 1000f);
            entity.dead = false;
            entity.spawnWithBounds = false;
        }
    }

    /// <summary>
    /// Builds the desired set of (prop collider, player collider) pairs for every picked-up entity.
    /// It diffs that set against the pairs recorded for this crafter, ignores collisions for new
    /// pairs, restores them for pairs that are gone, and then stores the desired set.
    /// </summary>
    private static void UpdateHeldPropCollisions(HandItem_Crafter crafter)
    {
        if (crafter == null)
        {
            return;
        }

        ENT_Player player = ENT_Player.playerObject;
        // With no player the desired set is empty, so every pair previously ignored for this
        // crafter gets its collisions restored.
        Collider[] playerColliders = player == null ? new Collider[0] : player.GetComponentsInChildren<Collider>(true);
        Dictionary<long, CollisionPair> desired = new Dictionary<long, CollisionPair>();

        List<GameEntity> pickedUp = GetPickedUp(crafter);
        if (pickedUp != null)
        {
            foreach (GameEntity entity in pickedUp)
            {
                // The player itself is skipped if it appears in the picked-up list.
                if (entity == null || entity == player) continue;
                Collider[] propColliders = entity.GetComponentsInChildren<Collider>(true);
                foreach (Collider prop in propColliders)
                {
                    if (prop == null) continue;
                    foreach (Collider playerCollider in playerColliders)
                    {
                        if (playerCollider == null || playerCollider == prop) continue;
                        // Packs the prop's instance ID into the upper 32 bits and the player
                        // collider's into the lower 32. The uint cast stops a negative ID from
                        // sign-extending over the upper half; prop 5 with player -1 gives
                        // 0x00000005FFFFFFFF.
                        long key = ((long)prop.GetInstanceID() << 32) | (uint)playerCollider.GetInstanceID();
                        desired[key] = new CollisionPair { Prop = prop, Player = playerCollider };
                    }
                }
            }
        }

        Dictionary<long, CollisionPair> current;
        // On the first call for a crafter there is nothing ignored yet, so it starts from an empty
        // record.
        if (!IgnoredPropCollisions.TryGetValue(crafter, out current))
        {
            current = new Dictionary<long, CollisionPair>();
            IgnoredPropCollisions[crafter] = current;
        }

        foreach (var pair in desired)
        {
            // Pairs already ignored are skipped, so repeated calls make no redundant
            // IgnoreCollision calls.
            if (current.ContainsKey(pair.Key)) continue;
            if (pair.Value.Prop != null && pair.Value.Player != null)
            {
                Physics.IgnoreCollision(pair.Value.Prop, pair.Value.Player, true);
            }
        }

        foreach (var pair in current)
        {
            if (desired.ContainsKey(pair.Key)) continue;
            // Destroyed colliders compare equal to null, so their stale pairs are dropped without
            // a call.
            if (pair.Value.Prop != null && pair.Value.Player != null)
            {
                Physics.IgnoreCollision(pair.Value.Prop, pair.Value.Player, false);
            }
        }

        // The record is replaced, not merged, so it always holds exactly the pairs currently
        // ignored.
        IgnoredPropCollisions[crafter] = desired;
    }
    /// <summary>
    /// Returns the shader of the first shared material, in renderer order, that has _Color or
    /// _BaseColor, which are properties SetMaterialColor can tint. Returns null if there is none.
    /// </summary>
    private static Shader FindCubeShader(GameObject source)
    {
        Renderer[] renderers = source.GetComponentsInChildren<Renderer>(true);
        foreach (var renderer in renderers)
        {
            if (renderer == null)
            {
                continue;
            }

            Material[] materials = renderer.sharedMaterials;
            foreach (var material in materials)
            {
                if (material != null && (material.HasProperty("_Color") || material.HasProperty("_BaseColor")))
                {
                    return material.shader;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Builds a 16x16 point-filtered, repeating texture. The fixed seed gives the same pattern on
    /// every run.
    /// </summary>
    private static Texture2D CreateCubeNoiseTexture()
    {
        Texture2D texture = new Texture2D(16, 16, TextureFormat.RGBA32, false);
        texture.name = "AwakenedAmalgamator_CubeNoise";
        texture.wrapMode = TextureWrapMode.Repeat;
        texture.filterMode = FilterMode.Point;

        System.Random random = new System.Random(64123);
        Color[] pixels = new Color[256];
        for (int i = 0; i < pixels.Length; i++)
        {
            // Restrained white-and-grey static; the material tint provides the colour.
            float value = Mathf.Lerp(0.5f, 1f, (float)random.NextDouble());
            // NextDouble lies in [0,1), so each grey value lies in [0.5,1); a draw of 0.5 gives
            // 0.75.
            pixels[i] = new Color(value, value, value, 1f);
        }
        texture.SetPixels(pixels);
        texture.Apply();
        return texture;
    }

    private static void SetRendererColor(Renderer renderer, Color color)
    {
        if (renderer == null) return;
        // Use a renderer-local material rather than Renderer.sharedMaterial so the tint does not
        // leak into other renderers sharing the same material.
        SetMaterialColor(renderer.material, color);
    }

    /// <summary>
    /// Sets whichever of the three colour properties the material has. A material with none of them
    /// is left unchanged.
    /// </summary>
    private static void SetMaterialColor(Material material, Color color)
    {
        if (material == null) return;
        if (material.HasProperty("_Color"))
        {
            material.SetColor("_Color", color);
        }
        if (material.HasProperty("_BaseColor"))
        {
            material.SetColor("_BaseColor", color);
        }
        if (material.HasProperty("_TintColor"))
        {
            material.SetColor("_TintColor", color);
        }
    }

    /// <summary>
    /// Builds a plain white 16x16 sprite with a centre pivot. At 64 pixels per unit it is 0.25
    /// units across, and any colour comes from the renderer's tint.
    /// </summary>
    private static Sprite CreateCubeSprite()
    {
        Texture2D texture = new Texture2D(16, 16, TextureFormat.RGBA32, false);
        Color[] pixels = new Color[256];
        for (int i = 0; i < pixels.Length; i++)
        {
            pixels[i] = Color.white;
        }
        texture.SetPixels(pixels);
        texture.Apply();
        return Sprite.Create(texture, new Rect(0f, 0f, 16f, 16f), new Vector2(0.5f, 0.5f), 64f);
    }

    private static GameObject CloneInactive(GameObject source)
    {
        // Always clone from an inactive parent so the clone's components do not initialise
        // while it is still being modified.
        GameObject staging = new GameObject("AwakenedAmalgamator_Staging");
        staging.SetActive(false);
        GameObject clone = UnityEngine.Object.Instantiate(source, staging.transform);
        // Turning off the clone's own active flag keeps it inactive after it leaves the inactive
        // staging parent.
        clone.SetActive(false);
        // The clone is detached before the staging object is destroyed, so it is not destroyed
        // along with it.
        clone.transform.SetParent(null, false);
        UnityEngine.Object.Destroy(staging);
        return clone;
    }

    public static void ApplyColorFilter(SpriteRenderer renderer)
    {
        if (renderer != null)
        {
            renderer.color = SpritePurpleTint;
            // Clearing the property block stops earlier block overrides from masking the new
            // sprite colour.
            renderer.SetPropertyBlock(null);
        }
    }

    /// <summary>
    /// Tints through a property block, so the shared material is not modified.
    /// </summary>
    public static void ApplyModelColorFilter(Renderer renderer)
    {
        if (renderer == null)
        {
            return;
        }

        MaterialPropertyBlock properties = new MaterialPropertyBlock();
        // Existing block values are read first, so overrides other than the three colours survive.
        renderer.GetPropertyBlock(properties);
        properties.SetColor("_Color", PurpleTint);
        properties.SetColor("_BaseColor", PurpleTint);
        // All three names get the same tint, and names the shader lacks are simply unused.
        properties.SetColor("_TintColor", PurpleTint);
        renderer.SetPropertyBlock(properties);
    }

    private static bool IsAwakened(HandItem_Crafter crafter)
    {
        // True only when the crafter's item has the ItemId or DemalgamatorId prefab name.
        return crafter != null && crafter.item != null && (crafter.item.prefabName == ItemId || crafter.item.prefabName == DemalgamatorId);
    }

    private static void AddRatKingPickupBlockTag(GameEntity entity)
    {
        if (entity == null) return;
        ObjectTagger tagger = entity.GetTagger();
        if (tagger == null) return;
        if (tagger.tags == null) tagger.tags = new List<string>();
        // Creates the tag list if it is null and adds the tag at most once.
        if (!tagger.tags.Contains(RatKingPickupBlockTag)) tagger.tags.Add(RatKingPickupBlockTag);
    }

    private static List<GameEntity> GetPickedUp(HandItem_Crafter crafter)
    {
        // Returns null when the reflected field is absent or its value is not a List<GameEntity>.
        return PickedUpEntitiesField == null ? null : PickedUpEntitiesField.GetValue(crafter) as List<GameEntity>;
    }

    /// <summary>
    /// Returns the matched held entities, or null if the recipe cannot be met. The "many:" prefix
    /// (5 characters) and the "many2:" and "pairs:" prefixes (6 characters) replace the count with
    /// the number of matching held entities. With 5 matches, "pairs:item:X" yields 4 copies, and
    /// "item:X:3" yields 3 copies.
    /// </summary>
    private static List<GameEntity> MatchInputs(CombinationRecipe recipe, List<GameEntity> held, bool virtualPestle)
    {
        List<string> inputs = new List<string>();
        foreach (string rawInput in recipe.Inputs)
        {
            bool isComponentPairInput = rawInput.StartsWith("pairs:", StringComparison.OrdinalIgnoreCase);
            bool isAnyNInput = isComponentPairInput || rawInput.StartsWith("many:", StringComparison.OrdinalIgnoreCase) || rawInput.StartsWith("many2:", StringComparison.OrdinalIgnoreCase);
            bool isExactMany2 = rawInput.StartsWith("many2:", StringComparison.OrdinalIgnoreCase);
            string input = isAnyNInput ? rawInput.Substring(isExactMany2 || isComponentPairInput ? 6 : 5) : rawInput;
            string pattern;
            int count = GetInputCount(input, out pattern);
            if (isAnyNInput) count = CountMatchingEntities(pattern, held);
            if (isComponentPairInput) count = (count / 2) * 2;
            // "many2:" needs at least 2 matches and every other input needs at least 1; otherwise
            // the whole recipe fails.
            if (count < (isExactMany2 ? 2 : 1)) return null;
            for (int repeat = 0; repeat < count; repeat++) inputs.Add(pattern);
        }

        // Without a held pestle, a virtual pestle input is dropped unless the recipe is the demalgamator one.
        if (virtualPestle && Array.IndexOf(recipe.Outputs, "effect:demalgamator") < 0 &&
            CountMatchingEntities("item:" + PestleItemId, held) == 0)
        {
            // Remove drops only the first occurrence of the pestle pattern.
            inputs.Remove("item:" + PestleItemId);
        }

        // Counts are computed once per distinct pattern.
        Dictionary<string, int> matchCounts = new Dictionary<string, int>();
        foreach (string input in inputs)
        {
            if (!matchCounts.ContainsKey(input))
            {
                matchCounts[input] = CountMatchingEntities(input, held);
            }
        }
        // Patterns are sorted by their number of matching held entities, highest first. With
        // counts 3 and 1, the 3-match pattern comes first.
        inputs.Sort((left, right) => matchCounts[right].CompareTo(matchCounts[left]));
        // The used array runs parallel to held and marks entities already assigned to an input.
        return MatchInputsRecursive(inputs, 0, held, new bool[held.Count], new List<GameEntity>());
    }

    /// <summary>
    /// Reads an integer after the last colon as the count and trims it off the pattern. "item:X:3"
    /// gives pattern "item:X" and count 3. "item:X" gives count 1 with the pattern unchanged, since
    /// "X" is not a number. Zero or negative counts become 1.
    /// </summary>
    private static int GetInputCount(string input, out string pattern)
    {
        pattern = input;
        int separator = input == null ? -1 : input.LastIndexOf(':');
        int count;
        if (separator < 0 || !int.TryParse(input.Substring(separator + 1).Trim(), out count)) return 1;
        pattern = input.Substring(0, separator).Trim();
        return Mathf.Max(1, count);
    }

    private static int CountMatchingEntities(string input, List<GameEntity> held)
    {
        int count = 0;
        foreach (GameEntity entity in held) if (MatchesInput(input, entity)) count++;
        return count;
    }

    /// <summary>
    /// Depth-first search: each input takes an unused held entity that matches it, then recurses.
    /// On failure it undoes the choice and tries the next one. The cost can grow exponentially with
    /// the number of inputs and held entities.
    /// </summary>
    private static List<GameEntity> MatchInputsRecursive(List<string> inputs, int inputIndex,
        List<GameEntity> held, bool[] used, List<GameEntity> matched)
    {
        if (inputIndex >= inputs.Count)
        {
            // A copy is returned so later backtracking cannot alter the result.
            return new List<GameEntity>(matched);
        }

        for (int heldIndex = 0; heldIndex < held.Count; heldIndex++)
        {
            if (used[heldIndex] || !MatchesInput(inputs[inputIndex], held[heldIndex])) continue;
            used[heldIndex] = true;
            matched.Add(held[heldIndex]);
            List<GameEntity> result = MatchInputsRecursive(inputs, inputIndex + 1, held, used, matched);
            if (result != null) return result;
            // Undoes both the list entry and the used flag before trying the next entity.
            matched.RemoveAt(matched.Count - 1);
            used[heldIndex] = false;
        }

        // For Blink Eye inputs, fall back to trying every unused pair of reagents as the source.
        if (inputs[inputIndex].IndexOf("Item_BlinkEye", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            // This fallback spends two reagents on one input, so the returned list can be longer
            // than the input list.
            for (int firstIndex = 0; firstIndex < held.Count; firstIndex++)
            {
                if (used[firstIndex] || !MatchesInput("item:\"Item_Magic_Reagent\"", held[firstIndex])) continue;
                used[firstIndex] = true;
                matched.Add(held[firstIndex]);
                for (int secondIndex = firstIndex + 1; secondIndex < held.Count; secondIndex++)
                {
                    if (used[secondIndex] || !MatchesInput("item:\"Item_Magic_Reagent\"", held[secondIndex])) continue;
                    used[secondIndex] = true;
                    matched.Add(held[secondIndex]);
                    List<GameEntity> result = MatchInputsRecursive(inputs, inputIndex + 1, held, used, matched);
                    if (result != null) return result;
                    matched.RemoveAt(matched.Count - 1);
                    used[secondIndex] = false;
                }
                // The first reagent is released only after every possible second reagent has
                // failed.
                matched.RemoveAt(matched.Count - 1);
                used[firstIndex] = false;
            }
        }

        return null;
    }

    /// <summary>
    /// Parses "kind:value", drops a trailing numeric count, and splits the rest at its first colon
    /// into a pattern and an optional required-tag expression. The "item" kind matches against
    /// names and item tags, "hand" checks the hand item's type, and "prop" matches the entity name
    /// and the prop's tags. Any other kind is false.
    /// </summary>
    private static bool MatchesInput(string input, GameEntity entity)
    {
        if (string.IsNullOrEmpty(input) || entity == null) return false;
        int separator = input.IndexOf(':');
        // A separator below 1 rejects both a missing colon and an empty kind.
        if (separator < 1) return false;
        string kind = input.Substring(0, separator).Trim();
        string value = input.Substring(separator + 1).Trim();
        int countSeparator = value.LastIndexOf(':');
        // For example, "item:Foo:2" leaves the value "Foo".
        if (countSeparator >= 0 && int.TryParse(value.Substring(countSeparator + 1).Trim(), out _)) value = value.Substring(0, countSeparator).Trim();
        int tagSeparator = value.IndexOf(':');
        string pattern = tagSeparator < 0 ? value : value.Substring(0, tagSeparator).Trim();
        // "Foo:[Bar]" gives pattern "Foo" and required tag "[Bar]".
        string requiredTag = tagSeparator < 0 ? null : value.Substring(tagSeparator + 1).Trim();
        Item_Object itemObject = entity.GetComponent<Item_Object>();
        CL_Prop prop = entity.GetComponent<CL_Prop>();
        if (kind.Equals("item", StringComparison.OrdinalIgnoreCase) && itemObject != null && itemObject.itemData != null)
        {
            // The tag list is copied so that adding itemTag does not modify the item data's own
            // list.
            List<string> tags = new List<string>(itemObject.itemData.itemTags ?? new List<string>());
            if (!string.IsNullOrEmpty(itemObject.itemData.itemTag)) tags.Add(itemObject.itemData.itemTag);
            // The names are joined with newlines so exact matching in MatchesText can compare each
            // name separately.
            string identity = itemObject.itemData.itemName + "\n" + itemObject.itemData.prefabName + "\n" + entity.name;
            // The required tag is evaluated with inTagGroup true, so it is tested against tags
            // rather than the wildcard.
            return MatchExpression(pattern, identity, tags, false) && (requiredTag == null || MatchExpression(requiredTag, identity, tags, true));
        }

        if (kind.Equals("hand", StringComparison.OrdinalIgnoreCase) && itemObject != null && itemObject.itemData != null)
        {
            // When the item data has no hand asset, it falls back to the hand asset of the prefab
            // with the same prefab name.
            HandItem hand = itemObject.itemData.handItemAsset;
            if (hand == null)
            {
                Item_Object prefab = CL_AssetManager.GetItemObjectPrefab(itemObject.itemData.prefabName, "");
                hand = prefab == null || prefab.itemData == null ? null : prefab.itemData.handItemAsset;
            }
            if (hand == null)
            {
                Item_Object resolved = CL_AssetManager.GetItemObjectPrefab(itemObject.itemData.prefabName, "");
                hand = resolved == null || resolved.itemData == null ? null : resolved.itemData.handItemAsset;
            }
            // Matches a note whose "AwakenedRecipeNote" custom data is not "1".
            if (pattern.Equals("recipepaper", StringComparison.OrdinalIgnoreCase)) return hand is HandItem_Note && GetCustomData(itemObject.itemData, "AwakenedRecipeNote") != "1";
            if (pattern.Equals("recipetarget", StringComparison.OrdinalIgnoreCase)) return hand != null && !(hand is HandItem_Note);
            if (pattern.Equals("item", StringComparison.OrdinalIgnoreCase)) return true;
            if (pattern.Equals("nontrinket", StringComparison.OrdinalIgnoreCase)) return !IsTrinket(itemObject);
            if (pattern.Equals("buff", StringComparison.OrdinalIgnoreCase)) return hand is HandItem_Buff;
            if (pattern.Equals("foodbuff", StringComparison.OrdinalIgnoreCase)) { HandItem_Food food = hand as HandItem_Food; return food != null && food.useBuff; }
            if (pattern.Equals("shoot", StringComparison.OrdinalIgnoreCase)) return hand is HandItem_Shoot;
            if (pattern.Equals("recoilshoot", StringComparison.OrdinalIgnoreCase)) { HandItem_Shoot shootable = hand as HandItem_Shoot; return shootable != null && shootable.recoil > 0f; }
            if (pattern.Equals("oneshotshoot", StringComparison.OrdinalIgnoreCase)) { HandItem_Shoot shootable = hand as HandItem_Shoot; return shootable != null && !shootable.useAmmo; }
            if (pattern.Equals("reloadshoot", StringComparison.OrdinalIgnoreCase)) { HandItem_Shoot shootable = hand as HandItem_Shoot; return shootable != null && shootable.useAmmo && shootable.canReload; }
            // Matches when the hand item's type has an instance field named "uses".
            if (pattern.Equals("uses", StringComparison.OrdinalIgnoreCase)) return hand != null && GetInstanceField(hand.GetType(), "uses") != null;
            if (pattern.Equals("trinket", StringComparison.OrdinalIgnoreCase)) return IsTrinket(itemObject);
            return false;
        }

        if (kind.Equals("prop", StringComparison.OrdinalIgnoreCase) && prop != null)
        {
            ObjectTagger tagger = prop.GetTagger();
            // A missing tagger or tag list is treated as having no tags.
            List<string> tags = tagger == null || tagger.tags == null ? new List<string>() : tagger.tags;
            return MatchExpression(pattern, entity.name, tags, false) && (requiredTag == null || MatchExpression(requiredTag, entity.name, tags, true));
        }

        return false;
    }

    /// <summary>
    /// Commas separate alternatives, any one of which may pass, and semicolons separate terms that
    /// must all pass. A term wrapped in brackets is evaluated against tags, "!" negates, and quotes
    /// require an exact match of a whole name part. For example, "Foo;!Bar,Baz" passes if Foo
    /// matches and Bar does not, or if Baz matches.
    /// </summary>
    private static bool MatchExpression(string expression, string name, List<string> tags, bool inTagGroup)
    {
        expression = expression.Trim();
        if (expression.Length == 0) return false;
        if (expression.StartsWith("[") && expression.EndsWith("]"))
        {
            return MatchExpression(expression.Substring(1, expression.Length - 2), name, tags, true);
        }

        List<string> alternatives = SplitExpression(expression, ',');
        foreach (string alternative in alternatives)
        {
            bool everyTerm = true;
            foreach (string rawTerm in SplitExpression(alternative, ';'))
            {
                string term = rawTerm.Trim();
                if (term.StartsWith("[") && term.EndsWith("]"))
                {
                    if (!MatchExpression(term, name, tags, true)) { everyTerm = false; break; }
                    continue;
                }
                bool negated = term.StartsWith("!");
                if (negated) term = term.Substring(1).Trim();
                bool exact = term.Length >= 2 && term[0] == '"' && term[term.Length - 1] == '"';
                string pattern = exact ? term.Substring(1, term.Length - 2) : term;
                // Outside a tag group, "*" matches anything. Inside one it falls through to
                // per-tag text matching.
                bool matches = pattern == "*" && !inTagGroup;
                // A tag group is attached to another selector (`item:"Item_Magic_Orb:[Splittable]"`),
                // never a standalone selector, so a wildcard inside a tag group does not match any tag.
                if (!matches && inTagGroup)
                {
                    foreach (string tag in tags) { if (MatchesText(tag, pattern, exact)) { matches = true; break; } }
                }
                else if (!matches) matches = MatchesText(name, pattern, exact);
                // A negated term fails if the name matches it or, inside a tag group, if any tag
                // does. The positive result above is discarded, so "[!Broken]" passes only when
                // nothing matches Broken.
                if (negated)
                {
                    bool matchedForbiddenIdentity = MatchesText(name, pattern, exact);
                    if (inTagGroup)
                    {
                        foreach (string tag in tags) matchedForbiddenIdentity |= MatchesText(tag, pattern, exact);
                    }
                    matches = !matchedForbiddenIdentity;
                }
                if (!matches) { everyTerm = false; break; }
            }
            if (everyTerm) return true;
        }
        return false;
    }

    /// <summary>
    /// Splits only at separators outside quotes and at bracket depth zero, so "[a,b],c" split on
    /// ',' gives "[a,b]" and "c". There is always at least one part, and a trailing separator
    /// yields an empty last part.
    /// </summary>
    private static List<string> SplitExpression(string expression, char separator)
    {
        List<string> parts = new List<string>();
        int bracket = 0;
        int start = 0;
        bool quoted = false;
        for (int index = 0; index < expression.Length; index++)
        {
            if (expression[index] == '"') quoted = !quoted;
            else if (!quoted && expression[index] == '[') bracket++;
            else if (!quoted && expression[index] == ']') bracket--;
            if (!quoted && expression[index] == separator && bracket == 0)
            {
                parts.Add(expression.Substring(start, index - start));
                start = index + 1;
            }
        }
        parts.Add(expression.Substring(start));
        return parts;
    }

    /// <summary>
    /// Non-exact matching is delegated to StringMatching.ContainsInsensitive. Exact matching
    /// compares each newline-separated part case-insensitively, so "item_magic_orb" matches an
    /// identity whose second line is "Item_Magic_Orb".
    /// </summary>
    private static bool MatchesText(string source, string value, bool exact)
    {
        if (!exact) return StringMatching.ContainsInsensitive(source, value);
        foreach (string part in source.Split('\n'))
        {
            if (string.Equals(part, value, StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }
}
