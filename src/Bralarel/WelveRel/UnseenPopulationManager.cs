/*
 * Keeps counts of hostile and helpful Unseen near the player in line with targets for the current
 * level. A single manager lives on a GameObject kept across scene loads. Every half second it
 * takes the current level from the world loader and refreshes, and SetCurrentLevel refreshes at
 * once. A refresh removes entries that are gone, inactive or over 100 units from the player, trims
 * each kind to its target and spawns new ones near the level's entrance.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Bralarel.WelveRel;

public sealed class UnseenPopulationManager : MonoBehaviour
{
    private static UnseenPopulationManager instance;
    private readonly List<Unseen> unseen = new List<Unseen>();
    private M_Level currentLevel;
    private float nextPopulationCheck;

    /// <summary>
    /// A destroyed instance compares equal to null under Unity's operator, so a fresh manager is
    /// created in that case.
    /// </summary>
    public static UnseenPopulationManager GetOrCreate()
    {
        if (instance != null) return instance;
        var runner = new GameObject("UnseenPopulationManager");
        DontDestroyOnLoad(runner);
        instance = runner.AddComponent<UnseenPopulationManager>();
        return instance;
    }

    public void SetCurrentLevel(M_Level level)
    {
        currentLevel = level;
        RefreshPopulation();
    }

    private void Update()
    {
        if (Time.time < nextPopulationCheck) return;
        nextPopulationCheck = Time.time + 0.5f;
        if (WorldLoader.instance != null && WorldLoader.instance.GetCurrentLevel() != null && WorldLoader.instance.GetCurrentLevel().GetLevel() != null)
            currentLevel = WorldLoader.instance.GetCurrentLevel().GetLevel();
        RefreshPopulation();
    }

    private void RefreshPopulation()
    {
        var player = ENT_Player.GetPlayer();
        EndlessConfiguration.GetUnseenPopulationForLevel(currentLevel, out var targetHostile, out var targetHelpful);
        for (var i = unseen.Count - 1; i >= 0; i--)
        {
            var item = unseen[i];
            if (item == null || !item.gameObject.activeInHierarchy || player != null && Vector3.Distance(item.transform.position, player.transform.position) > 100f)
            {
                if (item != null) Destroy(item.gameObject);
                unseen.RemoveAt(i);
            }
        }
        TrimPopulation(false, targetHostile);
        TrimPopulation(true, targetHelpful);
        // Trimming runs even with no player or an inactive level, but spawning needs both.
        if (player == null || currentLevel == null || !currentLevel.gameObject.activeInHierarchy) return;
        SpawnPopulation(false, targetHostile);
        SpawnPopulation(true, targetHelpful);
    }

    /// <summary>
    /// Walks from the end, so the newest entries of the kind are kept. With 5 hostile and a target
    /// of 2, the two last added stay and the three oldest are destroyed. A target of zero or less
    /// removes them all.
    /// </summary>
    private void TrimPopulation(bool helpful, int target)
    {
        var kept = 0;
        for (var i = unseen.Count - 1; i >= 0; i--)
        {
            var item = unseen[i];
            if (item == null || item.IsHelpful != helpful) continue;
            kept++;
            if (kept <= target) continue;
            Destroy(item.gameObject);
            unseen.RemoveAt(i);
        }
    }

    private void SpawnPopulation(bool helpful, int target)
    {
        var count = 0;
        for (var i = 0; i < unseen.Count; i++) if (unseen[i] != null && unseen[i].IsHelpful == helpful) count++;
        while (count < target)
        {
            var position = GetEntranceSpawnPosition(currentLevel);
            // None is spawned over 100 units from the player, where the next check would remove it.
            if (Vector3.Distance(position, ENT_Player.GetPlayer().transform.position) > 100f) return;
            unseen.Add(Unseen.Spawn(position, currentLevel, helpful));
            count++;
        }
    }

    internal static Vector3 GetEntranceSpawnPosition(M_Level level)
    {
        var entrance = level.GetLevelEntrance();
        var forward = entrance != null ? entrance.forward : Vector3.forward;
        var right = entrance != null ? entrance.right : Vector3.right;
        var origin = entrance != null ? entrance.position : level.transform.position;
        // The point lies 4 to 10 units ahead of the entrance, up to 4 to either side and 2 to 5
        // above. Without an entrance, the level's origin and the world axes are used.
        return origin + forward * Random.Range(4f, 10f) + right * Random.Range(-4f, 4f) + Vector3.up * Random.Range(2f, 5f);
    }
}
