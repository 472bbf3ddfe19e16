using System.Collections.Generic;
using UnityEngine;

namespace Bralarel.WelveRel;

/// <summary>
/// One persistent runner keeps the number of Cimim near the player at the level's target.
/// </summary>
public sealed class CimimPopulationManager : MonoBehaviour
{
    private static CimimPopulationManager instance;
    private readonly List<Cimim> cimim = new List<Cimim>();
    private M_Level currentLevel;
    private float nextPopulationCheck;

    public static CimimPopulationManager GetOrCreate()
    {
        if (instance != null) return instance;
        var runner = new GameObject("CimimPopulationManager");
        // Kept across scene loads, so spawned creatures stay tracked.
        DontDestroyOnLoad(runner);
        instance = runner.AddComponent<CimimPopulationManager>();
        return instance;
    }

    public void SetCurrentLevel(M_Level level)
    {
        currentLevel = level;
        RefreshPopulation();
    }

    private void Update()
    {
        // Rechecks at most every 0.5 seconds; the loader's current level wins over the entered one.
        if (Time.time < nextPopulationCheck) return;
        nextPopulationCheck = Time.time + 0.5f;
        if (WorldLoader.instance != null && WorldLoader.instance.GetCurrentLevel() != null && WorldLoader.instance.GetCurrentLevel().GetLevel() != null)
            currentLevel = WorldLoader.instance.GetCurrentLevel().GetLevel();
        RefreshPopulation();
    }

    private void RefreshPopulation()
    {
        var player = ENT_Player.GetPlayer();
        var target = EndlessConfiguration.GetCimimPopulationForLevel(currentLevel);
        // Inactive entries, or any more than 100 units from the player, are destroyed and removed.
        for (var i = cimim.Count - 1; i >= 0; i--)
        {
            var item = cimim[i];
            if (item == null || !item.gameObject.activeInHierarchy || player != null && Vector3.Distance(item.transform.position, player.transform.position) > 100f)
            {
                if (item != null) Destroy(item.gameObject);
                cimim.RemoveAt(i);
            }
        }
        // The newest are kept; the oldest over the target are removed, with or without a player.
        while (cimim.Count > Mathf.Max(0, target))
        {
            Destroy(cimim[0].gameObject);
            cimim.RemoveAt(0);
        }
        if (player == null || currentLevel == null || !currentLevel.gameObject.activeInHierarchy) return;
        // Each new Cimim heads for the exits of the levels ahead (no destination of its own).
        while (cimim.Count < target)
        {
            var position = UnseenPopulationManager.GetEntranceSpawnPosition(currentLevel);
            // None is spawned over 100 units from the player, where the next check would remove it.
            if (Vector3.Distance(position, player.transform.position) > 100f) return;
            cimim.Add(Cimim.Spawn(position, currentLevel, false, null));
        }
    }
}
