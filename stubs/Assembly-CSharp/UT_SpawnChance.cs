// Stand-in for the game's spawn chance (a roll that may remove its object when the run starts).
using UnityEngine;

public class UT_SpawnChance : MonoBehaviour
{
}
