// Stand-in for the game's base class of a perk's behaviour module.
using System;

[Serializable]
public class PerkModule
{
}
