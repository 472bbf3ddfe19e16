// Stand-in for the game's asset database (items, entities, perks, gamemodes, regions).
using System.Collections.Generic;
using UnityEngine;

public class WKAssetDatabase : ScriptableObject
{
    public string id;
    public List<Perk> perkAssets = new List<Perk>();
    public List<GameObject> itemPrefabs = new List<GameObject>();
    public List<GameObject> entityPrefabs = new List<GameObject>();
}
