// Stand-in for the game's base class of a handhold's behaviour module.
using System;

[Serializable]
public class HandholdModule
{
    public bool enabled = true;
}
