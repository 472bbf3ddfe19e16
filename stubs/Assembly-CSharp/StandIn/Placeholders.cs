// Stand-in only: makes the blank placeholder content that the game would load (item prefabs, levels,
// the player...), with the names and child objects the plug-in looks up. The example and the tests share it.
using System.Collections.Generic;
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

        /// <summary>The player in the scene: a CharacterController, two hands (0 left, 1 right) and a camera looking forward.</summary>
        public static ENT_Player Player()
        {
            var body = new GameObject("Player");
            body.AddComponent<CharacterController>();
            var player = body.AddComponent<ENT_Player>();
            var view = new GameObject("Main Camera");
            view.transform.SetParent(body.transform, false);
            player.cam = view.AddComponent<Camera>();
            return player;
        }

        public static Inventory Inventory() => new GameObject("Inventory").AddComponent<Inventory>();

        /// <summary>A hand item of type T as the game sets it in a hand: an animator and an item with these data strings.</summary>
        public static T HandItem<T>(ENT_Player.Hand hand, params string[] data) where T : HandItem
        {
            var model = new GameObject(typeof(T).Name);
            var handItem = model.AddComponent<T>();
            handItem.anim = model.AddComponent<Animator>();
            handItem.hand = hand;
            handItem.item = new Item { data = new List<string>(data) };
            return handItem;
        }

        /// <summary>A wide box floor whose top is at this height.</summary>
        public static BoxCollider Floor(float top)
        {
            var floor = new GameObject("Floor").AddComponent<BoxCollider>();
            floor.size = new Vector3(100f, 1f, 100f);
            floor.transform.position = new Vector3(0f, top - 0.5f, 0f);
            return floor;
        }
    }
}
