// Stand-in for the engine's physics: the rigidbody component (no simulation).
namespace UnityEngine
{
    public class Rigidbody : Component
    {
    }
}
