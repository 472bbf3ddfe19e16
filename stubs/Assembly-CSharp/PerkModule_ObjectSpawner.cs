// Stand-in for the game's perk module that spawns an object near the player every so often.
using System;
using UnityEngine;

[Serializable]
public class PerkModule_ObjectSpawner : PerkModule
{
    public GameObject spawnObject;
    /// <summary>Seconds between spawns.</summary>
    public float spawnFrequency;
    [NonSerialized] float timer;

    /// <summary>Every spawnFrequency seconds a copy of spawnObject appears at the player.</summary>
    public override void Update()
    {
        timer += Time.deltaTime;
        if (timer < spawnFrequency || ENT_Player.GetPlayer() == null) return;
        timer = 0f;
        UnityEngine.Object.Instantiate(spawnObject, ENT_Player.GetPlayer().transform.position, Quaternion.identity).SetActive(true);
    }
}
