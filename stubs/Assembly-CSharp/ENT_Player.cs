// Stand-in for the game's player entity and its two hands.
using UnityEngine;

public class ENT_Player : GameEntity
{
    public static ENT_Player playerObject;
    public Camera cam;
    public Hand[] hands = { new Hand { id = 0 }, new Hand { id = 1 } };

    public static ENT_Player GetPlayer() => playerObject;

    void Awake() => playerObject = this;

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

    /// <summary>The game's per-frame upkeep of a hand's grip and grab delay; the stand-in changes nothing here.</summary>
    public void HandStamina(Hand curhand)
    {
    }

    public class Hand
    {
        public int id;
        public float gripStrength = 1f;
        public float grabWait;
        /// <summary>What the hand holds.</summary>
        public GameEntity grabTarget;

        public void DamageGripStrength(float amount) => gripStrength -= amount;
    }
}
