// Stand-in only: makes the blank placeholder content that the game would load (item prefabs, levels,
// the player...), with the names and child objects the plug-in looks up. The example and the tests share it.
using UnityEngine;

namespace StandIn
{
    public static class Placeholders
    {
        /// <summary>A spawned level at the given rotation, with "Entrance" and "Exit" children (the exit turned by exitRotation).</summary>
        public static M_Level Level(string levelName, Quaternion rotation, Quaternion exitRotation)
        {
            var level = new GameObject(levelName).AddComponent<M_Level>();
            level.levelName = levelName;
            level.transform.rotation = rotation;
            level.levelEntrance = new GameObject("Entrance").transform;
            level.levelEntrance.SetParent(level.transform, false);
            level.levelExit = new GameObject("Exit").transform;
            level.levelExit.SetParent(level.transform, false);
            level.levelExit.localRotation = exitRotation;
            return level;
        }

        /// <summary>The game manager with its stat manager and score screen.</summary>
        public static CL_GameManager GameManager()
        {
            var gameManager = new GameObject("GameManager").AddComponent<CL_GameManager>();
            gameManager.statManager = gameManager.gameObject.AddComponent<StatManager>();
            gameManager.statManager.scoreScreen = gameManager.gameObject.AddComponent<UI_ScoreScreen>();
            return gameManager;
        }
    }
}
