// Stand-in for the game's roach denizen, the small creature the player collects.
public class DEN_Roach : GameEntity
{
    public float speed;
    public float runSpeed;
    public float sightDistance;
    public bool fearPlayer;

    /// <summary>The game readies the roach here; the plug-in's patches run after it.</summary>
    void Start()
    {
    }
}
