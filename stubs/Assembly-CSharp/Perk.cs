// Stand-in for the game's perk asset: what it is called, how it stacks, the buff it gives and its modules.
using System.Collections.Generic;
using UnityEngine;

public class Perk : ScriptableObject
{
    public string id;
    public string title;
    public string description;
    public PerkType perkType;
    public PerkPool spawnPool;
    public List<string> tags = new List<string>();
    public int cost;
    public bool canStack;
    public int maxStacks = 1;
    public int stackAmount;
    /// <summary>The buffs the player carries while having the perk.</summary>
    public BuffContainer buff;
    public List<PerkModule> modules = new List<PerkModule>();

    /// <summary>The draft a perk can be drawn in.</summary>
    public enum PerkPool { Standard, Experimental, Special, Universal, Fail }

    public enum PerkType { Standard, Buff }

    public int GetStackAmount() => stackAmount;

    /// <summary>Whether the perk may be offered: the player lacks it, or it stacks and is below its limit.</summary>
    public bool CanSpawn()
    {
        Perk owned = ENT_Player.GetPlayer() == null ? null : ENT_Player.GetPlayer().GetPerk(id);
        return owned == null || owned.canStack && owned.stackAmount < owned.maxStacks;
    }
}
