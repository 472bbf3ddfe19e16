// Stand-in for the game's gasbag denizen, which drifts to the player and explodes.
public class DEN_Gasbag : GameEntity
{
    public float speed;
    public float explodeDamage;
    public float explodeForce;
    public float explodeDetectRadius;
    public float minSize;
    public float maxSize;
}
