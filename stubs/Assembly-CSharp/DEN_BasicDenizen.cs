// Stand-in for the game's basic denizen: a creature with health that attacks through its attack module.
public class DEN_BasicDenizen : GameEntity
{
    public DenizenAttackModule attackModule;
}
