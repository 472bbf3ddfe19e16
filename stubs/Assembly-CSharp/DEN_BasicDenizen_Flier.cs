// Stand-in for the game's flying basic denizen (the bloodbugs and spitters).
public class DEN_BasicDenizen_Flier : DEN_BasicDenizen
{
}
