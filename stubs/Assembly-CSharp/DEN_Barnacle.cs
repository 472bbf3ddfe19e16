// Stand-in for the game's barnacle denizen, which grapples an entity with its tongue until it lets go.
public class DEN_Barnacle : GameEntity, Grappler
{
    GameEntity grappled;
    public bool spawnPolyps = true;
    public UnityEngine.Transform geo;
    public Barnacle_Tongue_Interface_Module tongueInterface;
    public float damage;
    public float attackRate;
    public float attackDistance;

    /// <summary>The barnacle readies its tongues.</summary>
    public void Start() => tongueInterface?.Initialize(this);

    /// <summary>The barnacle catches the entity.</summary>
    public void Grapple(GameEntity target)
    {
        grappled = target;
        target.grapplers.Add(this);
    }

    public void ReleaseGrapple()
    {
        if (grappled != null) grappled.grapplers.Remove(this);
        grappled = null;
    }
}
