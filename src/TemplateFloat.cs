/*
 * Binds a labelled decimal input field, found under children named Title and Input, to one float
 * setting in UISettingsManager keyed by settingsTag. Awake adds NumericInputControls set for
 * decimals with 0.1 click steps, Start fills the field with defaultValue and stores it, and each
 * edit resyncs the controls and stores the parsed value.
 */
using UnityEngine;
using TMPro;
using UnityEngine.UI;

public class TemplateFloat : MonoBehaviour
{
    [SerializeField] private string settingName = "Float Setting";
    [SerializeField] private string settingsTag = "default_float";
    [SerializeField] private float defaultValue = 0f;

    private TMP_Text titleText;
    private TMP_InputField inputField;
    private UISettingsManager settingsManager;
    private NumericInputControls controls;

    private void Awake()
    {
        settingsManager = UISettingsManager.instance;

        Transform titleTransform = transform.Find("Title");
        if (titleTransform != null)
        {
            titleText = titleTransform.GetComponent<TMP_Text>();
        }
        Transform inputTransform = transform.Find("Input");
        if (inputTransform != null)
        {
            inputField = inputTransform.GetComponent<TMP_InputField>();
        }
        // The controls are added even when the field or title is missing, so later SyncFromInput
        // calls have an object to run on, but they are initialised only when both exist.
        controls = gameObject.AddComponent<NumericInputControls>();
        if (inputField != null && titleText != null)
        {
            controls.Initialise(inputField, titleText, allowIntegersOnly: false, clickStepAmount: 0.1f);
        }
    }

    private void Start()
    {
        if (titleText != null)
        {
            titleText.text = settingName;
        }

        if (inputField != null)
        {
            inputField.contentType = TMP_InputField.ContentType.DecimalNumber;
            inputField.text = defaultValue.ToString();
            inputField.onValueChanged.AddListener(OnInputValueChanged);
            controls.SyncFromInput();
        }
        UpdateSettingState(defaultValue);
    }

    private void OnInputValueChanged(string newValue)
    {
        controls.SyncFromInput();
        // Unparseable text such as a lone "-" leaves the stored value unchanged, while an emptied
        // field stores 0.
        if (float.TryParse(newValue, out float convertedFloat))
        {
            UpdateSettingState(convertedFloat);
        }
        else if (string.IsNullOrEmpty(newValue))
        {
            UpdateSettingState(0f);
        }
    }

    private void UpdateSettingState(float value)
    {
        if (settingsManager != null)
        {
            settingsManager.SetFloat(settingsTag, value);
        }
    }
}
