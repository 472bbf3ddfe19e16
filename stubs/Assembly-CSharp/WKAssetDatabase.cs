// Stand-in for the game's asset database (items, entities, perks, gamemodes, regions).
using System.Collections.Generic;
using UnityEngine;

public class WKAssetDatabase : ScriptableObject
{
    public List<GameObject> itemPrefabs = new List<GameObject>();
}
