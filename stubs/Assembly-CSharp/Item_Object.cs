// Stand-in for the game's item as it lies in the world (the entity that holds an Item's data).
using UnityEngine;

public class Item_Object : GameEntity
{
    public Item itemData;

    /// <summary>The game settles a dropped item here.</summary>
    public void OnDrop()
    {
    }
}
