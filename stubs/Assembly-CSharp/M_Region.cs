// Stand-in for the game's region asset (the levels a stretch of the world is made of).
using UnityEngine;

public class M_Region : ScriptableObject
{
}
