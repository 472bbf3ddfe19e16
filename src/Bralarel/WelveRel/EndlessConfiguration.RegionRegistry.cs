/*
 * Builds a runtime region asset from custom level names and subregion key/label pairs, then adds
 * it to the base asset database and a name-keyed cache. It also records region, breakroom and
 * transition definitions by name. BuildRegionFromRegistry makes one subregion per pair and fills
 * it with the levels whose asset names contain that pair's key. Subregions and regions that end up
 * empty are destroyed. RegisterCustomRegion fills the cache that TryGetRegisteredCustomRegion
 * reads, and the reader evicts entries whose region is gone.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Bralarel.WelveRel
{
    public static partial class EndlessConfiguration
    {
        public static M_Region BuildRegionFromRegistry(string regionName, string[] customLevelAssetNames, KeyValuePair<string, string>[] subregionPairs, bool random = false)
        {
            M_Region region = ScriptableObject.CreateInstance<M_Region>();
            region.name = regionName;
            region.regionName = regionName;
            region.introText = regionName;
            region.subregionGroups = new List<M_Region.SubregionGroup>();
            region.useRegionHeight = true;
            // A fixed height is used in consecutive mode. Random mode starts at -1 and adds one
            // per loaded level, so three levels give a height of 2.
            region.regionHeight = 0.1f;

            if (random)
            {
                region.regionHeight = -1f;
            }
            region.regionOrder = M_Region.RegionOrder.Consecutive;
            if (random)
            {
                region.regionOrder = M_Region.RegionOrder.Random;
            }
            WKAssetDatabase database = CL_AssetManager.GetBaseAssetDatabase();
            foreach (var pair in subregionPairs)
            {
                M_Region.SubregionGroup subregionGroup = new M_Region.SubregionGroup();
                subregionGroup.name = regionName + "_" + pair.Key + "_Group";
                subregionGroup.subregions = new List<M_Subregion>();

                M_Subregion subregion = ScriptableObject.CreateInstance<M_Subregion>();
                subregion.name = regionName + "_" + pair.Key;
                subregion.subregionName = pair.Value;
                subregion.introText = pair.Value;
                subregion.levelGroups = new List<M_Subregion.LevelGroup>();
                subregion.subregionOrder = M_Subregion.SubregionOrder.Consecutive;
                // Starts at zero and counts only levels that actually load, so it ends equal to
                // the number of level groups added.
                subregion.subregionHeight = 0;
                subregion.useLevelCount = true;
                foreach (string assetName in customLevelAssetNames)
                {
                    // This is a plain substring test, so a level can land in more than one
                    // subregion. For example, key "A" matches both "A1" and "BA".
                    if (assetName.Contains(pair.Key))
                    {
                        M_Level customLevel = CustomLevelRegistry.Load(assetName);
                        // Levels that fail to load are skipped silently and do not affect any
                        // height.
                        if (customLevel != null)
                        {
                            customLevel.pauseGeneration = false;
                            // Points the level back at the new region so it resolves to this
                            // generated region rather than any prior owner.
                            customLevel.region = region;
                            customLevel.lastLevel = false;
                            subregion.subregionHeight++;
                            if (random)
                            {
                                region.regionHeight++;
                            }
                            M_Level.LevelAssetHolder levelAssetHolder = M_Level.LevelAssetHolder.GetNewHolderFromLevel(customLevel);
                            levelAssetHolder.region = region;
                            levelAssetHolder.subregion = subregion;
                            levelAssetHolder.length = 1;
                            // Each level becomes its own group of length 1, in the order of
                            // customLevelAssetNames.
                            M_Subregion.LevelGroup levelGroup = new M_Subregion.LevelGroup();
                            levelGroup.name = assetName;
                            levelGroup.length = 1;
                            levelGroup.levelReferences = new List<M_Level.LevelAssetHolder> { levelAssetHolder };
                            subregion.levelGroups.Add(levelGroup);
                        }
                    }
                }
                // Only subregions with at least one level are added to the database and the
                // region; otherwise the instance is destroyed so it is not left orphaned.
                if (subregion.levelGroups.Count > 0)
                {
                    if (!database.subRegionAssets.Contains(subregion)) database.subRegionAssets.Add(subregion);
                    subregionGroup.subregions.Add(subregion);
                    region.subregionGroups.Add(subregionGroup);
                }
                else UnityEngine.Object.Destroy(subregion);
            }

            // Returns null when no pair matched any level, so callers must handle a missing
            // region.
            if (region.subregionGroups.Count == 0)
            {
                UnityEngine.Object.Destroy(region);
                return null;
            }
            else
            {
                if (!database.regionAssets.Contains(region)) database.regionAssets.Add(region);
                RegisterCustomRegion(regionName, region);
                return region;
            }
        }

        private static bool UseDefaultTransitionsAndBreakrooms =>
            CustomUIManager.GetToggleState("use_default_transitions_and_breakrooms");

        /// <summary>
        /// A later call with the same name replaces the definition but keeps its original position
        /// in RegionOrder. Transitions are keyed by the (source, target) pair, so re-registering a
        /// pair overwrites its asset.
        /// </summary>
        private static void RegisterRegion(string name, string regionAsset, string breakroomAsset = "", params (string targetRegion, string transitionAsset)[] transitions)
        {
            RegionDefinitions[name] = new RegionDefinition
            {
                RegionAsset = regionAsset,
                BreakroomAsset = breakroomAsset
            };

            if (!RegionOrder.Contains(name))
            {
                RegionOrder.Add(name);
            }

            foreach (var transition in transitions)
            {
                TransitionDefinitions[(name, transition.targetRegion)] = transition.transitionAsset;
            }
        }

        private static void RegisterCustomRegion(string name, M_Region region)
        {
            // Empty names and null regions are ignored rather than cached.
            if (string.IsNullOrEmpty(name) || region == null)
            {
                return;
            }

            registeredCustomRegions[name] = region;
        }

        private static bool TryGetRegisteredCustomRegion(string name, out M_Region region)
        {
            // Unity's overloaded null check also treats destroyed objects as null. Stale entries
            // are therefore removed here, and Remove does nothing for absent names.
            if (registeredCustomRegions.TryGetValue(name, out region) && region != null)
            {
                return true;
            }

            registeredCustomRegions.Remove(name);
            region = null;
            return false;
        }
    }
}
