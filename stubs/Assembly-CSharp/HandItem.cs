// Stand-in for the game's base class of an item held in a hand.
using UnityEngine;

public class HandItem : MonoBehaviour
{
    public Item item;
    public ENT_Player.Hand hand;
    public Animator anim;
    public bool used;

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
}
