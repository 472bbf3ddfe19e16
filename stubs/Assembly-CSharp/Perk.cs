// Stand-in for the game's perk asset.
using System.Collections.Generic;
using UnityEngine;

public class Perk : ScriptableObject
{
    public PerkPool spawnPool;
    public List<string> tags = new List<string>();

    /// <summary>The draft a perk can be drawn in.</summary>
    public enum PerkPool { Standard, Experimental, Special, Universal, Fail }
}
