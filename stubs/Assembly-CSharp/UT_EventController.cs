// Stand-in for the game's event controller: named events it plays.
using System.Collections.Generic;
using UnityEngine;

public class UT_EventController : MonoBehaviour
{
    public List<string> played = new List<string>();

    public void PlayEvent(string eventName) => played.Add(eventName);
}
