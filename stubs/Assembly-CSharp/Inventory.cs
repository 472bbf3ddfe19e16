// Stand-in for the game's inventory: the hands, the pouches and the bag.
using System.Collections.Generic;
using UnityEngine;

public class Inventory : MonoBehaviour
{
    public static Inventory instance;
    public Transform itemRoot;
    public List<Item> bagItems = new List<Item>();

    void Awake() => instance = this;

    public void AddItemToInventoryCenter(Item item) => bagItems.Add(item);

    /// <summary>Puts an item into the bag.</summary>
    public void AddItemToInventoryScreen(Item item)
    {
        item.inventory = this;
        item.inBag = true;
        bagItems.Add(item);
    }

    /// <summary>The item leaves the inventory and shows in the world as its drop object.</summary>
    public void DropItemIntoWorld(Item item)
    {
        item.GetDropObject(true).gameObject.SetActive(true);
    }
}
