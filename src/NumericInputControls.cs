using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;

/// <summary>
/// Click-to-step controls of a numeric row: a left click on the row raises the value by the step
/// and a right click lowers it. The new value is written to the input field's text, so the row's
/// own onValueChanged listener stores it.
/// </summary>
public class NumericInputControls : MonoBehaviour, IPointerClickHandler
{
    private TMP_InputField inputField;
    private bool integersOnly;
    private float step;
    private float value;

    /// <summary>
    /// The title is the row's label and needs nothing from these controls: a click on it reaches
    /// the row, while the input field keeps its own clicks for typing.
    /// </summary>
    public void Initialise(TMP_InputField input, TMP_Text title, bool allowIntegersOnly, float clickStepAmount)
    {
        inputField = input;
        integersOnly = allowIntegersOnly;
        step = clickStepAmount;
    }

    /// <summary>
    /// Reads the field's text into the value. Empty text reads 0; text that is not a number keeps
    /// the last value.
    /// </summary>
    public void SyncFromInput()
    {
        if (inputField == null) return;
        float parsed;
        if (float.TryParse(inputField.text, out parsed)) value = parsed;
        else if (string.IsNullOrEmpty(inputField.text)) value = 0f;
    }

    public void OnPointerClick(PointerEventData eventData)
    {
        if (inputField == null) return;
        if (eventData.button == PointerEventData.InputButton.Left) value += step;
        else if (eventData.button == PointerEventData.InputButton.Right) value -= step;
        else return;
        // Integer rows round, so a value typed as "2.6" steps to 4 and shows whole numbers only.
        if (integersOnly) value = Mathf.Round(value);
        inputField.text = integersOnly ? Mathf.RoundToInt(value).ToString() : value.ToString();
    }
}
