// Stand-in for the game's game-state controller: the calls a level's ending makes to end the run.
using UnityEngine;

public class UT_GameStateController : MonoBehaviour
{
    /// <summary>Whether the screen has been cut to black.</summary>
    [System.NonSerialized] public bool cutToBlack;

    public void CutToBlack() => cutToBlack = true;

    /// <summary>The run is won through the game manager.</summary>
    public void Win() => CL_GameManager.gMan.Win();
}
