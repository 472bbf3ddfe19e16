// Stand-in for the game's handhold module that boosts a jump made from the handhold.
using System;

[Serializable]
public class HandholdModule_JumpBoost : HandholdModule
{
    public float jumpBoost;
    public float boostInLookDir;
    public float fovAdjust;
    public bool doubleHandBoost;
}
