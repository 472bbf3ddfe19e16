// Stand-in for the game's recipe asset of the craft cube.
using UnityEngine;

public class Craft_Base : ScriptableObject
{
}
