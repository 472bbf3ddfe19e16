// Stand-in for the game's inventory: the hands, the pouches and the bag.
using UnityEngine;

public class Inventory : MonoBehaviour
{
    public static Inventory instance;

    void Awake()
    {
        instance = this;
    }

    /// <summary>The item leaves the inventory and shows in the world as its drop object.</summary>
    public void DropItemIntoWorld(Item item)
    {
        item.GetDropObject(true).gameObject.SetActive(true);
    }
}
