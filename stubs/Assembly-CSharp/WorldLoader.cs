// Stand-in for the game's world loader: the branches of levels it has spawned.
using System.Collections.Generic;
using UnityEngine;

public class WorldLoader : MonoBehaviour
{
    public static WorldLoader instance;
    public BranchInfo currentBranch;
    public List<BranchInfo> branchTracker = new List<BranchInfo>();

    void Awake()
    {
        instance = this;
    }

    /// <summary>The transform the current level's spawned objects go under: the loader's own, or none without a loader.</summary>
    public static Transform GetCurrentLevelParentRoot() => instance == null ? null : instance.transform;

    public class BranchInfo
    {
        public List<LevelInfo> levelTracker = new List<LevelInfo>();
    }

    public class LevelInfo
    {
        readonly M_Level level;

        public LevelInfo(M_Level level)
        {
            this.level = level;
        }

        public M_Level GetLevel() => level;
    }
}
