// Stand-in for the engine's animation types: fields only, nothing is animated.
namespace UnityEngine
{
    public class Animator : Behaviour
    {
    }
}
