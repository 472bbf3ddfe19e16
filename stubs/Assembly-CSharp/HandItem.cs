// Stand-in for the game's base class of an item held in a hand.
using UnityEngine;

public class HandItem : MonoBehaviour
{
    public Item item;
    public ENT_Player.Hand hand;
    public Animator anim;

    /// <summary>The player uses the held item; each kind of hand item does its own thing.</summary>
    public virtual void Use()
    {
    }
}
