// Stand-in for the game's perk asset.
using UnityEngine;

public class Perk : ScriptableObject
{
}
