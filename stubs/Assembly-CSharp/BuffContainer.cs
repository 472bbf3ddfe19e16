// Stand-in for the game's set of buffs applied together.
using System;

[Serializable]
public class BuffContainer
{
}
