// Stand-in for the game's grapple gun, which shoots a line up to its range.
public class HandItem_Shoot_Grapple : HandItem_Shoot
{
    public float maxProjectileRange;
}
