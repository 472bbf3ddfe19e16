// Stand-in for the game's gamemode button (a capsule on the play pane that starts its gamemode).
using UnityEngine;

public class UI_Gamemode_Button : MonoBehaviour
{
    public M_Gamemode gamemode;
    public string title;

    /// <summary>The button shows its gamemode.</summary>
    public void Initialize() => title = gamemode == null ? null : gamemode.capsuleName;
}
