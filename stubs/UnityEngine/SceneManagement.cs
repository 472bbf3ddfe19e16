// Stand-in for the engine's UnityEngine.SceneManagement: the plug-in imports the namespace; no scene is loaded here.
namespace UnityEngine.SceneManagement
{
    public static class SceneManager
    {
    }
}
