// Stand-in for the game's subregion asset (a run of levels inside a region).
using System;
using System.Collections.Generic;
using UnityEngine;

public class M_Subregion : ScriptableObject
{
    public enum SubregionOrder { Constrained_Inside_Region, NoConstraints, Consecutive, Sequential }

    public string subregionName;
    public string introText;
    public float difficulty = 1f;
    public float massSpeedMult = 1f;
    public float spaceCompression = 1f;
    public List<M_Level.LevelAssetHolder> levelReferences = new List<M_Level.LevelAssetHolder>();
    public List<M_Level.LevelAssetHolder> startLevelReferences = new List<M_Level.LevelAssetHolder>();
    public List<M_Level.LevelAssetHolder> endLevelReferences = new List<M_Level.LevelAssetHolder>();
    public List<LevelGroup> levelGroups = new List<LevelGroup>();
    public SubregionOrder subregionOrder;
    public bool useLevelCount;
    public int subregionMinLength;
    public int subregionMaxLength;
    public float subregionHeight;

    /// <summary>The levels the subregion generates: its start levels, each group's levels, then its end levels.</summary>
    public List<M_Level.LevelAssetHolder> GetGenerationLevels()
    {
        var levels = new List<M_Level.LevelAssetHolder>(startLevelReferences);
        foreach (LevelGroup group in levelGroups) levels.AddRange(group.levelReferences);
        levels.AddRange(levelReferences);
        levels.AddRange(endLevelReferences);
        return levels;
    }

    [Serializable]
    public class LevelGroup
    {
        public string name;
        public int length;
        public bool endSubregion;
        public List<M_Level.LevelAssetHolder> levelReferences = new List<M_Level.LevelAssetHolder>();
    }
}
