/*
 * Builds per-slot runtime copies of game regions for an endless run, and builds short transition
 * regions that link one region to the next. GetAndFilterRegion looks up a region and clones it and
 * its subregions. It drops or replaces the subregions that settings disable, repeats the middle
 * subregion groups by a length multiplier, and adds every copy to the game's asset database. The
 * GetToggleStateForSlot, GetFloatStateForSlot and GetCountStateForSlot helpers resolve a setting
 * per slot when a slot copy exists and fall back to the menu-wide value otherwise.
 * ResolveTransitions picks the transition level names between two regions. InjectTransitionRegion
 * turns those names, plus optional breakrooms, into a one-subregion region appended to
 * EndlessMode.regions, whose levels point at filtered copies of the target region.
 */
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Object = UnityEngine.Object;
using Unity.VisualScripting;
using static Bralarel.WelveRel.Plugin;


namespace Bralarel.WelveRel
{
    public static partial class EndlessConfiguration
    {
        /// <summary>
        /// Returns a filtered runtime copy of the named region, or null when no source is found.
        /// With the default slot of -1, every helper skips slot keys and reads only the menu-wide
        /// settings, and the copy is named with "_slot_-1_".
        /// </summary>
        private static M_Region GetAndFilterRegion(string name, int slot = -1)
        {
            M_Region region = null;

            // The lookup tries three sources in order: registered custom regions, then cached
            // objects, then the base database's region list.
            if (!TryGetRegisteredCustomRegion(name, out region))
            {
                region = GetCachedObject<M_Region>(name);
            }

            // Fallback: scan the game's region asset database directly
            if (region == null)
            {
                region = CL_AssetManager.GetBaseAssetDatabase().regionAssets.Find(r => r != null && r.name == name);
            }

            if (region == null)
            {
                return null;
            }

            // Unity's Instantiate renames a clone with a "(Clone)" suffix, so the source name is
            // captured first and rebuilt into the copy's name. isDuctRegion is passed to
            // IsDuctInterlude for every holder copied below.
            string originalRegionName = region.name;
            bool isDuctRegion = originalRegionName.IndexOf("Duct", StringComparison.OrdinalIgnoreCase) >= 0;
            M_Region runtimeRegion = Object.Instantiate(region);
            RegisterGeneratedRegion(runtimeRegion);
            runtimeRegion.name = originalRegionName + "_slot_" + slot + "_RuntimeCopy";
            // The copy starts with no groups and is rebuilt from the source's groups, so it holds
            // only the subregions that survive filtering. If the source has null groups, the copy
            // is returned with this empty list.
            runtimeRegion.subregionGroups = new List<M_Region.SubregionGroup>();

            if (region.name == "Region_Habitation_BodyCavity")
            {
                runtimeRegion.transitionLevels = new List<M_Region.TransitionLevels>(); // Remove the transistion that takes us from cavity back to habitadion.
            }

            // Collects the generated length of each disabled Labs, LostPier or Shaft subregion in
            // Habitation. The sum is later subtracted from the height budget.
            Dictionary<string, float> disabledHabitationLengths = new Dictionary<string, float>();

            if (region.subregionGroups == null)
            {
                return runtimeRegion;
            }

            // Identify the region key for bulk disabling
            string regionKey = null;
            // The first match wins, so the exact body-cavity name must be tested before the
            // broader "Habitation" match. A name that matches nothing leaves regionKey null, which
            // skips the length scaling at the end and gives no fallback setting key.
            if (region.name == "Region_Habitation_BodyCavity") regionKey = "body cavity";
            else if (region.name.Contains("Silos")) regionKey = "silos";
            else if (region.name.Contains("Ladder")) regionKey = "ladder";
            else if (region.name.Contains("Pipeworks")) regionKey = "pipeworks";
            else if (region.name.Contains("Habitation")) regionKey = "habitation";
            else if (region.name.Contains("Abyss")) regionKey = "abyss";
            else if (region.name.Contains("Nest")) regionKey = "nest";
            else if (region.name.Contains("Parasite")) regionKey = "parasite";
            else if (region.name.Contains("Chimney")) regionKey = "chimney";
            else if (region.name.Contains("Pier")) regionKey = "pier";
            else if (region.name.Contains("Ascent")) regionKey = "ascent";
            else if (region.name.Contains("HadalDiver")) regionKey = "diver";
            // Each disabled optional Abyss subregion adds one more repeat of the middle groups and
            // one to the height multiplier. For example, Scaffolds and Gardens disabled gives 2.
            float abyssOptionalDisabledCount = 0;
            if (regionKey == "abyss")
            {
                if (GetToggleStateForSlot("subregion_Scaffolds_disabled", regionKey, slot)) abyssOptionalDisabledCount += 1;
                if (GetToggleStateForSlot("subregion_Handle_disabled", regionKey, slot)) abyssOptionalDisabledCount += 1;
                if (GetToggleStateForSlot("subregion_Gardens_disabled", regionKey, slot)) abyssOptionalDisabledCount += 1;
            }

            // The multiplier is rounded to a repeat count of at least 1. Math.Round rounds halves
            // to even, so 2.6 gives 3, 2.5 gives 2, and 0.4 gives 0, which is raised to 1.
            int cycleLength = Math.Max(1, (int)Math.Round(GetFloatStateForSlot(regionKey + "_length_mult", regionKey, slot)));
            // Habitation always repeats its middle groups once; its length is set instead through
            // BalanceHabitationSubregions below.
            if (regionKey == "habitation") cycleLength = 1;

            cycleLength += (int)abyssOptionalDisabledCount;

            // The first and last groups are kept once and the middle groups are repeated
            // cycleLength times. With groups A, B, C, D and cycleLength 2, the order is A, B, C,
            // B, C, D. Two groups give A, B, and a single group gives A alone.
            List<M_Region.SubregionGroup> subregionsToLoad = new List<M_Region.SubregionGroup>();
            int groupCount = region.subregionGroups.Count;

            if (groupCount > 0)
            {
                subregionsToLoad.Add(region.subregionGroups[0]);

                if (groupCount > 2)
                {
                    for (int i = 0; i < cycleLength; i++)
                    {
                        for (int j = 1; j < groupCount - 1; j++)
                        {
                            subregionsToLoad.Add(region.subregionGroups[j]);
                        }
                    }
                }

                if (groupCount > 1)
                {
                    subregionsToLoad.Add(region.subregionGroups[groupCount - 1]);
                }
            }

    
            // The copy is added to the database before its subregions. The Contains check keeps a
            // repeated add from making duplicate entries.
            WKAssetDatabase gameDatabase = CL_AssetManager.GetBaseAssetDatabase();
            if (!gameDatabase.regionAssets.Contains(runtimeRegion))
                gameDatabase.regionAssets.Add(runtimeRegion);

            // When Icebox, Shelf and Spire are all disabled but the interlude is enabled, the
            // interlude's toggle is forced to disabled in the shared toggle table. The interlude
            // check on each subregion below, and any later read of that key, then see it as
            // disabled.
            if (regionKey == "chimney")
            {
                if (GetToggleStateForSlot("subregion_Icebox_disabled", regionKey, slot)
                && GetToggleStateForSlot("subregion_Shelf_disabled", regionKey, slot)
                && !GetToggleStateForSlot("subregion_Chimney_Transition_Interlude_disabled", regionKey, slot)
                && GetToggleStateForSlot("subregion_Spire_disabled", regionKey, slot))

                {
                    // The slot-specific key is written when it exists for a non-negative slot;
                    // otherwise the menu-wide key is written.
                    string chimneyTransitionKey = (slot >= 0 && HasSlotSetting(string.Format("slot_{0}_subregion_Chimney_Transition_Interlude_disabled", slot)))
                        ? string.Format("slot_{0}_subregion_Chimney_Transition_Interlude_disabled", slot)
                        : "subregion_Chimney_Transition_Interlude_disabled";

                    if (!CustomUIManager.SettingToggles.ContainsKey(chimneyTransitionKey))
                        CustomUIManager.SettingToggles.Add(chimneyTransitionKey, true);
                    else
                        CustomUIManager.SettingToggles[chimneyTransitionKey] = true;
                }
            }


            // Each source group becomes a new group with the same name. Null groups are skipped,
            // and a group left with no subregions is not added.
            foreach (M_Region.SubregionGroup group in subregionsToLoad)
            {
                if (group == null || group.subregions == null)
                    continue;

                M_Region.SubregionGroup newGroup = new M_Region.SubregionGroup();
                newGroup.name = group.name;
                newGroup.subregions = new List<M_Subregion>();

                foreach (M_Subregion originalSubregion in group.subregions)
                {
                    if (originalSubregion == null)
                        continue;

                    string settingKey = null;
                    // The first SubregionDefinitions key found in the asset name or the display
                    // name becomes the setting key. Dictionary enumeration order decides which key
                    // wins when several are contained in a name.
                    foreach (KeyValuePair<string, SubregionDefinition> kvp in SubregionDefinitions)
                    {
                        bool nameMatch = !string.IsNullOrEmpty(originalSubregion.name) && originalSubregion.name.Contains(kvp.Key);
                        bool captionMatch = !string.IsNullOrEmpty(originalSubregion.subregionName) && originalSubregion.subregionName.Contains(kvp.Key);
                        if (nameMatch || captionMatch)
                        {
                            settingKey = kvp.Key;
                            break;
                        }
                    }
                    // Never use a generated region's own name for a setting fallback.
                    if (settingKey == null)
                        settingKey = GetRegionSubregionSettingKey(regionKey, slot);
                    // A subregion with no setting key can never be disabled.
                    bool shouldDisable = settingKey != null && GetToggleStateForSlot("subregion_" + settingKey + "_disabled", regionKey, slot);
                    M_Level transitionReplacementLevel = null;
                    string transitionReplacementAssetName = null;

                    if (shouldDisable)
                    {
                        if (regionKey == "habitation" && (settingKey == "Labs" || settingKey == "LostPier" || settingKey == "Shaft"))
                        {
                            float generatedLength = GetGeneratedSubregionLength(originalSubregion);

                            if (disabledHabitationLengths.ContainsKey(settingKey))
                                disabledHabitationLengths[settingKey] += generatedLength;
                            else
                                disabledHabitationLengths.Add(settingKey, generatedLength);
                        }

                        // Because this constant is true, the branch depends only on whether the
                        // definition names a replacement level asset.
                        const bool useCustomTransitions = true;
                        if (useCustomTransitions && settingKey != null && SubregionDefinitions.ContainsKey(settingKey)
                            && !string.IsNullOrEmpty(SubregionDefinitions[settingKey].ReplacementLevelAsset))
                        {
                            transitionReplacementAssetName = SubregionDefinitions[settingKey].ReplacementLevelAsset;

                            // The replacement is looked up in the cached objects first, then in
                            // the custom level registry.
                            transitionReplacementLevel = GetCachedObject<M_Level>(transitionReplacementAssetName);
                            if (transitionReplacementLevel == null)
                            {
                                transitionReplacementLevel = CustomLevelRegistry.Load(transitionReplacementAssetName);
                            }
                        }

                        // A disabled subregion with no replacement level is left out of the copy
                        // entirely.
                        if (transitionReplacementLevel == null)
                        {
                            continue;
                        }
                    }

                    // The clone keeps the source name instead of the "(Clone)" form. Its level
                    // groups are emptied and rebuilt from the source's groups below.
                    M_Subregion newSubregion = Object.Instantiate(originalSubregion);
                    RegisterGeneratedSubregion(newSubregion);
                    newSubregion.name = originalSubregion.name;
                    newSubregion.levelGroups = new List<M_Subregion.LevelGroup>();

                    // Propagate per-subregion difficulty, mass, and space settings
                    if (settingKey != null)
                    {
                        // The settings multiply the cloned values. For example, a source
                        // difficulty of 1.5 with a multiplier of 2 gives 3.
                        newSubregion.difficulty *= GetFloatStateForSlot("subregion_" + settingKey + "_difficulty_mult", regionKey, slot);
                        newSubregion.massSpeedMult *= GetFloatStateForSlot("subregion_" + settingKey + "_mass_mult", regionKey, slot);
                        newSubregion.spaceCompression *= GetFloatStateForSlot("subregion_" + settingKey + "_space_mult", regionKey, slot);
                    }

                    // Enabled subregions copy their start, end and grouped level references, each
                    // rebound to the runtime region and subregion.
                    if (!shouldDisable)
                    {
                        if (originalSubregion.startLevelReferences != null)
                        {
                            newSubregion.startLevelReferences = new List<M_Level.LevelAssetHolder>();
                            foreach (M_Level.LevelAssetHolder holder in originalSubregion.startLevelReferences)
                            {
                                // Null holders are skipped, and so are holders that
                                // IsDuctInterlude flags for this region.
                                if (holder == null || IsDuctInterlude(holder, isDuctRegion))
                                {
                                    continue;
                                }

                                // The holder is cloned through serialization, so assigning region
                                // and subregion below changes the copy and not the holder stored
                                // in the source asset.
                                M_Level.LevelAssetHolder newHolder = Unity.VisualScripting.Serialization.CloneViaSerialization(holder);
                                newHolder.region = runtimeRegion;
                                newHolder.subregion = newSubregion;

                                // The level the holder returns is set to keep generating, belong
                                // to the runtime region, and not count as a last level or an LOD
                                // gap.
                                M_Level holderLevel = newHolder.GetLevel();
                                if (holderLevel != null)
                                {
                                    holderLevel.pauseGeneration = false;
                                    holderLevel.region = runtimeRegion;
                                    holderLevel.lastLevel = false;
                                    holderLevel.isLODGap = false;
                                }
                                newSubregion.startLevelReferences.Add(newHolder);
                            }
                        }

                        if (originalSubregion.endLevelReferences != null)
                        {
                            newSubregion.endLevelReferences = new List<M_Level.LevelAssetHolder>();
                            foreach (M_Level.LevelAssetHolder holder in originalSubregion.endLevelReferences)
                            {
                                if (holder == null || IsDuctInterlude(holder, isDuctRegion))
                                {
                                    continue;
                                }

                                M_Level.LevelAssetHolder newHolder = Unity.VisualScripting.Serialization.CloneViaSerialization(holder);
                                newHolder.region = runtimeRegion;
                                newHolder.subregion = newSubregion;

                                M_Level holderLevel = newHolder.GetLevel();
                                if (holderLevel != null)
                                {
                                    holderLevel.pauseGeneration = false;
                                    holderLevel.region = runtimeRegion;
                                    holderLevel.lastLevel = false;
                                    holderLevel.isLODGap = false;
                                }
                                newSubregion.endLevelReferences.Add(newHolder);
                            }
                        }

                        // Each level group copies its name, length and endSubregion flag. A group
                        // whose references are all filtered out is dropped at the end.
                        if (originalSubregion.levelGroups != null)
                        {
                            foreach (M_Subregion.LevelGroup originalLevelGroup in originalSubregion.levelGroups)
                            {
                                if (originalLevelGroup == null)
                                    continue;

                                M_Subregion.LevelGroup newLevelGroup = new M_Subregion.LevelGroup();
                                newLevelGroup.name = originalLevelGroup.name;
                                newLevelGroup.length = originalLevelGroup.length;
                                newLevelGroup.endSubregion = originalLevelGroup.endSubregion;
                                newLevelGroup.levelReferences = new List<M_Level.LevelAssetHolder>();

                                if (originalLevelGroup.levelReferences != null)
                                {
                                    foreach (M_Level.LevelAssetHolder holder in originalLevelGroup.levelReferences)
                                    {
                                        if (holder == null || IsDuctInterlude(holder, isDuctRegion))
                                        {
                                            continue;
                                        }

                                        M_Level.LevelAssetHolder newHolder = Unity.VisualScripting.Serialization.CloneViaSerialization(holder);
                                        newHolder.region = runtimeRegion;
                                        newHolder.subregion = newSubregion;

                                        M_Level holderLevel = newHolder.GetLevel();
                                        // The body cavity's exit level gets its own clone. Its
                                        // shortcut trigger loses every MonoBehaviour and gains a
                                        // TeleportTrigger, and the other level groups keep sharing
                                        // their levels.
                                        if (originalRegionName == "Region_Habitation_BodyCavity" && holder.id == "S3_BodyCavity_Exit" && holderLevel != null)
                                        {
                                            // 1. Clone the level so we don't modify the original prefab globally
                                            holderLevel = Object.Instantiate(holderLevel);
                                            // The clone is registered as a runtime object and its
                                            // holder is pointed at the clone instead of the
                                            // prefab.
                                            RegisterRuntimeObject(holderLevel.gameObject);
                                            newHolder.level = holderLevel;

                                            // 2. Map original path: S3_BodyCavity_Exit/Level/Trigger - Shortcut Generator
                                            UnityEngine.Transform shortcutTrigger = FindChildByName(holderLevel.transform, "Trigger - Shortcut Generator");

                                            if (shortcutTrigger != null)
                                            {
                                                // Unity's Object.Destroy takes effect at the end of
                                                // the frame, so each component is disabled first to
                                                // stop it running in the meantime.
                                                foreach (var comp in shortcutTrigger.GetComponents<MonoBehaviour>())
                                                {
                                                    comp.enabled = false;
                                                    Object.Destroy(comp);
                                                }

                                                if (shortcutTrigger.GetComponent<TeleportTrigger>() == null)
                                                    shortcutTrigger.gameObject.AddComponent<TeleportTrigger>();

                                                shortcutTrigger.gameObject.SetActive(true);
                                            }

                                            // The modified clone stays inactive and serves as a
                                            // template for generation.
                                            holderLevel.gameObject.SetActive(false);
                                        }

                                        if (holderLevel != null)
                                        {
                                            holderLevel.pauseGeneration = false;
                                            holderLevel.region = runtimeRegion;
                                            holderLevel.lastLevel = false;
                                        }

                                        newLevelGroup.levelReferences.Add(newHolder);
                                    }
                                }

                                // Only groups that still hold at least one level are attached to
                                // the subregion.
                                if (newLevelGroup.levelReferences.Count > 0)
                                    newSubregion.levelGroups.Add(newLevelGroup);
                            }
                        }
                    }
                    else if (!originalSubregion.name.ContainsInsensitive("_To_")
                        && !(regionKey == "chimney" && GetToggleStateForSlot("subregion_Chimney_Transition_Interlude_disabled", regionKey, slot)))
                    {
                        // The replacement level is cloned so its region and flags can be set per
                        // copy; like the cavity clone, it is registered and kept inactive as a
                        // template.
                        transitionReplacementLevel = Object.Instantiate(transitionReplacementLevel);
                        // The replacement subregion gets empty start and end lists, so only the
                        // single replacement level is placed.
                        RegisterRuntimeObject(transitionReplacementLevel.gameObject);
                        transitionReplacementLevel.gameObject.SetActive(false);
                        newSubregion.startLevelReferences = new List<M_Level.LevelAssetHolder>();
                        newSubregion.endLevelReferences = new List<M_Level.LevelAssetHolder>();

                        // Marks the replacement as constrained to stay inside the region.
                        newSubregion.subregionOrder = M_Subregion.SubregionOrder.Constrained_Inside_Region;

                        transitionReplacementLevel.pauseGeneration = false;
                        transitionReplacementLevel.region = runtimeRegion;
                        transitionReplacementLevel.lastLevel = false;

                        // The holder is built from the cloned level, so it and the region flags
                        // set above stay on this copy.
                        M_Level.LevelAssetHolder transitionHolder = M_Level.LevelAssetHolder.GetNewHolderFromLevel(transitionReplacementLevel);
                        transitionHolder.region = runtimeRegion;
                        transitionHolder.subregion = newSubregion;

                        // A single group of length 1 holds only the replacement level and does not
                        // end the subregion.
                        M_Subregion.LevelGroup zeroLengthTransitionGroup = new M_Subregion.LevelGroup();
                        zeroLengthTransitionGroup.name = transitionReplacementAssetName;
                        zeroLengthTransitionGroup.length = 1;
                        zeroLengthTransitionGroup.endSubregion = false;
                        zeroLengthTransitionGroup.levelReferences = new List<M_Level.LevelAssetHolder> { transitionHolder };

                        newSubregion.levelGroups.Add(zeroLengthTransitionGroup);
                    }
                    else
                    {
                        // Disabled subregions whose name contains "_To_" are dropped even when a
                        // replacement exists. In Chimney, disabled subregions are also dropped
                        // while the interlude is disabled.
                        continue;
                    }

                    newGroup.subregions.Add(newSubregion);

                    // Each kept subregion is added to the database once, with the Contains check
                    // preventing duplicates.
                    if (!gameDatabase.subRegionAssets.Contains(newSubregion)) gameDatabase.subRegionAssets.Add(newSubregion);
                }

                if (newGroup.subregions.Count > 0)
                {
                    runtimeRegion.subregionGroups.Add(newGroup);
                }
            }
            // Logs each disabled Habitation piece's generated length and their total, the same
            // values subtracted from the height below.
            if (regionKey == "habitation" && disabledHabitationLengths.Count > 0)
            {
                float disabledHabitationLengthTotal = 0f;

                foreach (KeyValuePair<string, float> item in disabledHabitationLengths)
                {
                    disabledHabitationLengthTotal += item.Value;
                    Debug.Log("[Endless] Disabled Habitation " + item.Key + " generated length: " + item.Value);
                }

                Debug.Log("[Endless] Disabled Habitation generated length total: " + disabledHabitationLengthTotal);
            }

            if (regionKey != null)
            {
                // The raw multiplier is used here, not the rounded count. For example, Abyss at
                // 1.5 with 2 optional subregions disabled scales height by 3.5, while cycleLength
                // was round(1.5) + 2 = 4.
                float regionLengthMult = GetFloatStateForSlot(regionKey + "_length_mult", regionKey, slot);

                regionLengthMult += abyssOptionalDisabledCount;


                if (regionKey == "habitation")
                {
                    // Habitation's budget is the source height minus the disabled lengths, times
                    // the multiplier, and never below 0. For example, height 1000 with 300
                    // disabled and a multiplier of 2 gives 1400 for the active subregions.
                    float disabledLength =
                        disabledHabitationLengths.Values.Sum();

                    // FULL Habitation length:
                    float fullHabitationLength =
                            region.regionHeight;

                    // Baseline remaining length.
                    // This is the true amount left for active subregions:
                    float remainingLength =
                        fullHabitationLength - disabledLength;

                    // Apply the length multiplier once:
                    remainingLength *= regionLengthMult;

                    // Calculate true pacing length.
                    float usedLength = UnityEngine.Mathf.Max(
                        0f,
                        remainingLength
                    );

                    // Balance only the active Labs / Shaft / Lost Pier content.
                    BalanceHabitationSubregions(
                        runtimeRegion,
                        usedLength
                    );
                }
                else
                {
                    // Every other known region scales its cloned height directly by the
                    // multiplier.
                    runtimeRegion.regionHeight *= regionLengthMult;
                }
            }

            return runtimeRegion;
        }

        
        /// <summary>
        /// Resolves a toggle, preferring the slot copy when one exists. A region-prefixed key loses
        /// its prefix: "abyss_x" becomes "slot_2_x" for slot 2, while "subregion_Handle_disabled"
        /// becomes "slot_2_subregion_Handle_disabled". A negative slot or a missing slot key reads
        /// the menu-wide value.
        /// </summary>
        private static bool GetToggleStateForSlot(string fullKey, string regionKey, int slot)
        {
            if (slot >= 0)
            {
                string shortKey = (!string.IsNullOrEmpty(regionKey) && fullKey.StartsWith(regionKey + "_"))
                    ? fullKey.Substring(regionKey.Length + 1)
                    : fullKey;

                string slotKey = string.Format("slot_{0}_{1}", slot, shortKey);
                if (HasSlotSetting(slotKey))
                {
                    bool slotValue = CustomUIManager.GetToggleState(slotKey);
                    bool globalValue = CustomUIManager.GetToggleState(fullKey);

                    // If the slot copy is at the game's default while the primary
                    // menu value was changed, carry the primary value into Endless.
                    if (MenuSettingsManager.IsDefaultBool(fullKey, slotValue)
                        && !MenuSettingsManager.IsDefaultBool(fullKey, globalValue))
                    {
                        return globalValue;
                    }

                    return slotValue;
                }
            }
            return CustomUIManager.GetToggleState(fullKey);
        }

