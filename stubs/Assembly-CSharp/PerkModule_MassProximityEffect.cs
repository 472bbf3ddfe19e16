// Stand-in for the game's perk module that changes the mass's speed while the player is near it.
using System;

[Serializable]
public class PerkModule_MassProximityEffect : PerkModule
{
    public float massProximityDistance;
    public float proximityMassSpeedMult;

    /// <summary>While the player is within massProximityDistance above the moving mass, the mass runs at proximityMassSpeedMult.</summary>
    public override void Update()
    {
        ENT_Player player = ENT_Player.GetPlayer();
        if (player == null || DEN_DeathFloor.instance == null || !DEN_DeathFloor.instance.IsActiveAndMoving()) return;
        if (player.transform.position.y - DEN_DeathFloor.GetHeight() < massProximityDistance) DEN_DeathFloor.instance.SetUpdateSpeedMultiplier(proximityMassSpeedMult);
    }
}
