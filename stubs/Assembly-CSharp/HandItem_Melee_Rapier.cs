// Stand-in for the game's rapier, a melee item with a dash whose cooldown every rapier shares.
public class HandItem_Melee_Rapier : HandItem_Melee
{
    static float lastDashTime;
    public float dashForce;
    public float strainOnCharge;

    public override void Update() => base.Update();
}
