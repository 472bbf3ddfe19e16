// Stand-in for the game's timer component.
using UnityEngine;

public class UT_Timer : MonoBehaviour
{
}
