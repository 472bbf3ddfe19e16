// Stand-in for the game's player entity and its two hands.
using UnityEngine;

public class ENT_Player : GameEntity
{
    public class Hand
    {
    }
}
