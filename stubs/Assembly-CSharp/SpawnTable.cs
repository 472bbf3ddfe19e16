// Stand-in for the game's spawn table: the settings a level spawns with.
using System;

public class SpawnTable
{
    [Serializable]
    public class SpawnSettings
    {
        public float spawnChance;
    }
}