        /// <summary>
        /// Uses the same key derivation and precedence as GetToggleStateForSlot, applied to float
        /// settings.
        /// </summary>
        private static float GetFloatStateForSlot(string fullKey, string regionKey, int slot)
        {
            if (slot >= 0)
            {
                string shortKey = (!string.IsNullOrEmpty(regionKey) && fullKey.StartsWith(regionKey + "_"))
                    ? fullKey.Substring(regionKey.Length + 1)
                    : fullKey;

                string slotKey = string.Format("slot_{0}_{1}", slot, shortKey);
                if (HasSlotSetting(slotKey))
                {
                    float slotValue = CustomUIManager.GetFloatState(slotKey);
                    float globalValue = CustomUIManager.GetFloatState(fullKey);

                    // The slot copy can be at its game default while the primary
                    // menu value was changed. Use the primary value then.
                    if (MenuSettingsManager.IsDefaultFloat(fullKey, slotValue)
                        && !MenuSettingsManager.IsDefaultFloat(fullKey, globalValue))
                    {
                        return globalValue;
                    }

                    return slotValue;
                }
            }
            return CustomUIManager.GetFloatState(fullKey);
        }

        /// <summary>
        /// Uses the same key derivation and precedence for count settings, with 0 as the fallback
        /// passed to both reads.
        /// </summary>
        private static int GetCountStateForSlot(string fullKey, string regionKey, int slot)
        {
            if (slot >= 0)
            {
                string shortKey = (!string.IsNullOrEmpty(regionKey) && fullKey.StartsWith(regionKey + "_"))
                    ? fullKey.Substring(regionKey.Length + 1)
                    : fullKey;

                string slotKey = string.Format("slot_{0}_{1}", slot, shortKey);
                if (HasSlotSetting(slotKey))
                {
                    int slotValue = CustomUIManager.GetCountState(slotKey, 0);
                    int globalValue = CustomUIManager.GetCountState(fullKey, 0);

                    if (MenuSettingsManager.IsDefaultInt(fullKey, slotValue)
                        && !MenuSettingsManager.IsDefaultInt(fullKey, globalValue))
                    {
                        return globalValue;
                    }

                    return slotValue;
                }
            }
            return CustomUIManager.GetCountState(fullKey, 0);
        }

