// Stand-in for the game's start-up object: it holds the base asset database.
using UnityEngine;

public class CL_Initializer : MonoBehaviour
{
    public WKAssetDatabase baseDatabase;

    /// <summary>The game starts up here; the plug-in's patches run around it.</summary>
    void Awake()
    {
    }
}
