// Stand-in for the game's play pane (the menu where a gamemode is picked).
using UnityEngine;

public class UI_PlayPane : MonoBehaviour
{
    /// <summary>The game fills the pane here; the plug-in's patches run around it.</summary>
    void Start()
    {
    }
}
