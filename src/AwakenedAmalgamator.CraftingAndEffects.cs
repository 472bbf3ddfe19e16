/*
 * Runs one crafting step for a held crafter tool each time it is called. It finds the recipe,
 * combine function or special creator that fits the held items and caches that match per crafter.
 * It adds up a craft timer, and once the required time has passed it splits the matched items into
 * consumed and preserved sets, destroys the consumed ones and spawns the outputs. Outputs come
 * from a combine delegate, a special creator, a registered "effect:" handler, or prefabs named in
 * the recipe's output tokens. Effect handlers write "Key=value" markers whose values scale with
 * reagent counts and can be amplified by a perk. Buff combining copies scaled buff containers into
 * a new injector item.
 */
using BepInEx;
using BepInEx.Logging;
using DG.Tweening;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public static partial class AwakenedAmalgamator
{
    // Processes one held crafting attempt, advancing its craft timer and creating the outputs once the timer completes.
    private static bool ProcessCraft(HandItem_Crafter crafter)
    {
        // Runs before any matching so that the recipe lookups below work against registered
        // recipes.
        RegisterAllRecipes();
        List<GameEntity> held = GetPickedUp(crafter);
        // On null this returns false without touching the timer or match caches, unlike the empty
        // case below.
        if (held == null)
            return false;

        // An empty hand resets progress: both the timer and the cached match are dropped, so a
        // later pickup starts from zero.
        if (held.Count == 0)
        {
            CraftTimers.Remove(crafter);
            CraftMatches.Remove(crafter);
            return false;
        }

        CraftMatchCache match;
        // The cached match is reused only while the held list is identical element by element and
        // in the same order. Any change forces a fresh match, but the accumulated timer is kept.
        if (CraftMatches.TryGetValue(crafter, out CraftMatchCache cache) && SameHeldItems(cache.Held, held))
            match = cache;
        else
        {
            // The demalgamator always passes true for the second argument, and other crafters pass
            // true only with the left-hand deconstruction perk. The last two flags are always
            // opposite.
            bool demalgamator = crafter.item.prefabName == DemalgamatorId;
            match = FindBestMatch(held, demalgamator || WelveRelTrue.StudentPerks.HasLeftHandDeconstruction(crafter), demalgamator, !demalgamator);
            // If the demalgamator finds no ordinary recipe, it falls back to a decraft match.
            if (demalgamator
                && match.Recipe == null) match = FindDecraftMatch(held);
            // The match is cached even when it found nothing, so an unchanged hand does not run
            // matching again every call.
            CraftMatches[crafter] = match;
        }
        // With no recipe, combine function or special creator there is nothing to craft. The timer
        // resets, but the empty match stays cached.
        if (match.Recipe == null && match.CombineFunction == null && match.SpecialCreate == null)
        {
            CraftTimers.Remove(crafter);
            return false;
        }

        CombinationRecipe recipe = match.Recipe;

        // Time accumulates per crafter across calls, and the first call starts at one deltaTime.
        float elapsed = CraftTimers.TryGetValue(crafter, out float timer) ? timer + Time.deltaTime : Time.deltaTime;
        CraftTimers[crafter] = elapsed;
        // A demalgamator needs 0.3 s. Any studious-nature stacks make it 3 s. Otherwise the value
        // is read through CraftTimerField from the crafter itself.
        float requiredSeconds = crafter.item.prefabName == DemalgamatorId ? 0.3f : WelveRelTrue.StudentPerks.Stacks("student_studious_nature") > 0 ? 3f : (float)CraftTimerField.GetValue(crafter);
        // Because the test is <=, the craft completes on the first call where elapsed strictly
        // exceeds the requirement.
        if (elapsed <= requiredSeconds)
        {
            // Eases the loop volume toward the progress fraction. For example, 1.5 s of a 3 s
            // craft targets a volume of 0.5.
            if (crafter.audioCraftLoop != null) crafter.audioCraftLoop.volume = Mathf.Lerp(crafter.audioCraftLoop.volume, elapsed / requiredSeconds, Time.deltaTime * 2f);
            return true;
        }

        // Both caches are cleared before any output is created, so the next call starts a new
        // craft even if creation yields nothing below.
        CraftTimers.Remove(crafter);
        CraftMatches.Remove(crafter);
        // Only matched entities take part. Held items outside the match are neither consumed nor
        // preserved.
        List<GameEntity> matched = new List<GameEntity>(match.Matched ?? new List<GameEntity>());
        List<GameEntity> preserved = new List<GameEntity>();
        List<GameEntity> consumed = new List<GameEntity>(matched);
        foreach (GameEntity entity in preserved) consumed.Remove(entity);
        if (match.Recipe != null)
        {
            // Each preserved-input token gives a count and a pattern, and that many matching
            // entities move from consumed to preserved. When fewer items match, Find returns null
            // and the remaining iterations do nothing.
            foreach (string preservedInput in match.Recipe.PreservedInputs ?? new string[0])
            {
                string pattern;
                int toPreserve = GetInputCount(preservedInput, out pattern);
                for (int i = 0; i < toPreserve; i++)
                {
                    GameEntity entity = consumed.Find(candidate => MatchesInput(pattern, candidate));
                    if (entity != null)
                    {
                        consumed.Remove(entity);
                        if (!preserved.Contains(entity)) preserved.Add(entity);
                    }
                }
            }
        }
        // The loop walks a copy because consumed changes inside it. The pestle is kept unless the
        // recipe outputs the demalgamator effect, in which case it is used up like any other
        // input.
        foreach (GameEntity entity in new List<GameEntity>(consumed))
        {
            Item_Object item = entity == null ? null : entity.GetComponent<Item_Object>();
            if (item != null && item.itemData != null && item.itemData.prefabName == PestleItemId && (recipe == null || Array.IndexOf(recipe.Outputs, "effect:demalgamator") < 0))
            {
                consumed.Remove(entity);
                if (!preserved.Contains(entity)) preserved.Add(entity);
            }
        }
        Transform camera = crafter.hand.GetPlayer().cam.transform;
        // The output location is the average position of the matched entities. With none it stays
        // at Vector3.zero, and the count check avoids dividing by zero.
        Vector3 location = Vector3.zero;
        foreach (GameEntity entity in matched) location += entity.transform.position;
        if (matched.Count > 0) location /= matched.Count;

        // A combine function takes priority over a special creator. Both receive only the consumed
        // list, not the preserved items.
        GameEntity created = match.CombineFunction != null
            ? match.CombineFunction(consumed, location)
            : match.SpecialCreate == null ? null : match.SpecialCreate(consumed, location);
        // Only the first output token can select an effect. The other tokens matter only in the
        // prefab branch below.
        string output = recipe == null || recipe.Outputs.Length == 0 ? null : recipe.Outputs[0];
        // Substring(7) strips the "effect:" prefix, so "effect:magic_range" becomes "magic_range".
        // Effects receive every matched entity, including preserved ones.
        if (created == null && output != null && output.StartsWith("effect:", StringComparison.OrdinalIgnoreCase))
            created = CreateRegisteredEffect(output.Substring(7), matched, location);

        bool bodyPerkEffect = output == "effect:body_buff_perk";
        // When a delegate or effect was expected but made nothing, this returns true with no input
        // consumed; the timer is already reset, so the craft starts over. The body buff perk is
        // exempt because its handler returns null after registering buffs, so its inputs are still
        // consumed.
        if ((match.CombineFunction != null || match.SpecialCreate != null || (output != null && output.StartsWith("effect:", StringComparison.OrdinalIgnoreCase))) && created == null && !bodyPerkEffect && (recipe == null || recipe.Id != "body_buff_perk"))
            return true;

        // If the creator returned one of the consumed inputs, that item moves to preserved so it
        // is not destroyed. It is also not animated again below.
        bool createdIsConsumed = created != null && consumed.Remove(created);
        if (createdIsConsumed && !preserved.Contains(created)) preserved.Add(created);

        // With any curious-nature stacks, each consumed entity has an independent 50% chance to
        // survive. The stack count only gates the roll and does not change the odds. The pestle in
        // a demalgamator recipe is excluded.
        if (WelveRelTrue.StudentPerks.Stacks("student_curious_nature") > 0)
            foreach (GameEntity entity in new List<GameEntity>(consumed))
            {
                if (recipe != null && Array.IndexOf(recipe.Outputs, "effect:demalgamator") >= 0 && entity.GetComponent<Item_Object>()?.itemData?.prefabName == PestleItemId) continue;
                if (UnityEngine.Random.value >= 0.5f) continue;
                consumed.Remove(entity);
                preserved.Add(entity);
            }
        // Both the item's data record and its GameObject are destroyed for every entity still in
        // consumed.
        foreach (GameEntity entity in consumed)
        {
            Item_Object item = entity.GetComponent<Item_Object>();
            if (item != null && item.itemData != null) item.itemData.Destroy(true);
            UnityEngine.Object.Destroy(entity.gameObject);
        }

        if (created != null)
        {
            // Salts are applied to delegate and effect results as well. Only results that were not
            // consumed inputs get the grow-in animation.
            ApplyPreservingSalts(created.GetComponent<Item_Object>());
            if (!createdIsConsumed) AnimateCraftOutput(created);
        }
        else if (recipe != null)
        {
            // Prefab outputs are spawned only when no delegate or effect produced an item.
            int outputIndex = 0;
            int outputCount = recipe.Outputs.Length;
            foreach (string outputToken in recipe.Outputs)
            {
                int separator = outputToken.IndexOf(':');
                // Tokens with no type before the colon are skipped, including those that start
                // with ':'.
                if (separator < 1) continue;
                string outputType = outputToken.Substring(0, separator).Trim();
                string outputName = outputToken.Substring(separator + 1).Trim();
                // A "func" output calls the recipe's create function at the location. It takes no
                // ring slot, but it still counts toward outputCount.
                if (outputType.Equals("func", StringComparison.OrdinalIgnoreCase))
                {
                    recipe.CreateFunction?.Invoke(location);
                    continue;
                }

                // outputIndex advances only for spawned tokens. The first sits at the centre and
                // the rest ring around it.
                Vector3 outputPosition = GetCraftOutputPosition(location, camera, outputIndex++, outputCount);
                GameObject prefab = FindOutputPrefab(outputType, outputName);
                if (prefab != null)
                {
                    GameObject outputObject = UnityEngine.Object.Instantiate(prefab, outputPosition, Quaternion.identity, WorldLoader.GetCurrentLevelParentRoot());
                    ApplyPreservingSalts(outputObject.GetComponent<Item_Object>());
                    // A spawned rat king den gets a pickup-block tag and a grace component whose
                    // damage starts one second after spawning.
                    if (outputType.Equals("den", StringComparison.OrdinalIgnoreCase) && outputName.Equals("DEN_RatKing", StringComparison.OrdinalIgnoreCase))
                    {
                        AddRatKingPickupBlockTag(outputObject.GetComponent<GameEntity>());
                        outputObject.AddComponent<AmalgamatorRatKingSpawnGrace>().DamageEnabledAt = Time.time + 1f;
                    }
                    // The object is activated only after its salts and components are in place.
                    outputObject.SetActive(true);
                    GameEntity outputEntity = outputObject.GetComponent<GameEntity>();
                    if (outputEntity != null)
                    {
                        ResetCraftOutputPhysics(outputEntity);
                        AnimateCraftOutput(outputEntity);
                    }
                    // Reagent item outputs can be duplicated: each precise-tools stack rolls a 50%
                    // chance for one extra, offset along camera right by 0.2, 0.35, 0.5 and so on.
                    // Two stacks give zero to two extras, and extras skip preserving salts.
                    if (outputType.Equals("item", StringComparison.OrdinalIgnoreCase) && IsReagent(outputName))
                    {
                        int duplicates = WelveRelTrue.StudentPerks.Stacks("student_precise_tools");
                        for (int copy = 0; copy < duplicates; copy++)
                        {
                            if (UnityEngine.Random.value >= 0.5f) continue;
                            GameObject extra = UnityEngine.Object.Instantiate(prefab, outputPosition + camera.right * (0.2f + copy * 0.15f), Quaternion.identity, WorldLoader.GetCurrentLevelParentRoot());
                            extra.SetActive(true);
                            GameEntity extraEntity = extra.GetComponent<GameEntity>();
                            if (extraEntity != null)
                            {
                                ResetCraftOutputPhysics(extraEntity);
                                AnimateCraftOutput(extraEntity);
                            }
                        }
                    }
                }
            }
        }

        // Student craft rewards are skipped for demalgamator crafts. recipe can be null here when
        // a delegate produced the result.
        if (crafter.item.prefabName != DemalgamatorId) ApplyStudentCraftReward(recipe, crafter.hand.GetPlayer());
        if (crafter.craftParticles != null)
        {
            crafter.craftParticles.transform.position = location;
            crafter.craftParticles.Play();
        }
        if (crafter.clipHandler != null) crafter.clipHandler.PlaySound("item:craft");
        // Runs after every completed craft, whether or not a body perk effect ran.
        ApplyCraftBuffPerks();

        // Drops consumed entities from the held list in place, while preserved and created items
        // stay. Returning true reports that a craft step ran.
        held.RemoveAll(entity => consumed.Contains(entity));
        return true;
    }


    // Temporarily makes a spawned item's rigidbody kinematic and grows it from a small scale before restoring ordinary physics.
    private static void AnimateCraftOutput(GameEntity created)
    {
        // Only the rigidbody lookup is null-guarded. created's transform is used below, and each
        // call in this document checks created for null first.
        Rigidbody body = created == null ? null : created.GetComponent<Rigidbody>();
        if (body != null)
        {
            body.linearVelocity = Vector3.zero;
            body.angularVelocity = Vector3.zero;
            // Velocities are zeroed and the body made kinematic so gravity and collisions do not
            // move it while it scales.
            body.isKinematic = true;
        }
        created.transform.localScale = Vector3.one * 0.05f;
        // Scales from 0.05 to full size over 0.5 s, and physics is switched back on only in the
        // tween's completion callback.
        created.transform.DOScale(Vector3.one, 0.5f).SetEase(Ease.InOutQuad).OnComplete(() =>
        {
            if (body != null) body.isKinematic = false;
        });
    }


    /// <summary>
    /// The count is appended with no separator, so any delimiter must already be part of count.
    /// </summary>
    private static string ExactItemInput(string itemName, string count)
    {
        return "item:" + itemName + count;
    }

    /// <summary>
    /// Joins the alternative names with Or, so names A and B give "item:" + A + Or + B + count.
    /// </summary>
    private static string ExactItemOptions(string count, params string[] itemNames)
    {
        return "item:" + string.Join(Or, itemNames) + count;
    }

    /// <summary>
    /// Produces the same token shape as ExactItemInput, taking names as already formatted.
    /// </summary>
    private static string ItemContainsInput(string names, string count)
    {
        return "item:" + names + count;
    }

    /// <summary>
    /// Null becomes empty, then whitespace and then double quotes are trimmed, so ' "Foo" ' gives
    /// "item:Foo".
    /// </summary>
    private static string ItemOutput(string itemName)
    {
        return "item:" + (itemName ?? string.Empty).Trim().Trim('"');
    }

    /// <summary>
    /// Returns rich-text tooltip text for the pestle and the five reagents, and null for any other
    /// prefab.
    /// </summary>
    private static string GetCraftingItemDescription(string prefabName)
    {
        if (prefabName == PestleItemId)
            return " <color=#FFFFFF>Amalgamate Pestle. </color>Unlocks additional crafts, usually related to deconstructing items into their base parts. It is never consumed when crafting. \n<color=grey>A plain tool with an unusual purpose.</color>";
        if (prefabName == TimeReagent)
            return " <color=#A6FF2E>Time Reagent. </color>Extends buff durations, adds uses to single-use tools, or improves reloading.\n<color=grey>Time stretches to fit the vessel.</color>";
        if (prefabName == PowerReagent)
            return " <color=#FFD20A>Power Reagent. </color>Strengthens buffs and increases recoil on compatible weapons.\n<color=grey>Stored force, waiting to be released.</color>";
        if (prefabName == MagicReagent)
            return " <color=#D10F20>Magic Reagent. </color>Increases the range, dash force, or recoil of compatible artifacts and tools.\n<color=grey>Its shape shifts around the thing it touches.</color>";
        if (prefabName == BodyReagent)
            return " <color=#1F59FF>Body Reagent. </color>Combine it with a buff item to gain a perk that grants that buff after crafting.\n<color=grey>Something living remains in the mixture.</color>";
        if (prefabName == SoulReagent)
            return " <color=#9414B8>Soul Reagent. </color>Imbues an item with a special effect, such as preventing overheat, removing a cooldown, or returning a lost item.\n<color=grey>A stubborn spark that refuses to leave.</color>";
        return null;
    }

    private static string DenizenOutput(string denizenName)
    {
        return denizenOutput + denizenName;
    }
    /// <summary>
    /// Index 0, or a single output, sits at the origin. Other indices are spaced evenly on a
    /// 0.12-unit circle in the camera's right/up plane. With count 3, index 1 is at angle 0 (right)
    /// and index 2 at π (left). Without a camera, world axes are used.
    /// </summary>
    private static Vector3 GetCraftOutputPosition(Vector3 origin, Transform camera, int index, int count)
    {
        if (index == 0 || count <= 1) return origin;
        float angle = (index - 1) * Mathf.PI * 2f / Mathf.Max(1, count - 1);
        Vector3 right = camera == null ? Vector3.right : camera.right;
        Vector3 up = camera == null ? Vector3.up : camera.up;
        return origin + (right * Mathf.Cos(angle) + up * Mathf.Sin(angle)) * 0.12f;
    }

    /// <summary>
    /// Clears velocity only. Unlike AnimateCraftOutput, it leaves kinematic state and scale
    /// unchanged.
    /// </summary>
    private static void ResetCraftOutputPhysics(GameEntity created)
    {
        Rigidbody body = created == null ? null : created.GetComponent<Rigidbody>();
        if (body == null) return;
        body.linearVelocity = Vector3.zero;
        body.angularVelocity = Vector3.zero;
    }

    /// <summary>
    /// Recipe notes, advanced effects and buff combining are dispatched first. The remaining
    /// effects work on the first matched item that is neither a reagent nor the pestle.
    /// </summary>
    private static GameEntity CreateRegisteredEffect(string effect, List<GameEntity> matched, Vector3 location)
    {
        if (effect == "recipe_note") return CreateRecipeNote(matched, location);
        if (IsAdvancedEffect(effect)) return CreateAdvancedEffect(effect, matched, location);
        if (effect == "combine_buff_items") return CombineBuffItems(matched, location);

        // These reagent counts set the strength of the time, power and magic markers below.
        int timeCount = FindReagents(matched, TimeReagent).Count, powerCount = FindReagents(matched, PowerReagent).Count, magicCount = FindReagents(matched, MagicReagent).Count;
        Item_Object source = null;
        foreach (GameEntity entity in matched)
        {
            Item_Object item = entity == null ? null : entity.GetComponent<Item_Object>();
            if (item == null || item.itemData == null) continue;
            string prefabName = item.itemData.prefabName;
            if (IsReagent(prefabName) || prefabName == PestleItemId) continue;
            source = item;
            break;
        }

        // Copies the source's buffs into CraftBuffPerks: primary plus optional secondary buffs for
        // buff items, or the single buff for food. It adds the craft-buff perk once if the player
        // lacks it, then returns null so no item is spawned.
        if (effect == "body_buff_perk")
        {
            HandItem handItem = source == null ? null : source.itemData.handItemAsset;
            List<BuffContainer> buffs = new List<BuffContainer>();
            if (handItem is HandItem_Buff buffed)
            {
                if (buffed.buff != null) buffs.Add(CloneBuffContainer(buffed.buff));
                if (buffed.useSecondaryBuffs && buffed.secondaryBuffs != null)
                    foreach (BuffContainer buff in buffed.secondaryBuffs)
                        if (buff != null) buffs.Add(CloneBuffContainer(buff));
            }
            else if (handItem is HandItem_Food food && food.useBuff && food.buff != null)
                buffs.Add(CloneBuffContainer(food.buff));

            CraftBuffPerks.AddRange(buffs);
            ENT_Player player = ENT_Player.GetPlayer();
            // The perk is added only when some buff was found and the player does not already have
            // it. Later crafts just extend the list.
            if (buffs.Count > 0 && player != null && player.GetPerk(CraftBuffPerkId) == null)
                player.AddPerk(GetCraftBuffPerk(), 1, false);
            return null;
        }
        // For grapple reach, the source becomes the last matched entity whose name contains
        // "grapple", replacing the item chosen above.
        if (effect == "grapple_reach")
            foreach (GameEntity entity in matched)
                if (StringMatching.ContainsInsensitive(entity.name, "grapple")) source = entity == null ? null : entity.GetComponent<Item_Object>();
        if (source == null) return null;
        if (effect == "grapple_reach") return CreateReachUpgradedGrapple(source, location);

        string preservingMarker = null;
        // Each effect maps to one marker. Time markers store the time-reagent count. Power and
        // magic markers store 1.5 raised to the reagent count, so two power reagents give 2.25.
        // The remaining markers carry fixed values.
        if (effect == "time_uses") preservingMarker = "AwakenedUsesBonus=" + timeCount.ToString(CultureInfo.InvariantCulture);
        else if (effect == "time_buff_duration") preservingMarker = "AwakenedBuffTimeSteps=" + timeCount.ToString(CultureInfo.InvariantCulture);
        else if (effect == "time_shoot_uses") preservingMarker = "AwakenedAmmoCapacity=" + timeCount.ToString(CultureInfo.InvariantCulture);
        else if (effect == "time_shoot_reload") preservingMarker = "AwakenedAmmoTier=1";
        else if (effect == "time_shoot_double") preservingMarker = "AwakenedAmmoTier=2";
        else if (effect == "power_buff_values") preservingMarker = "AwakenedBuffValueMultiplier=" + Mathf.Pow(1.5f, powerCount).ToString("R", CultureInfo.InvariantCulture);
        else if (effect == "power_recoil") preservingMarker = "AwakenedPowerRecoilMultiplier=" + Mathf.Pow(1.5f, powerCount).ToString("R", CultureInfo.InvariantCulture);
        else if (effect == "magic_range") preservingMarker = "AwakenedRangeMultiplier=" + Mathf.Pow(1.5f, magicCount).ToString("R", CultureInfo.InvariantCulture);
        else if (effect == "magic_dash") preservingMarker = "AwakenedDashMultiplier=" + Mathf.Pow(1.5f, magicCount).ToString("R", CultureInfo.InvariantCulture);
        else if (effect == "magic_recoil") preservingMarker = "AwakenedRecoilMultiplier=" + Mathf.Pow(1.5f, magicCount).ToString("R", CultureInfo.InvariantCulture);
        else if (effect == "soul_no_overheat") preservingMarker = "AwakenedNoOverheat=1";
        else if (effect == "soul_dash") preservingMarker = "AwakenedDashCooldown=1";
        else if (effect == "soul_autoreload") preservingMarker = "AwakenedAutoReload=30";
        else if (effect == "soul_recharge") preservingMarker = "AwakenedRechargeMultiplier=3";
        else if (effect == "soul_item_return") preservingMarker = "AwakenedSoulItemReturn=1";
        else if (effect == "soul_trinket_triplicate")
        {
            // Makes three copies with an empty modification, one at the centre and two on the
            // ring. Only the first two are animated here; the last is returned, so ProcessCraft
            // animates it.
            GameEntity result = null;
            Transform camera = ENT_Player.GetPlayer() == null ? null : ENT_Player.GetPlayer().cam.transform;
            for (int i = 0; i < 3; i++)
            {
                result = CreateModifiedItem(source, GetCraftOutputPosition(location, camera, i, 3), item => { }, false);
                if (i < 2 && result != null) AnimateCraftOutput(result);
            }
            return result;
        }
        // Any unrecognised effect name leaves the marker null and yields no item.
        return preservingMarker == null ? null : CreateInfusedItem(source, location, AmplifyModification(preservingMarker));
    }

    /// <summary>
    /// With potent-ingredients stacks, a marker's value is scaled by 2^stacks. Multiplier keys are
    /// raised to that power, auto-reload is divided, the three flag markers stay unchanged, and
    /// others are multiplied. One stack turns a 1.5 range multiplier into 2.25 and an auto-reload
    /// of 30 into 15. Markers that lack '=' or have unparsable values pass through unchanged.
    /// </summary>
    private static string AmplifyModification(string marker)
    {
        int stacks = WelveRelTrue.StudentPerks.Stacks("student_potent_ingredients");
        if (stacks <= 0) return marker;
        int separator = marker.IndexOf('=');
        if (separator < 0) return marker;
        string key = marker.Substring(0, separator);
        if (!float.TryParse(marker.Substring(separator + 1), NumberStyles.Float, CultureInfo.InvariantCulture, out float value)) return marker;
        float multiplier = Mathf.Pow(2f, stacks);
        if (key.EndsWith("Multiplier", StringComparison.Ordinal)) value = Mathf.Pow(value, multiplier);
        else if (key == "AwakenedAutoReload") value /= multiplier;
        else if (key != "AwakenedNoOverheat" && key != "AwakenedDashCooldown" && key != "AwakenedSoulItemReturn") value *= multiplier;
        return key + "=" + value.ToString("R", CultureInfo.InvariantCulture);
    }
    /// <summary>
    /// Merges the buffs of all given entities into one injector built from the combined-buff
    /// template. Amounts and durations scale by 1 + count/10, where count includes non-buff
    /// entities, so four entities give 1.4. Durations also include 1.5^time steps and any salts
    /// multiplier.
    /// </summary>
    private static GameEntity CombineBuffItems(List<GameEntity> entities, Vector3 location)
    {
        Item_Object template = CL_AssetManager.GetItemObjectPrefab(CombinedBuffItemId);
        HandItem_Buff source = template == null || template.itemData == null ? null : template.itemData.handItemAsset as HandItem_Buff;
        if (source == null || source.buff == null) return null;

        float multiplier = 1f + entities.Count / 10f;
        List<BuffContainer> results = new List<BuffContainer>();
        foreach (GameEntity entity in entities)
        {
            Item_Object item = entity == null ? null : entity.GetComponent<Item_Object>();
            HandItem_Buff buffed = GetBuffHandItem(item);
            if (buffed == null) continue;
            int timeSteps = ParseDataInt(item.itemData, "AwakenedBuffTimeSteps");
            float extraDuration = Mathf.Pow(1.5f, timeSteps);
            AddScaledBuffContainer(buffed.buff, multiplier, results, GetSourceBuffDuration(item.itemData, buffed.buff, extraDuration));
            if (buffed.useSecondaryBuffs && buffed.secondaryBuffs != null)
                foreach (BuffContainer buff in buffed.secondaryBuffs) AddScaledBuffContainer(buff, multiplier, results, GetSourceBuffDuration(item.itemData, buff, extraDuration));
        }
        // When no buff was found, this returns null before anything is instantiated.
        if (results.Count == 0) return null;

        GameObject injectorObject = UnityEngine.Object.Instantiate(template.gameObject, location, Quaternion.identity, WorldLoader.GetCurrentLevelParentRoot());
        Item_Object injector = injectorObject.GetComponent<Item_Object>();
        if (injector == null) { UnityEngine.Object.Destroy(injectorObject); return null; }
        // The new instance gets its own name, prefab id and buff tags as an amalgamated item.
        injector.itemData = template.itemData.GetClone(template.itemData, false);
        injector.itemData.itemName = "Amalgamated Injector";
        injector.itemData.prefabName = CombinedBuffItemId;
        injector.itemData.itemTag = "Buff";
        injector.itemData.itemTags = new List<string> { "Buff", "Item" };
        injector.itemData.itemAsset = template.itemData.itemAsset;
        injector.itemData.data = injector.itemData.data ?? new List<string>();
        // Each scaled duration is stored under its new random buff id, in the form
        // GetSourceBuffDuration reads back if this injector is combined again.
        foreach (BuffContainer result in results)
            injector.itemData.data.Add("AwakenedBuffDuration=" + result.id + "=" + result.buffTime.ToString("R", CultureInfo.InvariantCulture));

        // The injector gets its own hand item: the first result becomes the primary buff and the
        // rest become secondary buffs. A single result leaves an empty secondary list.
        HandItem_Buff clonedHand = CloneInactive(source.gameObject).GetComponent<HandItem_Buff>();
        clonedHand.gameObject.name = "AwakenedAmalgamatedInjectorHandItem";
        clonedHand.buff = results[0];
        clonedHand.useSecondaryBuffs = results.Count > 1;
        clonedHand.secondaryBuffs = results.GetRange(1, results.Count - 1);
        clonedHand.item = injector.itemData;
        TintObject(clonedHand.gameObject, PurpleTint);
        clonedHand.gameObject.AddComponent<AwakenedAmalgamatorColorFilter>();
        // The cloned hand item is kept inactive and referenced only as the item's hand asset.
        clonedHand.gameObject.SetActive(false);
        injector.itemData.handItemAsset = clonedHand;

        TintObject(injectorObject, PurpleTint);
        injectorObject.AddComponent<AwakenedAmalgamatorColorFilter>();
        GameEntity created = injectorObject.GetComponent<GameEntity>();
        if (created == null) { UnityEngine.Object.Destroy(injectorObject); return null; }
        injectorObject.SetActive(true);
        return created;
    }
    /// <summary>
    /// Prefers the item's own hand asset and falls back to the prefab's when it is unset. Any
    /// non-buff hand item yields null.
    /// </summary>
    private static HandItem_Buff GetBuffHandItem(Item_Object itemObject)
    {
        if (itemObject == null || itemObject.itemData == null) return null;
        HandItem source = itemObject.itemData.handItemAsset;
        if (source == null)
        {
            Item_Object prefab = CL_AssetManager.GetItemObjectPrefab(itemObject.itemData.prefabName);
            source = prefab == null || prefab.itemData == null ? null : prefab.itemData.handItemAsset;
        }
        return source as HandItem_Buff;
    }
    /// <summary>
    /// A duration stored on the item for this buff id overrides the buff's base time. Either is
    /// then multiplied by the given factor and the salts multiplier, which defaults to 1 when
    /// missing or not positive. Base 10 s with one time step (1.5) and salts 2 gives 30 s.
    /// </summary>
    private static float GetSourceBuffDuration(Item item, BuffContainer source, float multiplier)
    {
        if (source == null) return 0f;
        string configured = GetCustomData(item, "AwakenedBuffDuration=" + source.id);
        float saltsMultiplier = ParseCustomFloat(item, "AwakenedPreservingSaltsMultiplier"); if (saltsMultiplier <= 0f) saltsMultiplier = 1f;
        if (float.TryParse(configured, NumberStyles.Float, CultureInfo.InvariantCulture, out float value)) return value * multiplier * saltsMultiplier;

        return source.buffTime * multiplier * saltsMultiplier;
    }

    private static void AddScaledBuffContainer(BuffContainer source, float scale, List<BuffContainer> results, float sourceDuration)
    {
        if (source == null) return;

        BuffContainer result = source.CopyBuffContainer();
        // A fresh unique id keeps combined buffs apart from the originals and gives each duration
        // record its own key.
        result.id = "AwakenedAmalgamator_" + Guid.NewGuid().ToString("N");
        result.buffs = new List<BuffContainer.Buff>();
        result.loseOverTime = source.loseOverTime;
        if (source.buffs != null)
        {
            foreach (BuffContainer.Buff buff in source.buffs)
            {
                if (buff == null) continue;
                // Only id, amount and maxAmount are copied into each new buff entry, and both
                // amounts are scaled.
                result.buffs.Add(new BuffContainer.Buff
                {
                    id = buff.id,
                    amount = buff.amount * scale,
                    maxAmount = buff.maxAmount * scale
                });
            }
        }
        result.buffTime = sourceDuration * scale;
        result.Initialize();
        // buffTime is set again after Initialize, so the scaled duration is the final value.
        result.buffTime = sourceDuration * scale;
        results.Add(result);
    }

    /// <summary>
    /// Compares references by position, so a reordered hand counts as different.
    /// </summary>
    private static bool SameHeldItems(List<GameEntity> cached, List<GameEntity> held)
    {
        if (cached == null || cached.Count != held.Count) return false;
        for (int i = 0; i < held.Count; i++) if (cached[i] != held[i]) return false;
        return true;
    }
}
