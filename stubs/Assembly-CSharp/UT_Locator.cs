// Stand-in for the game's locator: a named point other objects find.
using UnityEngine;

public class UT_Locator : MonoBehaviour
{
    public string locatorID;
}
