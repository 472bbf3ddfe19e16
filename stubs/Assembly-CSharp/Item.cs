// Stand-in for the game's item data (what an item is, carried between the world, the hands and the bag).
using System;
using UnityEngine;

[Serializable]
public class Item
{
    [NonSerialized] Item_Object dropObject;

    /// <summary>The item's object in the world; with create, one is made when it has none.</summary>
    public Item_Object GetDropObject(bool create)
    {
        if (dropObject == null && create)
        {
            dropObject = new GameObject("Item").AddComponent<Item_Object>();
        }
        return dropObject;
    }
}
