// Stand-in for the engine's audio clip: an asset with a name; nothing is played.
namespace UnityEngine
{
    public class AudioClip : Object
    {
    }
}
