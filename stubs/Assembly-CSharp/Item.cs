// Stand-in for the game's item data (what an item is, carried between the world, the hands and the bag).
using System;
using UnityEngine;
using System.Collections.Generic;

[Serializable]
public class Item
{
    /// <summary>The item's saved values, one "type=value" string each.</summary>
    public List<string> data = new List<string>();

    /// <summary>A copy of this item with its own data list; the stand-in copies this item whatever the arguments.</summary>
    public Item GetClone(Item source = null, bool initialize = false)
    {
        var clone = (Item)MemberwiseClone();
        clone.data = data == null ? null : new List<string>(data);
        clone.dropObject = null;
        return clone;
    }

    /// <summary>Sets the first "type=..." entry to the value, or adds one.</summary>
    public void SetFirstDataStringsofType(string type, string value)
    {
        int index = data.FindIndex(entry => entry != null && entry.StartsWith(type + "=", StringComparison.Ordinal));
        if (index < 0) data.Add(type + "=" + value);
        else data[index] = type + "=" + value;
    }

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
