// Stand-in for the game's melee hand item (its swing, hit and charged attack).
public class HandItem_Melee : HandItem
{
    /// <summary>The game's per-frame upkeep of the swing; the stand-in changes nothing here.</summary>
    public virtual void Update()
    {
    }

    public void Hit()
    {
    }

    public void OnChargeAttack()
    {
    }
}
