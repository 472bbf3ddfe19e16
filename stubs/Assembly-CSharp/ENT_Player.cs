// Stand-in for the game's player entity and its two hands.
using UnityEngine;

public class ENT_Player : GameEntity
{
    static ENT_Player player;
    public Hand[] hands = { new Hand(), new Hand() };

    void Awake()
    {
        player = this;
    }

    public static ENT_Player GetPlayer() => player;

    /// <summary>The hand lets go of the prop it holds.</summary>
    public void DropGrabbedProp(int hand)
    {
        hands[hand].grabTarget = null;
    }

    /// <summary>The player dies; the game manager ends the run with the kind of death.</summary>
    public void Kill(string type, Damageable.DamageInfo damageInfo)
    {
        CL_GameManager.gMan.Die(type);
    }

    public class Hand
    {
        public CL_Prop grabTarget;
    }
}