        /// <summary>
        /// Returns true if the key exists in the toggle, float or count table. A table that throws
        /// while being probed is treated as not holding the key. Any key works here, including
        /// menu-wide ones.
        /// </summary>
        private static bool HasSlotSetting(string key)
        {
            try
            {
                if (CustomUIManager.SettingToggles != null
                    && CustomUIManager.SettingToggles.ContainsKey(key))
                {
                    return true;
                }
            }
            catch
            {
                // Ignore capability probing failures.
            }

            try
            {
                if (CustomUIManager.SettingFloats != null
                    && CustomUIManager.SettingFloats.ContainsKey(key))
                {
                    return true;
                }
            }
            catch
            {
                // Ignore capability probing failures.
            }

            try
            {
                if (CustomUIManager.SettingCounts != null
                    && CustomUIManager.SettingCounts.ContainsKey(key))
                {
                    return true;
                }
            }
            catch
            {
                // Ignore capability probing failures.
            }

            return false;
        }

        /// <summary>
        /// Returns a region-wide subregion setting key for subregions that match no definition. It
        /// tries the region key as given and then with its first letter in upper case, so
        /// "pipeworks" tries "Pipeworks" second and "body cavity" tries "Body cavity". Distinct
        /// drops the repeat when both spellings are the same. It returns null when neither spelling
        /// has any of the four settings.
        /// </summary>
        private static string GetRegionSubregionSettingKey(string regionKey, int slot)
        {
            if (string.IsNullOrEmpty(regionKey))
                return null;

            string pascalRegion = char.ToUpperInvariant(regionKey[0]) + regionKey.Substring(1);
            string[] candidates = new[] { regionKey, pascalRegion };

            foreach (string candidate in candidates.Distinct(StringComparer.Ordinal))
            {
                bool hasAnySetting =
                    HasSlotSetting("subregion_" + candidate + "_disabled")
                    || HasSlotSetting("subregion_" + candidate + "_difficulty_mult")
                    || HasSlotSetting("subregion_" + candidate + "_mass_mult")
                    || HasSlotSetting("subregion_" + candidate + "_space_mult");

                if (hasAnySetting)
                    return candidate;
            }

            return null;
        }


