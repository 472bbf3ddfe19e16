/*
 * Drives a whole-number slider that picks a count, with an optional second handle that turns the
 * pick into a random range. A middle-button press on any handle calls ToggleSecondHandle, which
 * either clones the primary slider as an overlay showing only its handle or destroys that clone,
 * then fades the handle labels to red or back. Both sliders' value events refresh the "Number"
 * labels, and GetRandomCount reads the primary value alone or draws between the two handles.
 */
using System.Collections.Generic;
using System.Collections;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;

public class RandomContainer : MonoBehaviour
{
    public static RandomContainer Instance { get; private set; }

    [SerializeField] private float textFadeDuration = 0.18f;
    [SerializeField] private int secondHandleOffset = 5;

    private Slider slider;
    private Slider secondarySlider;
    private RectTransform primaryHandle;
    private RectTransform secondaryHandle;
    private TMP_Text primaryNumber;
    private TMP_Text secondaryNumber;
    private Coroutine textFade;
    /// <summary>
    /// Each label's color is stored once, when first seen, and never updated, so fading back to
    /// white restores that first color.
    /// </summary>
    private readonly Dictionary<TMP_Text, Color> originalTextColors = new Dictionary<TMP_Text, Color>();

    public int PrimaryValue => slider == null ? 0 : Mathf.RoundToInt(slider.value);
    public bool HasSecondHandle => secondarySlider != null;

    private void Awake()
    {
        Instance = this;
        slider = GetComponentInChildren<Slider>(true);
        if (slider == null) return;

        slider.wholeNumbers = true;
        primaryHandle = slider.handleRect;
        primaryNumber = FindNumber(primaryHandle);
        AddHandleInput(primaryHandle);
        slider.onValueChanged.AddListener(OnSliderValueChanged);
        CacheTextColors();
        UpdateNumbers();
    }

    private void OnDestroy()
    {
        if (slider != null) slider.onValueChanged.RemoveListener(OnSliderValueChanged);
        if (secondarySlider != null) secondarySlider.onValueChanged.RemoveListener(OnSecondarySliderValueChanged);
        if (Instance == this) Instance = null;
    }

    public int GetRandomCount()
    {
        if (!HasSecondHandle) return PrimaryValue;

        int secondValue = Mathf.RoundToInt(secondarySlider.value);
        // Integer Random.Range excludes its upper bound, hence the +1: handles at 8 and 3 give Min
        // 3 and Max 9, so results run from 3 to 8 inclusive whichever handle is higher.
        return Random.Range(Mathf.Min(PrimaryValue, secondValue), Mathf.Max(PrimaryValue, secondValue) + 1);
    }

    private void ToggleSecondHandle()
    {
        if (slider == null || primaryHandle == null) return;
        if (secondarySlider == null) CreateSecondSlider();
        else RemoveSecondSlider();
        // Read after the toggle, so red means a second handle now exists and white means it was
        // just removed.
        StartTextFade(secondarySlider != null ? Color.red : Color.white);
    }

    private void CreateSecondSlider()
    {
        GameObject copy = Instantiate(slider.gameObject, slider.transform.parent);
        copy.name = "Secondary Slider";
        copy.transform.SetAsLastSibling();

        secondarySlider = copy.GetComponent<Slider>();
        secondarySlider.wholeNumbers = true;
        secondarySlider.minValue = slider.minValue;
        secondarySlider.maxValue = slider.maxValue;
        // The second handle starts secondHandleOffset steps past the first, kept inside the
        // slider's range: with the default 5, a primary value of 8 on a 0 to 10 slider puts it at
        // 10.
        secondarySlider.value = Mathf.Clamp(PrimaryValue + secondHandleOffset, Mathf.RoundToInt(slider.minValue), Mathf.RoundToInt(slider.maxValue));
        secondaryHandle = secondarySlider.handleRect;
        secondaryNumber = FindNumber(secondaryHandle);
        HideSecondaryBar();
        AddHandleInput(secondaryHandle);
        secondarySlider.onValueChanged.AddListener(OnSecondarySliderValueChanged);
        CacheTextColors();
        UpdateNumbers();
    }

