// Stand-in for the game's base class of everything that lives in a level (player, items, props, denizens).
using UnityEngine;

public class GameEntity : MonoBehaviour
{
}
