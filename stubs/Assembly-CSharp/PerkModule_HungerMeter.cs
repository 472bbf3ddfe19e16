// Stand-in for the game's perk module with a hunger meter that empties over time.
using System;
using UnityEngine;

[Serializable]
public class PerkModule_HungerMeter : PerkModule
{
    /// <summary>How much of the full meter (1) empties per second.</summary>
    public float hungerDecayRate;
    /// <summary>How full the meter is, from 1 down to 0.</summary>
    [NonSerialized] public float hunger = 1f;

    public override void Update() => hunger = Mathf.Max(0f, hunger - hungerDecayRate * Time.deltaTime);
}
