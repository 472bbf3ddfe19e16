// Stand-in for the game's row of one gamemode setting on the gamemode screen: a toggle saved per gamemode.
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public class UI_GamemodeSetting : MonoBehaviour
{
    public Toggle toggle;
    public GameObject lockObject;
    public Text titleText;
    public Text descriptionText;
    public Text unlockHint;
    public GameObject outline;
    public float unselectedHeight;
    public float selectedHeight;
    public UnityEvent onActivated;
    public UnityEvent onDeactivated;
    public GamemodeSetting gamemodeSetting;
    UI_GamemodeScreen_Panel panel;

    /// <summary>Shows the setting with its saved state; the toggle then saves each change.</summary>
    public void Initialize(GamemodeSetting setting, UI_GamemodeScreen_Panel gp)
    {
        gamemodeSetting = setting;
        panel = gp;
        titleText.text = setting.title;
        descriptionText.text = setting.description;
        toggle.SetIsOnWithoutNotify(gp.GetGamemode().HasActiveSetting(setting.id));
        toggle.onValueChanged.AddListener(ToggleSetting);
    }

    public void ToggleSetting(bool b)
    {
        StatManager.saveData.SetSetting(panel.GetGamemode().gamemodeName, gamemodeSetting.id, b);
    }
}
