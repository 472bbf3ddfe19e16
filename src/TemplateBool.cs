/*
 * Binds a labelled toggle, found under children named Title and Input, to one boolean setting
 * keyed by settingsTag. Start shows settingName, sets the toggle to defaultValue and pushes that
 * value, and each later change is written to UISettingsManager, BalancedMode's modifier settings
 * and the custom UI toggle table.
 */
using UnityEngine;
using TMPro;
using UnityEngine.UI;

public class TemplateBool : MonoBehaviour
{
    [SerializeField] private string settingName = "Bool Setting";
    [SerializeField] private string settingsTag = "default_bool";
    [SerializeField] private bool defaultValue = false;
    
    private TMP_Text titleText;
    private Toggle toggleInput;
    private UISettingsManager settingsManager;

    private void Awake()
    {
        // If no UISettingsManager has set its instance before this Awake runs, the field stays
        // null and only the other two stores receive values.
        settingsManager = UISettingsManager.instance;

        Transform titleTransform = transform.Find("Title");
        if (titleTransform != null)
        {
            titleText = titleTransform.GetComponent<TMP_Text>();
        }

        Transform inputTransform = transform.Find("Input");
        if (inputTransform != null)
        {
            toggleInput = inputTransform.GetComponent<Toggle>();
        }
    }

    private void Start()
    {
        if (titleText != null)
        {
            titleText.text = settingName;
        }

        if (toggleInput != null)
        {
            toggleInput.isOn = defaultValue;
            toggleInput.onValueChanged.AddListener(OnToggleValueChanged);
        }
        UpdateSettingState(defaultValue);
    }

    private void OnToggleValueChanged(bool newValue)
    {
        UpdateSettingState(newValue);
    }

    private void UpdateSettingState(bool value)
    {
        if (settingsManager != null)
        {
            settingsManager.SetBool(settingsTag, value);
        }
        BalancedMode.SetModifierSetting(settingsTag, value);
        Bralarel.WelveRel.EndlessConfiguration.CustomUIManager.SettingToggles[settingsTag] = value;
    }
}
