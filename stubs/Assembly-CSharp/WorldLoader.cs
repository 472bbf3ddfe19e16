// Stand-in for the game's world loader: the branches of levels it has spawned, which of them are loaded, and their
// unloading. The world generation itself is the game's: the host spawns the levels and tracks them here.
using System.Collections.Generic;
using UnityEngine;

public class WorldLoader : MonoBehaviour
{
    public static WorldLoader instance;
    /// <summary>Whether the world has finished loading.</summary>
    public static bool isLoaded;
    public BranchInfo currentBranch;
    public List<BranchInfo> branchTracker = new List<BranchInfo>();

    void Awake()
    {
        instance = this;
    }

    /// <summary>The transform the current level's spawned objects go under: the loader's own, or none without a loader.</summary>
    public static Transform GetCurrentLevelParentRoot() => instance == null ? null : instance.transform;

    /// <summary>The game builds the world for the current gamemode here; the plug-in's patches run around it.</summary>
    public void Initialize()
    {
        isLoaded = true;
    }

    public BranchInfo GetCurrentBranch() => currentBranch;
    public BranchInfo GetBranchOfLevel(M_Level level) => branchTracker.Find(b => b.levelTracker.Exists(l => l.GetLevel() == level));

    /// <summary>The game generates the branch's next levels from the parameters here; the plug-in's patches run around it.</summary>
    public void GenerateLevels(BranchInfo branch, ref GenerationParameters genParams)
    {
    }

    /// <summary>Only the branch with this id stays tracked.</summary>
    public void DeleteOtherBranches(int id) => branchTracker.RemoveAll(b => b.id != id);
    public LevelInfo GetCurrentLevel() => currentBranch?.currentLevel;

    /// <summary>Each frame the levels of the current branch are checked for loading.</summary>
    void Update()
    {
        if (currentBranch == null) return;
        foreach (LevelInfo level in currentBranch.levelTracker.ToArray()) CheckLevelLoad(level);

        // A tracked level is loaded and shown.
        static bool CheckLevelLoad(LevelInfo info)
        {
            M_Level level = info.GetLevel();
            if (level == null) return false;
            info.loaded = true;
            level.gameObject.SetActive(true);
            return true;
        }
    }

    /// <summary>The tracked level of the current branch whose box holds the position, else the nearest to it.</summary>
    public static LevelInfo GetClosestLevelToPosition(Vector3 position)
    {
        LevelInfo closest = null;
        float best = float.PositiveInfinity;
        foreach (LevelInfo info in instance?.currentBranch?.levelTracker ?? new List<LevelInfo>())
        {
            M_Level level = info.GetLevel();
            if (level == null) continue;
            float distance = level.GetLocalBounds().SqrDistance(level.transform.InverseTransformPoint(position));
            if (distance < best) { best = distance; closest = info; }
        }
        return closest;
    }

    /// <summary>Destroys the level objects of the current branch from start up to (not including) end.</summary>
    public void UnloadLevelRange(int start, int end)
    {
        List<LevelInfo> levels = currentBranch.levelTracker;
        for (int i = Mathf.Max(0, start); i < end && i < levels.Count; i++) levels[i].DestroyLevelObject();
    }

    /// <summary>Unloads the levels before the current one, keeping the given number of them.</summary>
    public void UnloadPreviousLevels(int keep)
    {
        if (currentBranch?.currentLevel == null) return;
        UnloadLevelRange(0, currentBranch.levelTracker.IndexOf(currentBranch.currentLevel) - keep);
    }

    public class BranchInfo
    {
        public int id;
        public List<LevelInfo> levelTracker = new List<LevelInfo>();
        public LevelInfo parentLevel;
        public LevelInfo currentLevel;

        public List<LevelId> GetLevelIds() => levelTracker.ConvertAll(l => l.levelID);

        /// <summary>The ids of the tracked levels after this level, in order.</summary>
        public List<LevelId> GetLevelIdsAfterLevel(M_Level level)
        {
            int index = levelTracker.FindIndex(l => l.GetLevel() == level);
            return index < 0 ? new List<LevelId>() : levelTracker.GetRange(index + 1, levelTracker.Count - index - 1).ConvertAll(l => l.levelID);
        }

        public class LevelId
        {
        }
    }

    public class LevelInfo
    {
        readonly M_Level level;
        public BranchInfo branch;
        public BranchInfo.LevelId levelID = new BranchInfo.LevelId();
        public bool loaded;
        public bool adjacent;

        public LevelInfo(M_Level level, BranchInfo branch = null)
        {
            this.level = level;
            this.branch = branch;
        }

        public M_Level GetLevel() => level;

        /// <summary>The level's object is destroyed and the level counts as unloaded.</summary>
        public void DestroyLevelObject()
        {
            if (level != null) Destroy(level.gameObject);
            loaded = false;
        }
    }

    /// <summary>What the next generation starts from: the gamemode generating and the regions around it.</summary>
    public class GenerationParameters
    {
        public M_Gamemode generator;
        public M_Region lastRegion;
        public M_Region startRegion;
        public bool forceResetGeneratorToGamemode;
    }

    /// <summary>The skies the levels bring with them.</summary>
    public static class SkyboxManager
    {
        public static void UnloadSkyboxes()
        {
        }
    }
}
