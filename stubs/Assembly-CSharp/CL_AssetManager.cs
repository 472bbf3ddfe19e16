// Stand-in for the game's asset manager: the asset databases and lookups by name.
using UnityEngine;

public class CL_AssetManager : MonoBehaviour
{
}
