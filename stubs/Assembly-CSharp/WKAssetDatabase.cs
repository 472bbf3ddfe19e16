// Stand-in for the game's asset database (items, entities, perks, gamemodes, regions).
using UnityEngine;

public class WKAssetDatabase : ScriptableObject
{
}
