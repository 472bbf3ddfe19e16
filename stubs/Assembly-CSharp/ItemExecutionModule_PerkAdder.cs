// Stand-in for the game's item module that gives the player perks.
using System;
using System.Collections.Generic;

[Serializable]
public class ItemExecutionModule_PerkAdder : ItemExecutionModule
{
    public List<Perk> GetPerks = new List<Perk>();

    /// <summary>The player gets a stack of each perk.</summary>
    public override void Execute()
    {
        foreach (Perk perk in GetPerks) ENT_Player.GetPlayer()?.AddPerk(perk, 1, true);
    }
}
