// Stand-in for the game's perk module that takes its perk away once its time is up.
using System;
using UnityEngine;

[Serializable]
public class PerkModule_RemovalTimer : PerkModule
{
    public float removeTime;
    public RemovalTimerDisplayType removalTimerDisplayType;
    [NonSerialized] float elapsed;

    /// <summary>How the perk card shows the time left.</summary>
    public enum RemovalTimerDisplayType { None, Duration }

    public override void Update()
    {
        elapsed += Time.deltaTime;
        if (elapsed >= removeTime && perk != null && ENT_Player.GetPlayer() != null) ENT_Player.GetPlayer().RemovePerk(perk.id, true);
    }
}
