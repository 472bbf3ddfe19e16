// Stand-in for the game's damage trigger, which hurts an entity that touches it.
using UnityEngine;

public class UT_DamageTrigger : MonoBehaviour
{
    public float damage;

    /// <summary>The trigger hurts the entity; the plug-in's patches run before it.</summary>
    public void Damage(GameEntity target)
    {
        target.Damage(new Damageable.DamageInfo { amount = damage, sourceObject = gameObject });
    }
}
