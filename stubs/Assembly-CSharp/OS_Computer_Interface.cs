// Stand-in for the game's computer terminal: its id.
using UnityEngine;

public class OS_Computer_Interface : MonoBehaviour
{
    public string computerID;
}
