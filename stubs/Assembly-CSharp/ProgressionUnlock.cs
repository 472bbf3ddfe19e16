// Stand-in for the game's progression unlock asset (what must be done before something is available).
using UnityEngine;

public class ProgressionUnlock : ScriptableObject
{
}
