// Stand-in for the game's drone denizen, which flies at the player and charges.
public class DEN_Drone : GameEntity
{
    public float flySpeed;
    public float flySpeedClamp;
    public float rotationSpeed;
    public float chargeCooldown;
    public float chargeDistance;
    public float chargeHitForce;
    public bool alwaysTargetPlayer;
}
