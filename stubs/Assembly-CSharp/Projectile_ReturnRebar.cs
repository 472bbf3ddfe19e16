// Stand-in for the game's thrown rebar that flies back to the thrower.
public class Projectile_ReturnRebar : Projectile
{
    /// <summary>The game's per-frame flight; the stand-in changes nothing here.</summary>
    void Update()
    {
    }
}
