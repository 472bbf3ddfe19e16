// Stand-in for the game's holder of an asset database: its lookup of the database's entries by name.
using System.Collections.Generic;
using UnityEngine;

public class WKDatabaseHolder : MonoBehaviour
{
    public WKAssetDatabase database;
    readonly Dictionary<string, GameObject> entries = new Dictionary<string, GameObject>();

    /// <summary>Rebuilds the lookup from the database's item and entity prefabs.</summary>
    public void RefreshDictionary()
    {
        entries.Clear();
        foreach (GameObject prefab in database.itemPrefabs) entries[prefab.name] = prefab;
        foreach (GameObject prefab in database.entityPrefabs) entries[prefab.name] = prefab;
    }

    public GameObject Get(string name) => entries.TryGetValue(name, out GameObject prefab) ? prefab : null;
}
