// Stand-in for the game's base class of everything that lives in a level (player, items, props, denizens).
using UnityEngine;

public class GameEntity : MonoBehaviour
{
    /// <summary>The game applies a hit here; the plug-in's patches run around it.</summary>
    public void Damage(Damageable.DamageInfo info)
    {
    }
}
