// Stand-in for the game's base class of a perk's behaviour module.
using System;

[Serializable]
public class PerkModule
{
    /// <summary>The perk the module belongs to, from Initialize on.</summary>
    [NonSerialized] protected Perk perk;

    /// <summary>The game calls this when the perk is given (firstTime) or loaded.</summary>
    public virtual void Initialize(Perk perk, bool firstTime)
    {
        this.perk = perk;
    }

    /// <summary>The game calls this each time stacks of the perk are added.</summary>
    public virtual void AddModule(int amount = 1, bool firstTime = true)
    {
    }

    /// <summary>The game calls this every frame while the player has the perk.</summary>
    public virtual void Update()
    {
    }

    /// <summary>The game calls this when the perk is taken away.</summary>
    public virtual void OnDestroy(Perk source)
    {
    }
}
