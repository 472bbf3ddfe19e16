// Stand-in for the game's inventory: the hands, the pouches and the bag.
using UnityEngine;

public class Inventory : MonoBehaviour
{
}
