// Stand-in for the game's chamber loader (a room the player is sealed into, as in the diver).
using UnityEngine;

public class UT_ChamberLoader : MonoBehaviour
{
    public bool inChamber;

    public void EnterChamber() => inChamber = true;
    public void LeaveChamber() => inChamber = false;
}
