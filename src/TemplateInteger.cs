/*
 * Binds a child "Input" field to an integer setting stored under settingsTag in UISettingsManager,
 * with a child "Title" as its label. Awake looks up both children and attaches a
 * NumericInputControls component. Start fills in the label and default value, hooks the change
 * listener and stores the default. Each later edit re-syncs the controls, then stores the parsed
 * integer, or 0 when the field is empty.
 */
using TMPro;
using UnityEngine;

public class TemplateInteger : MonoBehaviour
{
    [SerializeField]
    private string settingName = "Integer Setting";

    [SerializeField]
    private string settingsTag = "default_int";

    [SerializeField]
    private int defaultValue = 0;

    private TMP_Text titleText;
    private TMP_InputField inputField;
    private UISettingsManager settingsManager;
    private NumericInputControls controls;

    private void Awake()
    {
        settingsManager = UISettingsManager.instance;
        Transform title = transform.Find("Title");
        if (title != null)
        {
            titleText = title.GetComponent<TMP_Text>();
        }

        Transform input = transform.Find("Input");
        if (input != null)
        {
            inputField = input.GetComponent<TMP_InputField>();
        }

        // The component is added even when a child is missing, so Start and OnInputValueChanged
        // always have one to call.
        controls = gameObject.AddComponent<NumericInputControls>();

        if (inputField != null && titleText != null)
        {
            controls.Initialise(inputField, titleText, true, 1f);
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
            inputField.contentType = TMP_InputField.ContentType.IntegerNumber;
            inputField.text = defaultValue.ToString();
            inputField.onValueChanged.AddListener(OnInputValueChanged);
            controls.SyncFromInput();
        }

        // Runs even without an input field, so the tag holds the default after Start.
        UpdateSettingState(defaultValue);
    }

    private void OnInputValueChanged(string newValue)
    {
        controls.SyncFromInput();
        // Text such as "-" mid-typing neither parses nor is empty, so the stored value keeps its
        // previous number.
        if (int.TryParse(newValue, out int parsed))
        {
            UpdateSettingState(parsed);
        }
        else if (string.IsNullOrEmpty(newValue))
        {
            UpdateSettingState(0);
        }
    }

    private void UpdateSettingState(int value)
    {
        // The manager is read once in Awake; if no instance existed then, every update is dropped.
        if (settingsManager != null)
        {
            settingsManager.SetInt(settingsTag, value);
        }
    }
}
