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

    static int roaches;
    public bool won;

    /// <summary>The player wins the run.</summary>
    public void Win() => won = true;

    public static int GetRoaches() => roaches;

    /// <summary>Adds roaches to the player's count, at most 999.</summary>
    public void AddRoaches(int i) => roaches = Mathf.Min(999, roaches + i);

    /// <summary>How high the player has climbed.</summary>
    public float GetPlayerCorrectedHeight() => ENT_Player.playerObject == null ? 0f : ENT_Player.playerObject.transform.position.y;
}
