// Stand-in for the game's base class of a denizen's attack module.
using System;

[Serializable]
public class DenizenAttackModule
{
}