        /// <summary>
        /// Registers the region definitions first so that the lookup table is filled. Returns an
        /// empty string when no direct transition is defined for the pair.
        /// </summary>
        private static string GetTransitionAssetName(string from, string to)
        {
            RegisterRegions();
            if (TransitionDefinitions.TryGetValue((from, to), out string assetName))
                return assetName;
            return "";
        }


        /// <summary>
        /// Maps a region display name to its asset name, with "Campaign" resolved separately.
        /// Returns null for an unknown name; callers then leave the next region null.
        /// </summary>
        private static string GetTransitionTargetAssetName(string regionName)
        {
            if (RegionDefinitions.TryGetValue(regionName, out RegionDefinition definition))
                return definition.RegionAsset;
            if (regionName == "Campaign")
                return GetCampaignRegionAssetName();
            return null;
        }

        /// <summary>
        /// Because this is an iterator, RegisterRegions and the logging run only when the result is
        /// enumerated. A defined direct transition is used only when
        /// UseDefaultTransitionsAndBreakrooms is set. Otherwise a From_ and a To_ level are paired,
        /// and each falls back to "Anywhere" when it is not registered. Every yielded next region
        /// is the target.
        /// </summary>
        private static IEnumerable<(string TransAsset, string NextRegion)> ResolveTransitions(string from, string to)
        {
            RegisterRegions();
            // Leaving Body Cavity looks up From_Duct, and entering it looks up To_Cavity. For
            // example, Silos to Body Cavity with only To_Cavity registered yields From_Anywhere
            // and then To_Cavity.
            string fromLevelSuffix = from == "Body Cavity" ? "Duct" : from;
            string toLevelSuffix = to == "Body Cavity" ? "Cavity" : to;

            Debug.Log("ResolveTransitions: " + from + " -> " + to);
            if (UseDefaultTransitionsAndBreakrooms && TransitionDefinitions.TryGetValue((from, to), out string direct))
            {
                Debug.Log("Direct transition: " + direct);
                yield return (direct, to);
                yield break;
            }

            if (CustomLevelRegistry.Load("From_" + fromLevelSuffix) != null
                && CustomLevelRegistry.Load("To_" + toLevelSuffix) != null)
            {
                Debug.Log("Step " + from + "->" + to + ": From_" + fromLevelSuffix + ", To_" + toLevelSuffix);
                yield return ("From_" + fromLevelSuffix, to);
                yield return ("To_" + toLevelSuffix, to);
                yield break;
            }

            if (CustomLevelRegistry.Load("From_" + fromLevelSuffix) != null)
            {
                Debug.Log("Step " + from + "->" + to + ": From_" + fromLevelSuffix + ", To_Anywhere");
                yield return ("From_" + fromLevelSuffix, to);
                yield return ("To_Anywhere", to);
                yield break;
            }

            if (CustomLevelRegistry.Load("To_" + toLevelSuffix) != null)
            {
                Debug.Log("Step " + from + "->" + to + ": From_Anywhere, To_" + toLevelSuffix);
                yield return ("From_Anywhere", to);
                yield return ("To_" + toLevelSuffix, to);
                yield break;
            }

            Debug.Log("Step " + from + "->" + to + ": From_Anywhere, To_Anywhere");
            yield return ("From_Anywhere", to);
            yield return ("To_Anywhere", to);
        }

