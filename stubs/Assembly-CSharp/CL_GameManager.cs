// Stand-in for the game's game manager (the current gamemode, death and the score screen).
using UnityEngine;

public class CL_GameManager : MonoBehaviour
{
    public static CL_GameManager gMan;
    public M_Gamemode gamemode;

    void Awake()
    {
        gMan = this;
    }

    public static M_Gamemode GetCurrentGamemode() => gMan == null ? null : gMan.gamemode;
}
