// Stand-in for the game's item as it lies in the world (the entity that holds an Item's data).
using UnityEngine;

public class Item_Object : GameEntity
{
    public Item itemData;

    /// <summary>The game settles the item in the world here; the plug-in's patches run after it.</summary>
    void Start()
    {
    }

    /// <summary>The player looks at the item: the interface shows its name.</summary>
    public void OnHover()
    {
        if (CL_UIManager.instance != null && itemData != null) CL_UIManager.instance.SetDescription(itemData.itemName);
    }

    /// <summary>The game settles a dropped item here.</summary>
    public void OnDrop()
    {
    }
}
