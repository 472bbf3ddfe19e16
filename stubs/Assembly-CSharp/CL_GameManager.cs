// Stand-in for the game's game manager (the current gamemode, death and the score screen).
using UnityEngine;

public class CL_GameManager : MonoBehaviour
{
    public static CL_GameManager gMan;
    public StatManager statManager;
    public M_Gamemode gamemode;

    void Awake()
    {
        gMan = this;
    }

    /// <summary>The game ends the run here; the plug-in's patches run around it.</summary>
    public void Die(string type)
    {
    }

    public static M_Gamemode GetCurrentGamemode() => gMan == null ? null : gMan.gamemode;
}
