// Stand-in for the game's gamemode screen panel: it shows a gamemode's settings, one row each.
using UnityEngine;

public class UI_GamemodeScreen_Panel : MonoBehaviour
{
    public Transform settingRoot;
    public UI_GamemodeSetting settingAsset;
    M_Gamemode gamemode;

    public void Initialize(M_Gamemode mode)
    {
        gamemode = mode;
        FillSettings();
    }

    /// <summary>Adds a row under settingRoot for each of the gamemode's settings.</summary>
    public void FillSettings()
    {
        foreach (GamemodeSetting setting in gamemode.gamemodeSettings)
            Instantiate(settingAsset, settingRoot).Initialize(setting, this);
    }

    public M_Gamemode GetGamemode() => gamemode;
}
