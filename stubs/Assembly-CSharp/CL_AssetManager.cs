// Stand-in for the game's asset manager: the asset databases and lookups by name.
using System.Collections.Generic;
using UnityEngine;

public class CL_AssetManager : MonoBehaviour
{
    public WKAssetDatabase baseDatabase;
    static CL_AssetManager assetManager;
    static readonly Dictionary<string, WKAssetDatabase> databases = new Dictionary<string, WKAssetDatabase>();
    static readonly Dictionary<string, GameObject> itemPrefabs = new Dictionary<string, GameObject>();

    void Awake()
    {
        assetManager = this;
        RefreshDatabaseList();
    }

    public static CL_AssetManager GetAssetManager() => assetManager;

    /// <summary>The game loads its databases here, once; the stand-in's manager has them from its Awake.</summary>
    public static void InitializeAssetManager()
    {
    }

    public static WKAssetDatabase GetBaseAssetDatabase() => assetManager == null ? null : assetManager.baseDatabase;

    /// <summary>The base database and every added one, merged (the stand-in merges only the perks).</summary>
    public static WKAssetDatabase GetFullCombinedAssetDatabase()
    {
        var combined = ScriptableObject.CreateInstance<WKAssetDatabase>();
        var loaded = new List<WKAssetDatabase> { GetBaseAssetDatabase() };
        loaded.AddRange(databases.Values);
        foreach (WKAssetDatabase database in loaded)
            if (database != null) combined.perkAssets.AddRange(database.perkAssets);
        return combined;
    }

    /// <summary>The perk with this id in the loaded databases.</summary>
    public static Perk GetPerkAsset(string id, string databaseID = "") => GetFullCombinedAssetDatabase().perkAssets.Find(perk => perk != null && perk.id == id);

    /// <summary>Adds a database under its id, in place of one with the same id.</summary>
    public static void AddNewDatabase(string id, WKAssetDatabase database) => databases[id] = database;

    /// <summary>Rebuilds the lookups by name from the databases.</summary>
    public static void RefreshDatabaseList()
    {
        itemPrefabs.Clear();
        WKAssetDatabase database = GetBaseAssetDatabase();
        if (database == null) return;
        foreach (GameObject prefab in database.itemPrefabs)
            if (prefab != null) itemPrefabs[prefab.name] = prefab;
    }

    /// <summary>The item prefab with this name (the stand-in keeps one table of items, whatever database is named).</summary>
    public static Item_Object GetItemObjectPrefab(string name, string databaseID = "") =>
        name != null && itemPrefabs.TryGetValue(name, out GameObject prefab) && prefab != null ? prefab.GetComponent<Item_Object>() : null;

    /// <summary>The entity or item prefab with this name in the loaded databases, base first.</summary>
    public static GameObject GetAssetGameObject(string name, string databaseID)
    {
        var loaded = new List<WKAssetDatabase> { GetBaseAssetDatabase() };
        loaded.AddRange(databases.Values);
        foreach (WKAssetDatabase database in loaded)
        {
            if (database == null) continue;
            GameObject found = database.entityPrefabs.Find(prefab => prefab != null && prefab.name == name)
                ?? database.itemPrefabs.Find(prefab => prefab != null && prefab.name == name);
            if (found != null) return found;
        }
        return null;
    }
}
