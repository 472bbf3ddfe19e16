/*
 * Rebuilds the endless-mode region sequence from the 50 UI slot states and hands out the starting
 * items and perks chosen in that UI. UpdateOrderedRegions turns each slot into one or more
 * normalised selections, then appends prelude regions, per-loop region copies, breakrooms and
 * transitions to EndlessMode.regions, and finally links that list into a ring. The campaign
 * helpers make per-slot copies of campaign regions: disabled subregions are left out, per-slot
 * multipliers are applied, and the copies are recorded in CampaignGenerationRegions. The balancing
 * helpers keep boundary subregion groups and repeat or shorten the other groups to approach a
 * requested length, caching measured subregion lengths in generatedSubregionLengthCache.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Bootstrap;
using UnityEngine;
using TMPro;
using Unity;
using Unity.VisualScripting;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using HarmonyLib;
using Debug = UnityEngine.Debug;
using Object = UnityEngine.Object;
using static UnityEngine.UI.Selectable;
using UnityEngine.SceneManagement;
using System.Diagnostics;

namespace Bralarel.WelveRel
{
    public static partial class EndlessConfiguration
    {
        /// <summary>
        /// Rebuilds the list from scratch on every call. It clears the shared lists, collects valid
        /// slot selections in slot order, then builds regions for each selection with its
        /// transition to the following one, and closes the list into a loop.
        /// </summary>
        public static void UpdateOrderedRegions()
        {
            // Runs before the null guard, so it is called even when the method then returns early.
            RegisterRegions();

            if (EndlessMode == null || EndlessMode.regions == null)
                return;

            // Clearing these lists and resetting the counters keeps regions from an earlier call
            // from piling up in the new sequence.
            EndlessMode.regions.Clear();
            firstLoopOnlyDiverRegions.Clear();
            CampaignGenerationRegions.Clear();
            universalBreakroomVisit = 0;
            universalBreakroomIndex = 0;
            // Each entry records the UI slot index, the raw sub-slot selection, the normalised
            // selection name, the region asset name, the slot's loop count and whether default
            // breakrooms follow it; entries keep slot order, then sub-slot order.
            List<(int slot, string originalSelection, string selection, string regionAsset, int loops, bool generateBreakroom)> migratedSelections = new List<(int slot, string originalSelection, string selection, string regionAsset, int loops, bool generateBreakroom)>();
            // Opens a build pass; each kept selection is then checked with CanUse and reported
            // through NotifyResolved and ApplySlot.
            BalancedMode.BeginBuild();
            giveStartingItems = true;
            // A slot is skipped when its contents are empty or "None", or when its loop count is
            // zero or less.
            for (int i = 0; i < 50; i++)
            {
                string contents = CustomUIManager.GetStringState($"slot_{i}_contents");
                int loops = CustomUIManager.GetCountState($"slot_{i}_loops", 0);
                if (!string.IsNullOrEmpty(contents) && contents != "None" && loops > 0)
                {
                    // One slot can expand into several sub-slots, and every sub-slot uses the loop
                    // count of its parent slot.
                    List<SubTabContainer.ResolvedSlot> subSlots = SubTabContainer.ExpandSlot(i, contents);
                    for (int subIndex = 0; subIndex < subSlots.Count; subIndex++)
                    {
                        SubTabContainer.ResolvedSlot subSlot = subSlots[subIndex];
                        string selectedOption = subSlot.selection;
                        string migratedContents = selectedOption;
                        string region = "";
                        bool generateBreakroom = true;
                        // The two Silos breakroom options are tested before the RegionDefinitions
                        // lookup. "Silos Breakroom" becomes selection "Silos" with the Silos
                        // breakroom asset as its region and no extra breakrooms.
                        if (selectedOption == "Silos Breakroom")
                        {
                            migratedContents = "Silos";
                            region = RegionDefinitions["Silos"].BreakroomAsset;
                            generateBreakroom = false;
                        }
                        else if (selectedOption == "Silos Campaign Breakroom")
                        {
                            migratedContents = "Silos";
                            region = "Region_Silos_Saferoom";
                            generateBreakroom = false;
                        }
                        else if (RegionDefinitions.ContainsKey(selectedOption))
                        {
                            migratedContents = selectedOption;
                            region = RegionDefinitions[selectedOption].RegionAsset;
                        }
                        else if (selectedOption == "Campaign")
                        {
                            migratedContents = "Campaign";
                            generateBreakroom = false;
                        }
                        else
                        {
                            // Handle empty selections
                            continue;
                        }
                        // Selections rejected by BalancedMode are dropped before they are recorded
                        // or reported.
                        if (!BalancedMode.CanUse(migratedContents))
                        {
                            continue;
                        }
                        // An explicit sub-slot breakroom setting replaces whatever default the
                        // branches above picked.
                        if (subSlot.hasBreakroomOverride) generateBreakroom = subSlot.generateBreakroom;
                        BalancedMode.NotifyResolved(migratedContents, contents);
                        BalancedMode.ApplySlot(migratedContents, i);
                        migratedSelections.Add(ValueTuple.Create(i, selectedOption, migratedContents, region, loops, generateBreakroom));
                    }
                }
            }
            // When no slot yields a usable selection, the sequence is one Silos breakroom pointing
            // to itself. The early return skips the final linking loop, so the self-link has to be
            // set here.
            if (migratedSelections.Count == 0)
            {
                M_Region silosRegion = GetAndFilterRegion(RegionDefinitions["Silos"].BreakroomAsset);
                if (silosRegion != null)
                {
                    silosRegion.nextRegion = silosRegion;
                    EndlessMode.regions.Add(silosRegion);
                }
                return;
            }

            // Only the first recorded selection decides this flag; "Abyss" in any later slot
            // leaves it false.
            BEGONE_FOUL_SPIRIT = migratedSelections[0].selection == "Abyss";
            giveStartingItems = true;

            // Prelude regions depend on the first selection and land at the very start of the
            // list. The Interlude prelude is not added to firstLoopOnlyDiverRegions, unlike the
            // Body Cavity and Diver preludes below.
            if (migratedSelections[0].selection == "Interlude")
            {
                AddRegionIfValid(BuildRegionFromLevelName("From_Spawn"));
                AddRegionIfValid(BuildRegionFromLevelName("To_Pipeworks"));
            }

            // The Body Cavity intro and entry regions are appended and also recorded as
            // first-loop-only regions; a null build skips both steps for that region.
            if (migratedSelections[0].selection == "Body Cavity")
            {
                M_Region bodyCavityIntroRegion = BuildRegionFromLevelName("From_Spawn");
                M_Region bodyCavityToRegion = BuildRegionFromLevelName("To_Cavity");
                if (bodyCavityIntroRegion != null)
                {
                    firstLoopOnlyDiverRegions.Add(bodyCavityIntroRegion);
                    AddRegionIfValid(bodyCavityIntroRegion);
                }
                if (bodyCavityToRegion != null)
                {
                    firstLoopOnlyDiverRegions.Add(bodyCavityToRegion);
                    AddRegionIfValid(bodyCavityToRegion);
                }
            }

            // Diver gets the same first-loop-only intro pair, using To_Diver as its entry level.
            if (migratedSelections[0].selection == "Diver")
            {
                M_Region diverIntroRegion = BuildRegionFromLevelName("From_Spawn");
                M_Region diverToRegion = BuildRegionFromLevelName("To_Diver");
                if (diverIntroRegion != null)
                {
                    firstLoopOnlyDiverRegions.Add(diverIntroRegion);
                    AddRegionIfValid(diverIntroRegion);
                }
                if (diverToRegion != null)
                {
                    firstLoopOnlyDiverRegions.Add(diverToRegion);
                    AddRegionIfValid(diverToRegion);
                }
            }

            // Each selection adds its own regions, then a transition toward the following
            // selection, or toward itself when it is the only one.
            for (int index = 0; index < migratedSelections.Count; index++)
            {
                var current = migratedSelections[index];
                // The lowercased selection prefixes per-slot state keys, so "Body Cavity" reads
                // "body cavity_breakroom_amount".
                string regionKey = current.selection.ToLower();
                // Campaign and Diver need no fixed region copy; Diver builds a fresh region on
                // each loop and Campaign appends its own regions.
                M_Region slotRegion = (current.selection == "Campaign" || current.selection == "Diver") ? null : GetAndFilterRegion(current.regionAsset, current.slot);
                // Negative breakroom amounts are clamped to zero.
                int breakroomCount = Mathf.Max(0, GetCountStateForSlot($"{regionKey}_breakroom_amount", regionKey, current.slot));
                // Breakrooms that go with the transition are counted only for slots that generate
                // breakrooms and for Campaign; otherwise zero is passed on.
                int transitionBreakroomCount = (current.generateBreakroom || current.selection == "Campaign") ? breakroomCount : 0;
                if (current.selection == "Campaign")
                {
                    // Campaign appends all its loops in one call, and the loop condition below
                    // then skips Campaign entirely.
                    AppendCampaignRegions(current.slot, current.loops);
                }
                // From the second loop on, Body Cavity and Diver place a self-transition before
                // the next copy. Diver with 3 loops gives diver, transition, diver, transition,
                // diver after its prelude.
                for (int j = 0; j < current.loops && current.selection != "Campaign"; j++)
                {
                    if (current.selection == "Body Cavity" && j > 0)
                    {
                        List<(string TransAsset, string NextRegion)> cavityTransitions = new();
                        foreach (var transition in ResolveTransitions("Body Cavity", "Body Cavity"))
                            cavityTransitions.Add(transition);
                        InjectTransitionRegion(cavityTransitions, "Body Cavity", "Body Cavity", 0, regionKey, current.slot);
                    }
                    if (current.selection == "Diver")
                    {
                        if (j > 0)
                        {
                            List<(string TransAsset, string NextRegion)> cycleTransitions = new();
                            foreach (var transition in ResolveTransitions("Diver", "Diver"))
                                cycleTransitions.Add(transition);
                            InjectTransitionRegion(cycleTransitions, "Diver", "Diver", 0, regionKey, current.slot);
                        }
                        AddRegionIfValid(BuildDiverRegion(current.slot));
                    }
                    else if (slotRegion != null)
                        AppendRegionToList(slotRegion, current.slot);
                    // Default breakrooms follow each loop copy only when defaults are on, the slot
                    // generates breakrooms and the selection has a definition. breakroomCount
                    // separate copies are added.
                    if (UseDefaultTransitionsAndBreakrooms && current.generateBreakroom && RegionDefinitions.TryGetValue(current.selection, out var breakroomSource))
                    {
                        for (int bIndex = 0; bIndex < breakroomCount; bIndex++)
                        {
                            M_Region breakroomRegion = GetAndFilterRegion(breakroomSource.BreakroomAsset, current.slot);
                            if (breakroomRegion != null)
                                EndlessMode.regions.Add(breakroomRegion);
                        }
                    }
                }
                // With defaults off, Abyss instead gets a single breakroom after all of its loops.
                if (!UseDefaultTransitionsAndBreakrooms && current.selection == "Abyss")
                {
                    M_Region abyssBreakroomRegion = GetAndFilterRegion(RegionDefinitions["Abyss"].BreakroomAsset, current.slot);
                    if (abyssBreakroomRegion != null)
                        EndlessMode.regions.Add(abyssBreakroomRegion);
                }

                // The last selection pairs with the first through the modulo, so with 3 selections
                // index 2 transitions toward index 0.
                if (migratedSelections.Count > 1)
                {
                    var nextIndex = (index + 1) % migratedSelections.Count;
                    var next = migratedSelections[nextIndex];

                    string fromArea = current.selection;
                    string toArea = next.selection;

                    // Breakroom and Checkpoint selections are treated as Silos for transition
                    // lookup.
                    if (fromArea == "Breakroom" || fromArea == "Checkpoint")
                        fromArea = "Silos";
                    if (toArea == "Breakroom" || toArea == "Checkpoint")
                        toArea = "Silos";
                    // An Interlude target maps to "Anywhere" only when the pairing wraps round to
                    // index 0, and to "Pipeworks" otherwise.
                    if (toArea == "Interlude")
                        toArea = (index + 1) % migratedSelections.Count == 0 ? "Anywhere" : "Pipeworks";
                    // With defaults on, no transition is added between two equal areas unless
                    // Campaign is involved or the area name matches one of the listed names. Silos
                    // followed by Silos gets none, while Silos followed by Abyss does.
                    if (!UseDefaultTransitionsAndBreakrooms || current.selection == "Campaign" || next.selection == "Campaign" ||
                        fromArea != toArea || fromArea == "Body Cavity" || fromArea.ContainsInsensitive("Diver") || fromArea.ContainsInsensitive("Omicron") || fromArea.ContainsInsensitive("Parasite") ||
                        fromArea.ContainsInsensitive("Interlude") || fromArea.ContainsInsensitive("Pier") || fromArea.ContainsInsensitive("Advanced") || fromArea.ContainsInsensitive("Shattered") ||
                        fromArea.ContainsInsensitive("Boost") || fromArea.ContainsInsensitive("Roach") || fromArea.ContainsInsensitive("Comms") || fromArea.ContainsInsensitive("Sink") || fromArea.ContainsInsensitive("Chute"))
                    {
                        List<(string TransAsset, string NextRegion)> transitions = new();
                        // Campaign uses "Campaign" as its source and is reached as "Comms Array",
                        // but the stored next region is still toArea, which stays "Campaign".
                        string transitionSource = current.selection == "Campaign" ? "Campaign" : fromArea;
                        string transitionTarget = next.selection == "Campaign" ? "Comms Array" : toArea;
                        foreach (var transition in ResolveTransitions(transitionSource, transitionTarget))
                        {
                            // Every transition is tagged with the normalised target name as its
                            // next region, not the name the resolver returned.
                            transitions.Add((transition.TransAsset, toArea));
                        }
                        // The breakroom count and state key passed here come from the slot the
                        // transition leaves, not from the slot it enters.
                        InjectTransitionRegion(transitions, fromArea, toArea, transitionBreakroomCount, regionKey, current.slot);
                    }
                }
                else
                    //Special case for single world arrangement... within reason
                {
                    // With one selection, a self-transition is added when defaults are off, or for
                    // a non-Campaign area matching the listed names. Campaign with defaults on
                    // gets none.
                    string area = current.selection;
                    if (area == "Breakroom" || area == "Checkpoint")
                        area = "Silos";
                    if (!UseDefaultTransitionsAndBreakrooms || (area != "Campaign" && (area == "Body Cavity" || area.ContainsInsensitive("Diver") || area.ContainsInsensitive("Parasite") || area.ContainsInsensitive("Omicron") || area.ContainsInsensitive("Interlude") || area.ContainsInsensitive("Pier") ||
                    area.ContainsInsensitive("Advanced") || area.ContainsInsensitive("Shattered") || area.ContainsInsensitive("Boost") || area.ContainsInsensitive("Roach") ||
                    area.ContainsInsensitive("Comms") || area.ContainsInsensitive("Sink") || area.ContainsInsensitive("Chute"))))
                    {
                        List<(string TransAsset, string NextRegion)> transitions = new();
                        // A lone Campaign slot resolves its transition from "Campaign" to "Comms
                        // Array", tagged with "Campaign" as the next region.
                        string transitionSource = current.selection == "Campaign" ? "Campaign" : area;
                        string transitionTarget = current.selection == "Campaign" ? "Comms Array" : area;
                        foreach (var transition in ResolveTransitions(transitionSource, transitionTarget))
                        {
                            transitions.Add((transition.TransAsset, area));
                        }
                        InjectTransitionRegion(transitions, area, area, transitionBreakroomCount, regionKey, current.slot);
                    }
                }
            }

            // Link the final regions
            for (int i = 0; i < EndlessMode.regions.Count; i++)
            {
                // Each region points to the entry after it and the last wraps to the first, so the
                // run repeats. A null entry is skipped but can still become the preceding region's
                // nextRegion.
                var region = EndlessMode.regions[i];
                if (region != null)
                    region.nextRegion = EndlessMode.regions[(i + 1) % EndlessMode.regions.Count];
            }
        }

        /// <summary>
        /// Give the player their starting relics via the Inventory class.
        /// </summary>
        public static void GiveStartingItems()
        {
            // Each item count comes from its own UI state key, and counts of zero or less give
            // nothing. Kits give the weapon count plus twice as much ammo, so a handgun kit count
            // of 2 gives 2 handguns and 4 ammo.
            if (EndlessMode == null)
                return;

            int timepieceCount = CustomUIManager.GetCountState("item_timepiece", 0);
            if (timepieceCount > 0)
                GiveItem("Item_Artifact_Timepiece", timepieceCount);

            int translocatorCount = CustomUIManager.GetCountState("item_translocator", 0);
            if (translocatorCount > 0)
                GiveItem("Item_Artifact_Translocator", translocatorCount);

            int evagloveCount = CustomUIManager.GetCountState("item_evaglove", 0);
            if (evagloveCount > 0)
                GiveItem("Item_Artifact_EVAGlove", evagloveCount);

            int rapierCount = CustomUIManager.GetCountState("item_rapier", 0);
            if (rapierCount > 0)
                GiveItem("Item_Artifact_Rapier", rapierCount);

            int rebarCount = CustomUIManager.GetCountState("item_rebar_return", 0);
            if (rebarCount > 0)
                GiveItem("Item_Artifact_Rebar_Return", rebarCount);

            int remoteCount = CustomUIManager.GetCountState("item_remote", 0);
            if (remoteCount > 0)
                GiveItem("Item_Artifact_Remote", remoteCount);

            int handgunKitCount = CustomUIManager.GetCountState("item_handgun_kit", 0);
            if (handgunKitCount > 0)
            {
                GiveItem("Item_Handgun", handgunKitCount);
                GiveItem("Item_10mm_Ammo", handgunKitCount * 2);
            }

            int flaregunKitCount = CustomUIManager.GetCountState("item_flaregun_kit", 0);
            if (flaregunKitCount > 0)
            {
                GiveItem("Item_Flaregun", flaregunKitCount);
                GiveItem("Item_Flaregun_Ammo", flaregunKitCount * 2);
            }

            int flashlightCount = CustomUIManager.GetCountState("item_flashlight", 0);
            if (flashlightCount > 0)
                GiveItem("Item_Flashlight", flashlightCount);

            int cryogunCount = CustomUIManager.GetCountState("item_cryogun", 0);
            if (cryogunCount > 0)
                GiveItem("Item_Cryogun", cryogunCount);
        }

        /// <summary>
        /// Give the player their starting perks by iterating over the perk map.
        /// </summary>
        public static void GiveStartingPerks()
        {
            // Each key of StartingPerkTitles is used both as the UI count key and as the perk
            // asset name.
            if (EndlessMode == null)
                return;

            ENT_Player player = ENT_Player.GetPlayer();
            if (player == null)
                return;

            foreach (var kvp in StartingPerkTitles)
            {
                int perkCount = CustomUIManager.GetCountState(kvp.Key, 0);
                if (perkCount > 0)
                {
                    Perk perkAsset = CL_AssetManager.GetPerkAsset(kvp.Key, "");
                    if (perkAsset != null)
                    {
                        // A count of 3 makes three separate AddPerk calls of amount 1. Perks whose
                        // asset cannot be found are skipped without any message.
                        for (int c = 0; c < perkCount; c++)
                        {
                            player.AddPerk(perkAsset, 1, true);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Look up the prefab by name, clone its ItemData, and add it to the center inventory list.
        /// </summary>
        private static void GiveItem(string prefabName, int count = 1)
        {
            // Nothing is given when there is no inventory instance yet. A count of zero or less
            // runs no iterations.
            if (Inventory.instance == null)
                return;

            for (int i = 0; i < count; i++)
            {
                Item_Object itemObject = CL_AssetManager.GetItemObjectPrefab(prefabName);
                if (itemObject != null && itemObject.itemData != null)
                {
                    // Each added item is a separate GetClone result, rather than the prefab's own
                    // itemData object.
                    Inventory.instance.AddItemToInventoryCenter(itemObject.itemData.GetClone());
                }
            }
        }

        /// <summary>
        /// True only for levels whose region is one of the per-slot copies that FilterCampaign
        /// records in CampaignGenerationRegions.
        /// </summary>
        private static bool IsCampaignGenerationLevel(M_Level level)
        {
            return level != null && level.region != null && CampaignGenerationRegions.Contains(level.region);
        }

        /// <summary>
        /// Looks in the object cache first, then searches the base asset database by exact name,
        /// and returns null if neither finds the region. The copy is named by slot, so slot 3 gives
        /// "&lt;base&gt;_slot_3_CampaignRuntimeCopy", and the default slot gives "_slot_-1_".
        /// </summary>
        private static M_Region FilterCampaign(string name, int slot = -1)
        {
            M_Region baseRegion = GetCachedObject<M_Region>(name);
            if (baseRegion == null)
            {
                baseRegion = CL_AssetManager.GetBaseAssetDatabase().regionAssets.Find(r =>
                    r != null && r.name == name);
            }
            if (baseRegion == null)
                return null;

            M_Region region = UnityEngine.Object.Instantiate(baseRegion);
            // The copy is registered and recorded before the empty-group check below, so this
            // still happens when the method later returns null.
            RegisterGeneratedRegion(region);
            CampaignGenerationRegions.Add(region);
            region.name = baseRegion.name + "_slot_" + slot + "_CampaignRuntimeCopy";
            region.subregionGroups = new List<M_Region.SubregionGroup>();

            // One map per region copy ensures a subregion reached through groups, holders and
            // transitions is copied only once, so all of them point to the same clone.
            Dictionary<M_Subregion, M_Subregion> clonedSubregions = new Dictionary<M_Subregion, M_Subregion>();
            // A base with no subregion groups returns a copy holding only start and transition
            // holders; that copy is not added to the asset database.
            if (baseRegion.subregionGroups == null)
            {
                region.startLevelReferences = CloneCampaignHolders(baseRegion.startLevelReferences, region, null, clonedSubregions, slot);
                region.transitionLevels = CloneCampaignTransitions(baseRegion.transitionLevels, region, clonedSubregions, slot);
                return region;
            }

            foreach (M_Region.SubregionGroup group in baseRegion.subregionGroups)
            {
                if (group == null || group.subregions == null)
                    continue;

                M_Region.SubregionGroup groupClone = new M_Region.SubregionGroup
                {
                    name = group.name,
                    subregions = new List<M_Subregion>()
                };

                foreach (M_Subregion subregion in group.subregions)
                {
                    if (subregion == null)
                        continue;
                    // Disabled subregions are left out of the group copy, and a group left empty
                    // is dropped.
                    if (IsCampaignSubregionDisabled(subregion, slot))
                        continue;

                    groupClone.subregions.Add(CloneCampaignSubregion(subregion, region, slot, clonedSubregions));
                }

                if (groupClone.subregions.Count > 0)
                    region.subregionGroups.Add(groupClone);
            }

            // Holders are cloned after the groups, so they reuse clones already in the map. A
            // holder whose subregion was disabled still gets a fresh clone, because
            // CloneCampaignSubregion does no disabled check.
            region.startLevelReferences = CloneCampaignHolders(baseRegion.startLevelReferences, region, null, clonedSubregions, slot);
            region.transitionLevels = CloneCampaignTransitions(baseRegion.transitionLevels, region, clonedSubregions, slot);

            WKAssetDatabase assetDatabase = CL_AssetManager.GetBaseAssetDatabase();
            // If every group ended up empty the copy is unusable and null is returned. Otherwise
            // the copy is added to the database once.
            if (region.subregionGroups.Count == 0)
                return null;
            if (!assetDatabase.regionAssets.Contains(region))
                assetDatabase.regionAssets.Add(region);
            return region;
        }

        /// <summary>
        /// Memoised through the shared map, and the clone is stored before its holders are filled.
        /// Difficulty, mass speed and space compression are multiplied by per-slot campaign floats
        /// keyed by the subregion's first matching key, for example
        /// "subregion_Shaft_difficulty_mult".
        /// </summary>
        private static M_Subregion CloneCampaignSubregion(M_Subregion original, M_Region region, int slot, Dictionary<M_Subregion, M_Subregion> clonedSubregions)
        {
            if (original == null)
                return null;

            if (clonedSubregions.TryGetValue(original, out M_Subregion cachedClone))
                return cachedClone;

            M_Subregion clone = UnityEngine.Object.Instantiate(original);
            RegisterGeneratedSubregion(clone);
            clone.name = original.name;
            clonedSubregions.Add(original, clone);
            string subregionKey = GetCampaignSubregionKey(original);
            clone.difficulty *= GetFloatStateForSlot("subregion_" + subregionKey + "_difficulty_mult", "campaign", slot);
            clone.massSpeedMult *= GetFloatStateForSlot("subregion_" + subregionKey + "_mass_mult", "campaign", slot);
            clone.spaceCompression *= GetFloatStateForSlot("subregion_" + subregionKey + "_space_mult", "campaign", slot);
            // Holders inside the subregion are re-pointed at the cloned subregion and the region
            // copy.
            clone.levelReferences = CloneCampaignHolders(original.levelReferences, region, clone);
            clone.startLevelReferences = CloneCampaignHolders(original.startLevelReferences, region, clone);
            clone.endLevelReferences = CloneCampaignHolders(original.endLevelReferences, region, clone);
            clone.levelGroups = new List<M_Subregion.LevelGroup>();

            if (original.levelGroups != null)
            {
                foreach (M_Subregion.LevelGroup group in original.levelGroups)
                {
                    if (group == null)
                        continue;

                    // Level groups are rebuilt with cloned holders, but endSubregion still refers
                    // to the subregion the original group named.
                    clone.levelGroups.Add(new M_Subregion.LevelGroup
                    {
                        name = group.name,
                        length = group.length,
                        endSubregion = group.endSubregion,
                        levelReferences = CloneCampaignHolders(group.levelReferences, region, clone)
                    });
                }
            }

            return clone;
        }

        /// <summary>
        /// A null list gives an empty list. Each transition is rebuilt with the same level list
        /// reference, its transition subregion cloned through the shared map, and its holders
        /// cloned for this region copy.
        /// </summary>
        private static List<M_Region.TransitionLevels> CloneCampaignTransitions(List<M_Region.TransitionLevels> transitions, M_Region region, Dictionary<M_Subregion, M_Subregion> clonedSubregions, int slot)
        {
            List<M_Region.TransitionLevels> clones = new List<M_Region.TransitionLevels>();
            if (transitions == null)
                return clones;

            foreach (M_Region.TransitionLevels transition in transitions)
            {
                if (transition == null)
                    continue;

                M_Region.TransitionLevels clone = new M_Region.TransitionLevels
                {
                    name = transition.name,
                    fromRegion = transition.fromRegion,
                    levels = transition.levels,
                    transitionRegion = transition.transitionRegion,
                    transitionSubRegion = CloneCampaignSubregion(transition.transitionSubRegion, region, slot, clonedSubregions),
                    useAllLevels = transition.useAllLevels,
                    levelReferences = CloneCampaignHolders(transition.levelReferences, region, null, clonedSubregions, slot)
                };
                clones.Add(clone);
            }

            return clones;
        }

        /// <summary>
        /// A subregion is disabled when any of its keys has the per-slot campaign toggle
        /// "subregion_&lt;key&gt;_disabled" set.
        /// </summary>
        private static bool IsCampaignSubregionDisabled(M_Subregion subregion, int slot)
        {
            List<string> keys = GetCampaignSubregionKeys(subregion);
            foreach (string key in keys.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                if (GetToggleStateForSlot("subregion_" + key + "_disabled", "campaign", slot))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Returns the first matching key in definition order, or "campaign" when nothing matches.
        /// </summary>
        private static string GetCampaignSubregionKey(M_Subregion subregion)
        {
            return GetCampaignSubregionKeys(subregion).FirstOrDefault() ?? "campaign";
        }

        /// <summary>
        /// A definition key matches when it appears, ignoring case, in either the asset name or the
        /// subregion name. Some campaign names add aliases, so "Haunted Pier" adds both "Pier" and
        /// "LostPier".
        /// </summary>
        private static List<string> GetCampaignSubregionKeys(M_Subregion subregion)
        {
            List<string> keys = new List<string>();
            foreach (string key in SubregionDefinitions.Keys)
            {
                if (string.IsNullOrEmpty(subregion.name) || !subregion.name.ContainsInsensitive(key))
                {
                    if (string.IsNullOrEmpty(subregion.subregionName) || !subregion.subregionName.ContainsInsensitive(key))
                        continue;
                }

                keys.Add(key);
            }

            string campaignSubregionName = subregion.name + " " + subregion.subregionName;
            if (campaignSubregionName.ContainsInsensitive("Service Shaft"))
                keys.Add("Shaft");
            if (campaignSubregionName.ContainsInsensitive("Haunted Pier"))
                keys.AddRange(new[] { "Pier", "LostPier" });
            if (campaignSubregionName.ContainsInsensitive("Delta Labs"))
                keys.AddRange(new[] { "Labs" });
            if (campaignSubregionName.ContainsInsensitive("Feeding Trough"))
                keys.Add("Trough");

            // Duplicates are removed ignoring case, keeping the first spelling found.
            return keys.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>
        /// Each non-null holder is copied by serialisation and pointed at the region copy. Its
        /// subregion is the given one; if none is given, its own subregion is cloned through the
        /// map when a map is supplied, and otherwise it is null. Generation pausing is cleared on
        /// every copy.
        /// </summary>
        private static List<M_Level.LevelAssetHolder> CloneCampaignHolders(List<M_Level.LevelAssetHolder> holders, M_Region region, M_Subregion subregion, Dictionary<M_Subregion, M_Subregion> clonedSubregions = null, int slot = -1)
        {
            List<M_Level.LevelAssetHolder> clones = new List<M_Level.LevelAssetHolder>();
            if (holders == null)
                return clones;

            foreach (M_Level.LevelAssetHolder holder in holders)
            {
                if (holder == null)
                    continue;

                M_Level.LevelAssetHolder clone = Unity.VisualScripting.Serialization.CloneViaSerialization(holder);
                clone.region = region;
                clone.subregion = subregion != null ? subregion : (clonedSubregions != null ? CloneCampaignSubregion(holder.subregion, region, slot, clonedSubregions) : null);
                clone.pauseGeneration = false;
                clones.Add(clone);
            }

            return clones;
        }

        /// <summary>
        /// Measures a subregion as the summed length of the levels it would generate. The result is
        /// cached under its name and sizing fields, so later subregions with identical fields reuse
        /// the first measured value.
        /// </summary>
        private static float GetGeneratedSubregionLength(M_Subregion subregion)
        {
            if (subregion == null)
                return 0f;

            string cacheKey = subregion.name + "|" +
                subregion.subregionName + "|" +
                subregion.useLevelCount + "|" +
                subregion.subregionMinLength + "|" +
                subregion.subregionMaxLength + "|" +
                subregion.subregionHeight;
            if (generatedSubregionLengthCache.TryGetValue(cacheKey, out float cachedLength))
                return cachedLength;

            // The global Unity random state is saved and restored in finally, so any random draws
            // made while picking levels leave the game's random sequence as it was.
            UnityEngine.Random.State previousRandomState = UnityEngine.Random.state;
            try
            {
                List<M_Level.LevelAssetHolder> levels = subregion.GetGenerationLevels();
                // A null level list returns zero without caching, so it is measured again next
                // time.
                if (levels == null)
                    return 0f;

                float length = 0f;
                foreach (M_Level.LevelAssetHolder level in levels)
                {
                    if (level != null)
                        length += level.length;
                }
                generatedSubregionLengthCache[cacheKey] = length;
                return length;
            }
            finally
            {
                UnityEngine.Random.state = previousRandomState;
            }
        }

        /// <summary>
        /// Group names containing Entry, Ending, Intro, Outro, "_To_" or " To ", in any case, count
        /// as boundary groups that balancing keeps unchanged.
        /// </summary>
        private static bool IsHabitationBoundaryGroup(string groupName)
        {
            if (string.IsNullOrEmpty(groupName))
                return false;
            return groupName.ContainsInsensitive("Entry") ||
                groupName.ContainsInsensitive("Ending") ||
                groupName.ContainsInsensitive("Intro") ||
                groupName.ContainsInsensitive("Outro") ||
                groupName.ContainsInsensitive("_To_") ||
                groupName.ContainsInsensitive(" To ");
        }

        /// <summary>
        /// Finds the longest single holder across level groups, start references and end
        /// references; the subregion's plain levelReferences list is not checked.
        /// </summary>
        private static float GetLargestGeneratedLevelLength(M_Subregion subregion)
        {
            if (subregion == null)
                return 0f;

            float largest = 0f;
            if (subregion.levelGroups != null)
            {
                foreach (M_Subregion.LevelGroup group in subregion.levelGroups)
                {
                    if (group == null || group.levelReferences == null)
                        continue;
                    foreach (M_Level.LevelAssetHolder holder in group.levelReferences)
                    {
                        if (holder != null)
                            largest = Mathf.Max(largest, holder.length);
                    }
                }
            }
            if (subregion.startLevelReferences != null)
            {
                foreach (M_Level.LevelAssetHolder holder in subregion.startLevelReferences)
                {
                    if (holder != null)
                        largest = Mathf.Max(largest, holder.length);
                }
            }
            if (subregion.endLevelReferences != null)
            {
                foreach (M_Level.LevelAssetHolder holder in subregion.endLevelReferences)
                {
                    if (holder != null)
                        largest = Mathf.Max(largest, holder.length);
                }
            }
            return largest;
        }

        /// <summary>
        /// Without shortening, the group reuses the original subregion objects. With shortening,
        /// each subregion is copied, switched to height-based sizing, and added to the database. A
        /// copy target of 60 with a largest level of 20 gives height 40.
        /// </summary>
        private static M_Region.SubregionGroup CloneBalancedHabitationGroup(M_Region.SubregionGroup source, float generatedLength, float largestLevelLength, bool shorten)
        {
            M_Region.SubregionGroup group = new M_Region.SubregionGroup();
            group.name = source.name;
            group.subregions = new List<M_Subregion>();

            foreach (M_Subregion entry in source.subregions)
            {
                if (entry == null)
                    continue;

                if (!shorten)
                {
                    group.subregions.Add(entry);
                    continue;
                }

                M_Subregion clone = UnityEngine.Object.Instantiate(entry);
                RegisterGeneratedSubregion(clone);
                clone.name = entry.name;
                if (shorten)
                {
                    clone.useLevelCount = false;
                    clone.subregionHeight = Mathf.Max(0f, generatedLength - largestLevelLength);
                }
                group.subregions.Add(clone);

                WKAssetDatabase database = CL_AssetManager.GetBaseAssetDatabase();
                if (!database.subRegionAssets.Contains(clone))
                    database.subRegionAssets.Add(clone);
            }

            return group;
        }

        /// <summary>
        /// Keeps boundary groups in place and spreads the rest of the requested length evenly over
        /// the other groups in whole multiples of their largest level. For a request of 300 with 60
        /// of boundary, 240 remains, so each of two groups targets 120. With a largest level of 25
        /// that floors to 100.
        /// </summary>
        private static void BalanceHabitationSubregions(M_Region region, float requestedLength)
        {
            if (region == null || region.subregionGroups == null || region.subregionGroups.Count == 0)
                return;

            List<M_Region.SubregionGroup> boundaryGroups = region.subregionGroups
                .Where(group => group != null && IsHabitationBoundaryGroup(group.name))
                .ToList();
            List<M_Region.SubregionGroup> realGroups = region.subregionGroups
                .Where(group => group != null && !IsHabitationBoundaryGroup(group.name) && group.subregions != null && group.subregions.Count > 0)
                .ToList();

            float boundaryLength = 0f;
            foreach (M_Region.SubregionGroup group in boundaryGroups)
            {
                foreach (M_Subregion subregion in group.subregions)
                    boundaryLength += GetGeneratedSubregionLength(subregion);
            }

            float remaining = Mathf.Max(0f, requestedLength - boundaryLength);
            float targetPerRealGroup = realGroups.Count > 0 ? remaining / realGroups.Count : 0f;
            float allocated = 0f;
            List<M_Region.SubregionGroup> balancedGroups = new List<M_Region.SubregionGroup>();

            foreach (M_Region.SubregionGroup group in region.subregionGroups)
            {
                if (group == null)
                    continue;
                if (IsHabitationBoundaryGroup(group.name))
                {
                    balancedGroups.Add(group);
                    continue;
                }
                if (group.subregions == null || group.subregions.Count == 0)
                    continue;

                float templateLength = 0f;
                float largestLevelLength = 0f;
                foreach (M_Subregion subregion in group.subregions)
                {
                    templateLength += GetGeneratedSubregionLength(subregion);
                    largestLevelLength = Mathf.Max(largestLevelLength, GetLargestGeneratedLevelLength(subregion));
                }
                // Groups with no measurable length or no level length are dropped from the
                // balanced result rather than kept.
                if (templateLength <= 0f)
                {
                    continue;
                }

                if (largestLevelLength <= 0f)
                    continue;

                float groupTargetLevels = Mathf.Floor(targetPerRealGroup / largestLevelLength) * largestLevelLength;
                float remainingGroupTarget = groupTargetLevels;
                int copies = 0;
                // For a template length of 70 toward that 100: the first copy is floored to 50 and
                // shortened, leaving 50, and the second copy is 50 and shortened too. A template
                // of exactly 75 would be used unshortened.
                while (remainingGroupTarget >= largestLevelLength)
                {
                    float copyTarget = Mathf.Min(templateLength, remainingGroupTarget);
                    copyTarget = Mathf.Floor(copyTarget / largestLevelLength) * largestLevelLength;
                    if (copyTarget < largestLevelLength)
                        break;
                    balancedGroups.Add(CloneBalancedHabitationGroup(group, copyTarget, largestLevelLength, copyTarget < templateLength));
                    allocated += copyTarget;
                    remainingGroupTarget -= copyTarget;
                    copies++;
                }
                Debug.Log("[Endless] Balanced Habitation " + group.name + " copies: " + copies + " allocated length: " + groupTargetLevels);
            }

            // The region's height becomes the boundary length plus all allocated copies, and
            // explicit region height is turned off.
            region.subregionGroups = balancedGroups;
            region.regionHeight = boundaryLength + allocated;
            region.useRegionHeight = false;
            Debug.Log("[Endless] Balanced Habitation length: " + region.regionHeight + " requested: " + requestedLength + " remainder: " + Mathf.Max(0f, requestedLength - region.regionHeight));
        }

        /// <summary>
        /// True only when filtering is requested and the holder's level name contains "inter" in
        /// any case, which matches any name with that substring, not only interludes.
        /// </summary>
        private static bool IsDuctInterlude(M_Level.LevelAssetHolder holder, bool filterDuctInterludes)
        {
            if (!filterDuctInterludes || holder == null)
                return false;

            M_Level level = holder.GetLevel();
            string levelName = level != null ? level.levelName : string.Empty;
            return !string.IsNullOrEmpty(levelName) && levelName.IndexOf("inter", StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}
