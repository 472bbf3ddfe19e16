// Stand-in for the game's hadal diver denizen.
public class DEN_HadalDiver : GameEntity
{
}