    private void RemoveSecondSlider()
    {
        // Clearing the fields right away makes HasSecondHandle false at once, so GetRandomCount
        // falls back to the primary value even before the destroyed object is gone.
        secondarySlider.onValueChanged.RemoveListener(OnSecondarySliderValueChanged);
        Destroy(secondarySlider.gameObject);
        secondarySlider = null;
        secondaryHandle = null;
        secondaryNumber = null;
    }

    private void HideSecondaryBar()
    {
        Graphic[] graphics = secondarySlider.GetComponentsInChildren<Graphic>(true);
        foreach (Graphic graphic in graphics)
        {
            // Everything except the handle and its children turns transparent and stops taking
            // raycasts, so only the second handle is seen and clickable over the primary track.
            bool isInsideHandle = graphic.transform == secondaryHandle || graphic.transform.IsChildOf(secondaryHandle);
            if (isInsideHandle) continue;

            Color color = graphic.color;
            color.a = 0f;
            graphic.color = color;
            graphic.raycastTarget = false;
        }
    }

    private void AddHandleInput(RectTransform handle)
    {
        if (handle == null) return;

        HandleInput input = handle.GetComponent<HandleInput>();
        // A cloned handle may already carry a HandleInput copied from the primary, so one is added
        // only when missing, and Initialize points it at this container either way.
        if (input == null) input = handle.gameObject.AddComponent<HandleInput>();
        input.Initialize(this);
    }

    private void OnSliderValueChanged(float value)
    {
        UpdateNumbers();
    }

    private void OnSecondarySliderValueChanged(float value)
    {
        UpdateNumbers();
    }

    private void UpdateNumbers()
    {
        SetNumber(primaryNumber, PrimaryValue);
        if (secondarySlider != null) SetNumber(secondaryNumber, Mathf.RoundToInt(secondarySlider.value));
    }

    private void CacheTextColors()
    {
        CacheTextColor(primaryNumber);
        CacheTextColor(secondaryNumber);
    }

    private void CacheTextColor(TMP_Text text)
    {
        if (text != null && !originalTextColors.ContainsKey(text)) originalTextColors.Add(text, text.color);
    }

    private void StartTextFade(Color targetColor)
    {
        if (textFade != null) StopCoroutine(textFade);
        textFade = StartCoroutine(FadeTextColors(targetColor));
    }

    private IEnumerator FadeTextColors(Color targetColor)
    {
        CacheTextColors();

        Dictionary<TMP_Text, Color> currentColors = new Dictionary<TMP_Text, Color>();
        foreach (KeyValuePair<TMP_Text, Color> pair in originalTextColors)
        {
            // Each fade starts from the labels' present colors, so a fade cut short by another
            // toggle carries on from where it stopped.
            if (pair.Key != null) currentColors[pair.Key] = pair.Key.color;
        }

        float elapsed = 0f;
        while (elapsed < textFadeDuration)
        {
            // Unscaled time keeps the fade running while Time.timeScale is zero; once
            // textFadeDuration has passed t reaches 1 and the loop ends on the target color.
            elapsed += Time.unscaledDeltaTime;
            float t = Mathf.Clamp01(elapsed / textFadeDuration);

            foreach (KeyValuePair<TMP_Text, Color> pair in currentColors)
            {
                // Skips labels whose objects are gone, such as the number of a destroyed second
                // slider.
                if (pair.Key == null) continue;

                // White means return to each label's cached color; any other target takes only its
                // RGB and keeps the cached alpha.
                Color end = targetColor == Color.white
                    ? originalTextColors[pair.Key]
                    : new Color(targetColor.r, targetColor.g, targetColor.b, originalTextColors[pair.Key].a);
                pair.Key.color = Color.Lerp(pair.Value, end, t);
            }

            yield return null;
        }
    }

    private static TMP_Text FindNumber(Transform handle)
    {
        return handle == null ? null : handle.Find("Number")?.GetComponent<TMP_Text>();
    }

    private static void SetNumber(TMP_Text text, int value)
    {
        if (text != null) text.text = value.ToString();
    }

    private class HandleInput : MonoBehaviour, IPointerDownHandler
    {
        private RandomContainer owner;

        public void Initialize(RandomContainer container)
        {
            owner = container;
        }

        public void OnPointerDown(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Middle || Input.GetMouseButtonDown(2))
            {
                owner?.ToggleSecondHandle();
            }
        }
    }
}
