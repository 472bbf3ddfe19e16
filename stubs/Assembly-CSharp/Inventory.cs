// Stand-in for the game's inventory: the hands, the pouches and the bag.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Inventory : MonoBehaviour
{
    public static Inventory instance;
    public Transform itemRoot;
    public List<Item> bagItems = new List<Item>();
    public List<ItemHand> itemHands = new List<ItemHand>();
    public List<Pocket> pockets = new List<Pocket>();
    bool showingInventory;

    void Awake() => instance = this;

    /// <summary>Puts an item into the bag.</summary>
    public void AddItemToInventoryCenter(Item item)
    {
        item.inventory = this;
        item.inBag = true;
        bagItems.Add(item);
        Entered(item);
    }

    /// <summary>Puts an item into the bag.</summary>
    public void AddItemToInventoryScreen(Item item)
    {
        item.inventory = this;
        item.inBag = true;
        bagItems.Add(item);
        Entered(item);
    }

    /// <summary>The item's modules that act on entering the inventory act.</summary>
    static void Entered(Item item)
    {
        foreach (ItemExecutionModule module in item.executionModules)
            if (module.onEnterInventory) module.Execute();
    }

    /// <summary>The item leaves the inventory and shows in the world as its drop object.</summary>
    public void DropItemIntoWorld(Item item)
    {
        item.GetDropObject(true).gameObject.SetActive(true);
    }

    /// <summary>The player opens or closes the inventory screen.</summary>
    public void ShowInventory(bool show) => showingInventory = show;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsShowingInventory() => showingInventory;

    /// <summary>Puts the item into the hand: it leaves the bag and its hand item is set up.</summary>
    public void AddItemToHand(Item i, ENT_Player.Hand playerHand)
    {
        bagItems.Remove(i);
        i.inventory = this;
        i.inBag = false;
        playerHand.inventoryHand.currentItem = i;
        i.InitializeInHand(playerHand);
    }

    /// <summary>The item in the hand with this id drops into the world at the position; false with an empty hand.</summary>
    public bool DropItemFromHand(Vector3 position, int handId, bool dropToWorld, bool playSound, bool throwItem)
    {
        ItemHand itemHand = itemHands.Find(h => h.hand != null && h.hand.id == handId);
        if (itemHand == null || itemHand.currentItem == null) return false;
        Item item = itemHand.currentItem;
        itemHand.currentItem = null;
        Item_Object dropped = item.GetDropObject(true);
        if (dropped == null) return true;
        dropped.transform.position = position;
        dropped.gameObject.SetActive(true);
        return true;
    }

    /// <summary>A hand's slot in the inventory.</summary>
    public class ItemHand
    {
        public Item currentItem;
        public ENT_Player.Hand hand;
    }

    /// <summary>A pocket, with the pouch it may hold.</summary>
    public class Pocket
    {
        public Pouch pouch;
    }

    /// <summary>A pouch that holds up to its capacity of items.</summary>
    public class Pouch
    {
        public int capacity;
        public List<Item> items = new List<Item>();

        public bool CanAddItemToPouch(Item item) => items.Count < capacity;

        public void AddItemToPouch(Item item, bool playSound) => items.Add(item);
    }
}
