// Stand-in for the game's kind of thing that grapples an entity and holds on to it.
public interface Grappler
{
}
