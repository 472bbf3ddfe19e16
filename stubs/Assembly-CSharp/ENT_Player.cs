// Stand-in for the game's player entity and its two hands.
using UnityEngine;

public class ENT_Player : GameEntity
{
    public static ENT_Player GetPlayer() => FindObjectOfType<ENT_Player>();

    public class Hand
    {
    }
}
