// Stand-in for the game's asset database (items, entities, perks, gamemodes, regions).
using System.Collections.Generic;
using UnityEngine;

public class WKAssetDatabase : ScriptableObject
{
    public string id;
    public List<Perk> perkAssets = new List<Perk>();
    public List<GameObject> itemPrefabs = new List<GameObject>();
    public List<GameObject> entityPrefabs = new List<GameObject>();
    public List<M_Gamemode> gamemodeAssets = new List<M_Gamemode>();
    public List<M_Region> regionAssets = new List<M_Region>();
    public List<M_Subregion> subRegionAssets = new List<M_Subregion>();
}
