// Stand-in for the game's progression unlock asset (what must be done before something is available).
using System;
using System.Collections.Generic;
using UnityEngine;

public class ProgressionUnlock : ScriptableObject
{
    public List<UnlockRequirement> unlockRequirements = new List<UnlockRequirement>();
    /// <summary>Whether it is unlocked.</summary>
    public bool state;

    /// <summary>One thing to be done.</summary>
    [Serializable]
    public class UnlockRequirement
    {
    }
}
