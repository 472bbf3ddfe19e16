// Stand-in for the game's base class of an item held in a hand.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

public class HandItem : MonoBehaviour
{
    public Item item;
    public ENT_Player.Hand hand;
    public Animator anim;
    public bool used;
    public List<Item_InteractionModule> interactionModules = new List<Item_InteractionModule>();
    public List<Cosmetic_Item> itemCosmetics = new List<Cosmetic_Item>();
    public List<string> useStats = new List<string>();
    public List<SimpleModule> simpleUseModules = new List<SimpleModule>();
    public UnityEvent firstGrabEvent = new UnityEvent();
    public UnityEvent itemUseEvent = new UnityEvent();

    /// <summary>The game sets up the hand item for the item in this hand.</summary>
    public virtual void Initialize(Item i, ENT_Player.Hand h)
    {
        item = i;
        hand = h;
    }

    /// <summary>The player uses the held item; each kind of hand item does its own thing.</summary>
    public virtual void Use()
    {
    }

    /// <summary>The player stops using the held item.</summary>
    public virtual void StopUse()
    {
    }

    /// <summary>The item is used up: it leaves the hand and the inventory.</summary>
    public void RemoveItem()
    {
        if (hand != null && hand.inventoryHand.currentItem == item) hand.inventoryHand.currentItem = null;
        Destroy(gameObject);
    }

    /// <summary>The hand item is shown in the hand.</summary>
    public virtual void OnEnable()
    {
    }

    /// <summary>The player tries to put the held item in a pocket.</summary>
    public virtual void OnTryPocket()
    {
    }

    /// <summary>The held item is dropped.</summary>
    public virtual void OnDrop()
    {
    }

    /// <summary>The hand item follows its hand after each frame's animation.</summary>
    public virtual void LateUpdate()
    {
    }
}
