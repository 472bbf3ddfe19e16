// Stand-in for the game's grappling hook, which reaches up to its distance.
public class HandItem_GrapplingHook : HandItem
{
    public float grappleDistance;
}