        /// <summary>
        /// Checks the live registry first. A level found only among cached objects is registered,
        /// so the next lookup finds it in the registry. Returns null when both miss, and callers
        /// then skip that level.
        /// </summary>
        private static M_Level GetTransitionLevel(string id)
        {
            Debug.Log("Transition lookup: " + id);
            // 1. Try live registry
            M_Level level = CustomLevelRegistry.Load(id);
            if (level != null)
            {
                Debug.Log("Registry lookup found " + id);
                return level;
            }

            // 2. Fallback: search the cached objects
            level = GetCachedObject<M_Level>(id);
            if (level != null)
            {
                Debug.Log("Resources lookup found " + id + ", registering now.");
                CustomLevelRegistry.Register(id, level);
                return level;
            }

            Debug.Log("Transition lookup FAILED for " + id);
            return null;
        }

        /// <summary>
        /// Builds a one-level transition region from a clone of the cached endless saferoom region.
        /// It returns null when either the level or the base region is missing.
        /// </summary>
        private static M_Region BuildRegionFromLevelName(string levelId, string targetRegionKey = null)
        {
            M_Level levelPrefab = GetTransitionLevel(levelId);
            if (levelPrefab == null) return null; // Failsafe bypass logic

            // The flag is set on the level returned by the lookup, so it stays set for later uses
            // of that level.
            levelPrefab.loadAdjacent = true;

            M_Region baseRegion = GetCachedObject<M_Region>("Region_Silos_Saferoom_Endless");
            if (baseRegion == null) return null;

            M_Region transitionRegion = Object.Instantiate(baseRegion);
            RegisterGeneratedRegion(transitionRegion);

            transitionRegion.name = "Region_" + levelId;
            transitionRegion.useRegionHeight = false;
            transitionRegion.regionHeight = 0f;
            transitionRegion.regionOrder = M_Region.RegionOrder.Priority;
            transitionRegion.introText = "Omicron";
            transitionRegion.forceStartLevel = false;
            transitionRegion.transitionLevels = new List<M_Region.TransitionLevels>();

            if (!string.IsNullOrEmpty(targetRegionKey) && RegionDefinitions.TryGetValue(targetRegionKey, out RegionDefinition definition))
            {
                // The next region is filtered without a slot, so it follows only the menu-wide
                // settings.
                transitionRegion.nextRegion = GetAndFilterRegion(definition.RegionAsset);
            }

            WKAssetDatabase gameDatabase = CL_AssetManager.GetBaseAssetDatabase();
            if (!gameDatabase.regionAssets.Contains(transitionRegion)) gameDatabase.regionAssets.Add(transitionRegion);

            // The subregion is cloned from the base region's first subregion before the groups are
            // replaced below. The base region must have at least one group with one subregion.
            M_Subregion transitionSubregion = Object.Instantiate(transitionRegion.subregionGroups[0].subregions[0]);
            RegisterGeneratedSubregion(transitionSubregion);
            transitionSubregion.name = "Subregion_" + levelId;
            transitionSubregion.subregionName = transitionSubregion.name;
            transitionSubregion.introText = "Transition";
            transitionSubregion.useLevelCount = false;
            transitionSubregion.subregionMinLength = 0;
            transitionSubregion.subregionMaxLength = 0;
            transitionSubregion.subregionOrder = M_Subregion.SubregionOrder.Constrained_Inside_Region;

            M_Level.LevelAssetHolder singleHolder = M_Level.LevelAssetHolder.GetNewHolderFromLevel(levelPrefab);
            // The level's holder points at the next region while its subregion is the transition
            // subregion.
            singleHolder.region = transitionRegion.nextRegion;
            singleHolder.subregion = transitionSubregion;

            transitionSubregion.levelGroups = new List<M_Subregion.LevelGroup> {
    new M_Subregion.LevelGroup {
        name = "Transition_1",
        length = 0,
        levelReferences = new List<M_Level.LevelAssetHolder> { singleHolder }
    }
};

            if (!gameDatabase.subRegionAssets.Contains(transitionSubregion)) gameDatabase.subRegionAssets.Add(transitionSubregion);

            transitionRegion.subregionGroups = new List<M_Region.SubregionGroup> {
    new M_Region.SubregionGroup {
        name = "Transition", subregions = new List<M_Subregion> { transitionSubregion }
    }
};

            return transitionRegion;
        }



