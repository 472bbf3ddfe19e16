// Stand-in for the game's player entity and its two hands.
using UnityEngine;

public class ENT_Player : GameEntity
{
    public static ENT_Player playerObject;
    public Camera cam;
    public Hand[] hands;

    public static ENT_Player GetPlayer() => playerObject;

    void Awake() => playerObject = this;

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
