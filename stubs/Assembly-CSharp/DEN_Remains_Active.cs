// Stand-in for the game's "remains" denizen.
public class DEN_Remains_Active : GameEntity
{
}
