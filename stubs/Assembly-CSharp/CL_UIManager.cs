// Stand-in for the game's interface manager: the description line shown for what the player looks at.
using UnityEngine;

public class CL_UIManager : MonoBehaviour
{
    public static CL_UIManager instance;
    public string description;

    void Awake() => instance = this;

    public void SetDescription(string text) => description = text;
}
