// Stand-in for the game's diver controller (the player's seat in the diver).
using UnityEngine;

public class UT_HadalDiverController : MonoBehaviour
{
    /// <summary>The game lets the player out of the diver here; the plug-in's patches run around it.</summary>
    public void ExitDiver()
    {
    }
}
