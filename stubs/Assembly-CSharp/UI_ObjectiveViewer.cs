// Stand-in for the game's objective list on screen.
using System.Collections.Generic;
using UnityEngine;

public class UI_ObjectiveViewer : MonoBehaviour
{
    public static List<string> objectives = new List<string>();

    public static void ClearAllObjectives() => objectives.Clear();
}
