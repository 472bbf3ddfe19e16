// Stand-in for the game's level (a room of a region, with its entrance and exit).
using UnityEngine;

public class M_Level : MonoBehaviour
{
    public string levelName;
    public Transform levelEntrance;
    public Transform levelExit;

    public Transform GetLevelEntrance() => levelEntrance;
    public Transform GetLevelExit() => levelExit;

    /// <summary>The game readies a spawned level of region r here; the plug-in's patches run around it.</summary>
    public void OnSpawn(M_Region r)
    {
    }
}
