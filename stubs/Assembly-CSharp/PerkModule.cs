// Stand-in for the game's base class of a perk's behaviour module.
using System;

[Serializable]
public class PerkModule
{
    /// <summary>The game calls this when the perk is given (firstTime) or loaded.</summary>
    public virtual void Initialize(Perk perk, bool firstTime)
    {
    }

    /// <summary>The game calls this every frame while the player has the perk.</summary>
    public virtual void Update()
    {
    }
}
