// Stand-in for the game's game manager (the current gamemode, death and the score screen).
using UnityEngine;

public class CL_GameManager : MonoBehaviour
{
}
