// Stand-in for the game's level (a room of a region, with its entrance and exit).
using System;
using UnityEngine;

public class M_Level : MonoBehaviour
{
    public string levelName;
    public Transform levelEntrance;
    public Transform levelExit;
    public Transform spawnPosition;
    public M_Region region;
    public M_Subregion subRegion;
    public bool loadAdjacent;
    public bool pauseGeneration;
    public bool isLODGap;
    public bool lastLevel;
    public bool canFlip = true;
    public bool customBounds;
    public Bounds levelBounds;
    public bool showInLevelList;
    public bool allowEvents;
    public SpawnTable.SpawnSettings spawnSettings;
    public GameObject lodAsset;
    [SerializeField] Bounds currentBoundsLocal;

    public Transform GetLevelEntrance() => levelEntrance;
    public Transform GetLevelExit() => levelExit;
    public Transform GetSpawnPositionTransform() => spawnPosition != null ? spawnPosition : levelEntrance;
    public Vector3 GetSpawnPosition() => GetSpawnPositionTransform() != null ? GetSpawnPositionTransform().position : transform.position;

    /// <summary>How far the level climbs: from its entrance up to its exit.</summary>
    public float GetLength() => levelEntrance == null || levelExit == null ? 0f : levelExit.position.y - levelEntrance.position.y;

    public Bounds GetLocalBounds() => currentBoundsLocal;

    /// <summary>The level's box: its set bounds when it has custom ones.</summary>
    public void CalculateBounds()
    {
        if (customBounds) currentBoundsLocal = levelBounds;
    }

    /// <summary>Lets the world go on generating past this level.</summary>
    public void ContinueGeneration() => pauseGeneration = false;

    /// <summary>Makes this the current level of the loader's current branch.</summary>
    public void SetAsCurrentLevel()
    {
        WorldLoader.BranchInfo branch = WorldLoader.instance == null ? null : WorldLoader.instance.currentBranch;
        WorldLoader.LevelInfo info = branch?.levelTracker.Find(l => l.GetLevel() == this);
        if (info != null) branch.currentLevel = info;
    }

    /// <summary>The game readies a spawned level of region r here; the plug-in's patches run around it.</summary>
    public void OnSpawn(M_Region r)
    {
    }

    /// <summary>The game turns the level on as the world reaches it; the plug-in's patches run around it.</summary>
    public void OnLevelActivate()
    {
    }

    /// <summary>The player enters the level; the plug-in's patches run around it.</summary>
    public void OnEnter()
    {
    }

    /// <summary>A level of a region's list, as the world generator keeps it.</summary>
    [Serializable]
    public class LevelAssetHolder
    {
        public string id;
        public M_Level level;
        public M_Region region;
        public M_Subregion subregion;
        public bool pauseGeneration;
        public float length;

        public M_Level GetLevel() => level;

        public static LevelAssetHolder GetNewHolderFromLevel(M_Level level) => new LevelAssetHolder
        {
            id = level.name,
            level = level,
            region = level.region,
            subregion = level.subRegion,
            pauseGeneration = level.pauseGeneration,
            length = level.GetLength()
        };
    }
}
