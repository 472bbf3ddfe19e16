// Stand-in for the game's asset manager: the asset databases and lookups by name.
using System.Collections.Generic;
using UnityEngine;

public class CL_AssetManager : MonoBehaviour
{
    static readonly Dictionary<string, WKAssetDatabase> databases = new Dictionary<string, WKAssetDatabase>();

    /// <summary>Adds a database under its id, in place of one with the same id.</summary>
    public static void AddNewDatabase(string id, WKAssetDatabase database) => databases[id] = database;
}
