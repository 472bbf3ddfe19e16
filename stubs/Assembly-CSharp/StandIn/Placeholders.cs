// Stand-in only: makes the blank placeholder content that the game would load (item prefabs, levels,
// the player...), with the names and child objects the plug-in looks up. The example and the tests share it.
namespace StandIn
{
    public static class Placeholders
    {
    }
}
