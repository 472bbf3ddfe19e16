// Stand-in for the game's projectile, which remembers the item that fired it.
using UnityEngine;

public class Projectile : MonoBehaviour
{
    Item sourceItem;
}
