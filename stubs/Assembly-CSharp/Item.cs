// Stand-in for the game's item data (what an item is, carried between the world, the hands and the bag).
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public class Item
{
    public string prefabName;
    public string itemName;
    public string itemTag;
    public List<string> itemTags = new List<string>();
    /// <summary>The item's saved values, one "type=value" string each.</summary>
    public List<string> data = new List<string>();
    public List<Item_Data> dataModules = new List<Item_Data>();
    public List<ItemExecutionModule> executionModules = new List<ItemExecutionModule>();
    public float inventoryScale;
    public HandItem handItemAsset;
    public Item_Object itemAsset;
    public Sprite normalSprite;
    public List<AudioClip> pickupSounds = new List<AudioClip>();
    public bool allowCosmetics;
    public bool hasBeenPickedUp;
    public bool hasBeenDestroyed;
    public int respawnLimit;
    public string respawnLimitFlagID;
    [NonSerialized] public Inventory inventory;
    [NonSerialized] public bool inBag;
    [NonSerialized] Item_Object dropObject;
    [NonSerialized] HandItem handItem;

    /// <summary>A copy of the data of source (of this item when source is null), with no world object yet.</summary>
    public Item GetClone(Item source = null, bool initialize = false) => JsonUtility.FromJson<Item>(JsonUtility.ToJson(source ?? this));

    public void SetItemAsset(Item_Object asset) => itemAsset = asset;

    public bool HasTag(string tag) => itemTag == tag || itemTags.Contains(tag);

    /// <summary>The item's object in the world; with create, one is made from the item's asset if it has none.</summary>
    public Item_Object GetDropObject(bool create)
    {
        if (dropObject == null && create && itemAsset != null)
        {
            dropObject = UnityEngine.Object.Instantiate(itemAsset);
            dropObject.itemData = this;
        }
        return dropObject;
    }

    /// <summary>Links the item to its object in the world.</summary>
    public void InitializeItemData(Item_Object obj)
    {
        dropObject = obj;
        obj.itemData = this;
    }

    /// <summary>The item goes into a hand: its hand item is made from the hand asset (once) and set up for that hand.</summary>
    public void InitializeInHand(ENT_Player.Hand h)
    {
        if (handItem == null && handItemAsset != null)
        {
            handItem = UnityEngine.Object.Instantiate(handItemAsset);
            handItem.gameObject.SetActive(true);
        }
        if (handItem != null) handItem.Initialize(this, h);
    }

    public HandItem GetHandItem() => handItem;

    public void SetUsed(bool used)
    {
        if (handItem != null) handItem.used = used;
    }

    /// <summary>The game restores a saved item here.</summary>
    public void Load()
    {
    }

    /// <summary>The value of the first "type=..." entry of data, or null.</summary>
    public string GetFirstDataStringByType(string type, bool create)
    {
        string entry = data.Find(value => value != null && value.StartsWith(type + "=", StringComparison.Ordinal));
        return entry?.Substring(type.Length + 1);
    }

    /// <summary>Sets the first "type=..." entry of data to the value, or adds one.</summary>
    public void SetFirstDataStringsofType(string type, string value)
    {
        int index = data.FindIndex(entry => entry != null && entry.StartsWith(type + "=", StringComparison.Ordinal));
        if (index < 0) data.Add(type + "=" + value);
        else data[index] = type + "=" + value;
    }

    /// <summary>Takes the item out of its inventory and, with destroyObject, destroys its object in the world and its hand item.</summary>
    public void Destroy(bool destroyObject)
    {
        hasBeenDestroyed = true;
        if (inventory != null) inventory.bagItems.Remove(this);
        inBag = false;
        if (!destroyObject) return;
        if (dropObject != null) UnityEngine.Object.Destroy(dropObject.gameObject);
        if (handItem != null) UnityEngine.Object.Destroy(handItem.gameObject);
    }
}
