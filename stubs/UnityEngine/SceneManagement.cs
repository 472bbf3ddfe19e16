// Stand-in for the engine's scene management (UnityEngine.SceneManagement): the scene an object lives in.
namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        readonly bool valid;

        internal Scene(bool valid) { this.valid = valid; }

        public bool IsValid() => valid;
        public bool isLoaded => valid;
    }

    public static class SceneManager
    {
        /// <summary>The one scene the stand-in runs.</summary>
        public static Scene GetActiveScene() => new Scene(true);
    }
}
