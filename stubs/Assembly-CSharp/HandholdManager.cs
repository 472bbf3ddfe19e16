// Stand-in for the game's handhold manager: the handhold kinds and their loading into a spawned level.
using System;
using System.Collections.Generic;
using UnityEngine;

public class HandholdManager : MonoBehaviour
{
    public List<HandholdType> handholdTypes = new List<HandholdType>();

    /// <summary>The game places the handholds of a spawned level here; the plug-in's patches run around it.</summary>
    public void LoadHandholds(GameObject g)
    {
    }

    [Serializable]
    public class HandholdType
    {
        public GameObject prefab;
    }
}
