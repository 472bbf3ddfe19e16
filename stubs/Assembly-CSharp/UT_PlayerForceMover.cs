// Stand-in for the game's force mover (a zone that pushes the player).
using UnityEngine;

public class UT_PlayerForceMover : MonoBehaviour
{
    public bool active;

    public void SetActive(bool b) => active = b;
}
