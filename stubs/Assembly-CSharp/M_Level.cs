// Stand-in for the game's level (a room of a region, with its entrance and exit).
using UnityEngine;

public class M_Level : MonoBehaviour
{
}
