// Stand-in for the engine's scene management (UnityEngine.SceneManagement), which the plug-in's files import.
namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
    }
}
