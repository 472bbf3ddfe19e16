// Stand-in for the game's region asset (the levels a stretch of the world is made of).
using System;
using System.Collections.Generic;
using UnityEngine;

public class M_Region : ScriptableObject
{
    public enum RegionOrder { Priority, Consecutive, Random }

    public string regionName;
    public string introText;
    public List<SubregionGroup> subregionGroups = new List<SubregionGroup>();
    public List<M_Level.LevelAssetHolder> startLevelReferences = new List<M_Level.LevelAssetHolder>();
    public List<TransitionLevels> transitionLevels = new List<TransitionLevels>();
    public M_Region nextRegion;
    public bool useRegionHeight;
    public float regionHeight;
    public bool forceStartLevel;
    public RegionOrder regionOrder;

    /// <summary>The levels the world generates for this region next: its subregions' levels in order.</summary>
    public List<M_Level.LevelAssetHolder> GetLevels(M_Region lastRegion)
    {
        var levels = new List<M_Level.LevelAssetHolder>();
        foreach (SubregionGroup group in subregionGroups)
            foreach (M_Subregion subregion in group.subregions)
                if (subregion != null) levels.AddRange(subregion.GetGenerationLevels());
        return levels;
    }

    [Serializable]
    public class SubregionGroup
    {
        public string name;
        public List<M_Subregion> subregions = new List<M_Subregion>();
    }

    [Serializable]
    public class TransitionLevels
    {
        public string name;
        public M_Region fromRegion;
        public List<M_Level> levels = new List<M_Level>();
        public M_Region transitionRegion;
        public M_Subregion transitionSubRegion;
        public bool useAllLevels;
        public List<M_Level.LevelAssetHolder> levelReferences = new List<M_Level.LevelAssetHolder>();
    }
}
