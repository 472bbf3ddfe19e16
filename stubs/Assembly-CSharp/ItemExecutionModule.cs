// Stand-in for the game's base class of what an item does when it enters the inventory or is picked up.
using System;

[Serializable]
public class ItemExecutionModule
{
    public bool onEnterInventory;
    public bool onPickupAndDrop;
    public bool excludeInHand;
    [NonSerialized] protected Item item;

    public virtual void Initialize(Item item) => this.item = item;

    /// <summary>The module acts, when its item gets where the module is set to act.</summary>
    public virtual void Execute()
    {
    }
}