        /// <summary>
        /// Builds a transition region from resolved level names and appends it to
        /// EndlessMode.regions. After each From_ level, breakCount breakrooms follow. For example,
        /// From_X and To_Y with breakCount 2 give From_X, two breakrooms, then To_Y, so totalLength
        /// is 4.
        /// </summary>
        private static void InjectTransitionRegion(List<(string TransAsset, string NextRegion)> transitionData, string transFrom, string transTo, int breakCount, string regionKey, int slotIndex)
        {
            System.Collections.Generic.List<(M_Level.LevelAssetHolder holder, string nextRegion, bool insertBreakroom)> holders = new System.Collections.Generic.List<(M_Level.LevelAssetHolder, string, bool)>();
            int totalLength = 0;

            foreach ((string transAsset, string nextRegionName) in transitionData)
            {
                M_Level sourceLevelPrefab = GetTransitionLevel(transAsset);
                // Levels that cannot be found are skipped, and they add nothing to totalLength.
                if (sourceLevelPrefab == null)
                {
                    continue;
                }

                sourceLevelPrefab.loadAdjacent = true;
                holders.Add((M_Level.LevelAssetHolder.GetNewHolderFromLevel(sourceLevelPrefab), nextRegionName, false));
                totalLength++;

                if (transAsset.StartsWith("From_", System.StringComparison.OrdinalIgnoreCase))
                {
                    for (int j = 0; j < breakCount; j++)
                    {
                        M_Level breakroomLevel = CreateUniversalBreakroomLevel(regionKey, slotIndex);
                        // A breakroom that fails to build is skipped, so totalLength counts only
                        // the breakrooms actually added.
                        if (breakroomLevel == null) continue;

                        holders.Add((M_Level.LevelAssetHolder.GetNewHolderFromLevel(breakroomLevel), nextRegionName, true));
                        totalLength++;
                    }
                }
            }

            // When no level resolved, no region is created or appended.
            if (holders.Count == 0) return;

            M_Region baseRegion = GetCachedObject<M_Region>("Region_Silos_Saferoom_Endless");
            if (baseRegion == null) return;

            M_Region transitionRegion = Object.Instantiate(baseRegion);
            RegisterGeneratedRegion(transitionRegion);
            transitionRegion.name = "CustomTransition_" + transFrom + "_To_" + transTo;
            transitionRegion.regionName = transitionRegion.name;
            transitionRegion.useRegionHeight = false;
            transitionRegion.regionHeight = 0f;
            transitionRegion.regionOrder = M_Region.RegionOrder.Priority;
            transitionRegion.introText = "Omicron";
            transitionRegion.forceStartLevel = false;
            transitionRegion.transitionLevels = new List<M_Region.TransitionLevels>();

            // The exit region is a filtered copy of the target, or null when the target has no
            // known asset.
            string toAsset = GetTransitionTargetAssetName(transTo);
            transitionRegion.nextRegion = string.IsNullOrEmpty(toAsset) ? null : GetAndFilterRegion(toAsset);

            WKAssetDatabase gameDatabase = CL_AssetManager.GetBaseAssetDatabase();
            if (!gameDatabase.regionAssets.Contains(transitionRegion)) gameDatabase.regionAssets.Add(transitionRegion);

            M_Subregion transitionSubregion = Object.Instantiate(transitionRegion.subregionGroups[0].subregions[0]);
            RegisterGeneratedSubregion(transitionSubregion);
            transitionSubregion.name = "Subregion_" + transFrom + "_To_" + transTo;
            transitionSubregion.subregionName = transitionSubregion.name;
            transitionSubregion.introText = "Transition";
            // Pinning the minimum and maximum to totalLength makes the subregion exactly as long
            // as the list of holders.
            transitionSubregion.useLevelCount = true;
            transitionSubregion.subregionMinLength = totalLength;
            transitionSubregion.subregionMaxLength = totalLength;
            transitionSubregion.subregionOrder = M_Subregion.SubregionOrder.NoConstraints;

            foreach ((M_Level.LevelAssetHolder holder, string nextRegionName, bool insertBreakroom) in holders)
            {
                string nextRegionAsset = GetTransitionTargetAssetName(nextRegionName);
                // Breakroom holders belong to the transition region. Every other holder gets the
                // filtered copy of its next region, and each such call builds and registers a new
                // runtime copy.
                holder.region = insertBreakroom ? transitionRegion : (string.IsNullOrEmpty(nextRegionAsset) ? null : GetAndFilterRegion(nextRegionAsset));
                holder.subregion = transitionSubregion;
            }

            System.Collections.Generic.List<M_Subregion.LevelGroup> levelGroups = new System.Collections.Generic.List<M_Subregion.LevelGroup>();
            // Each holder gets its own group of length 1, in order. Only the last group ends the
            // subregion.
            for (int i = 0; i < holders.Count; i++)
            {
                levelGroups.Add(new M_Subregion.LevelGroup
                {
                    name = string.Format("Transition_{0}", i + 1),
                    length = 1,
                    endSubregion = i == holders.Count - 1,
                    levelReferences = new System.Collections.Generic.List<M_Level.LevelAssetHolder> { holders[i].holder }
                });
            }

            transitionSubregion.levelGroups = levelGroups;

            if (!gameDatabase.subRegionAssets.Contains(transitionSubregion)) gameDatabase.subRegionAssets.Add(transitionSubregion);

            transitionRegion.subregionGroups = new List<M_Region.SubregionGroup> {
    new M_Region.SubregionGroup { name = "Transition", subregions = new List<M_Subregion> { transitionSubregion } }
};

            // The finished region is added to the end of the endless region list.
            EndlessMode.regions.Add(transitionRegion);
        }
    }
}
