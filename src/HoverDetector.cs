/*
 * Animates a child image named Image when the pointer enters or leaves this UI element. On enter
 * it fades the image's alpha in and tilts it 45 degrees; on exit it fades it out and tilts it
 * back. Fade and rotation each run as a coroutine whose handle is kept, so a new hover event stops
 * the running one and starts from the current alpha or angle instead of jumping. Without that
 * child image, hover events do nothing.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class HoverDetector : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    [SerializeField] private float fadeDuration = 0.15f;
    [SerializeField] private float toggleFadeDuration = 0.1f;
    [SerializeField] private Color enabledColor = Color.green;
    [SerializeField] private float rotationDuration = 0.16f;
    /// <summary>
    /// Overshoots to 1.15 at 65% of the duration and settles at 1. With the 45 degree target, the
    /// image swings to about 51.75 degrees before returning to 45.
    /// </summary>
    [SerializeField] private AnimationCurve rotationCurve = new AnimationCurve(
        new Keyframe(0f, 0f),
        new Keyframe(0.65f, 1.15f),
        new Keyframe(1f, 1f));

    public bool toggled;
    public string settingsTag = "default_bool";
    private Image targetImage;
    private Image buttonImage;
    private Color disabledColor;
    private Quaternion originalImageRotation;
    private Coroutine currentFadeCoroutine;
    private Coroutine rotationCoroutine;
    private bool imageHovered;
    private UISettingsManager settingsManager;

    private void Awake()
    {
        if (TryGetComponent(out buttonImage))
        {
            disabledColor = buttonImage.color;
        }

        // Transform.Find without a path searches only direct children named exactly Image. The
        // image starts fully transparent until hovered.
        Transform imageTransform = transform.Find("Image");
        if (imageTransform != null && imageTransform.TryGetComponent(out targetImage))
        {
            originalImageRotation = targetImage.transform.localRotation;
            SetImageAlpha(0f);
        }

        settingsManager = UISettingsManager.instance;
    }

    private void UpdateSettingState(bool isEnabled)
    {
        if (settingsManager != null)
        {
            settingsManager.SetBool(settingsTag, isEnabled);
        }
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        StartFade(1f);
        StartRotation(true);
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        StartFade(0f);
        StartRotation(false);
    }

    private void StartRotation(bool hovering)
    {
        if (targetImage == null) return;
        if (rotationCoroutine != null) StopCoroutine(rotationCoroutine);
        rotationCoroutine = StartCoroutine(RotateImage(hovering));
    }

    private IEnumerator RotateImage(bool hovering)
    {
        Quaternion startRotation = targetImage.transform.localRotation;
        // Starts from the current angle, so an interrupted swing continues from where it stopped.
        // The tilt is applied on top of the rest rotation captured in Awake.
        Quaternion endRotation = hovering ? originalImageRotation * Quaternion.Euler(0f, 0f, 45f) : originalImageRotation;
        float elapsed = 0f;

        while (elapsed < rotationDuration)
        {
            // Unscaled time keeps the swing running when Time.timeScale is 0, while the fade below
            // advances with scaled Time.deltaTime.
            elapsed += Time.unscaledDeltaTime;
            float t = rotationCurve.Evaluate(Mathf.Clamp01(elapsed / rotationDuration));
            // SlerpUnclamped lets curve values above 1 produce the overshoot instead of stopping
            // at the end rotation.
            targetImage.transform.localRotation = Quaternion.SlerpUnclamped(startRotation, endRotation, t);
            yield return null;
        }

        // Snaps to the exact end rotation, which also covers a rotationDuration of 0 or less,
        // where the loop never runs.
        targetImage.transform.localRotation = endRotation;
    }

    private void StartFade(float targetAlpha)
    {
        if (targetImage == null) return;
        if (currentFadeCoroutine != null)
        {
            StopCoroutine(currentFadeCoroutine);
        }
        currentFadeCoroutine = StartCoroutine(FadeRoutine(targetAlpha));
    }

    private IEnumerator FadeRoutine(float targetAlpha)
    {
        float startAlpha = targetImage.color.a;
        float elapsed = 0f;

        while (elapsed < fadeDuration)
        {
            elapsed += Time.deltaTime;
            // Mathf.Lerp clamps its factor, so the last frame cannot overshoot the target alpha.
            SetImageAlpha(Mathf.Lerp(startAlpha, targetAlpha, elapsed / fadeDuration));
            yield return null;
        }

        SetImageAlpha(targetAlpha);
    }

    private IEnumerator ToggleFadeRoutine(Color targetColor)
    {
        if (buttonImage == null) yield break;

        Color startColor = buttonImage.color;
        float elapsed = 0f;

        while (elapsed < toggleFadeDuration)
        {
            elapsed += Time.deltaTime;
            buttonImage.color = Color.Lerp(startColor, targetColor, elapsed / toggleFadeDuration);
            yield return null;
        }

        buttonImage.color = targetColor;
    }

    private void SetImageAlpha(float alpha)
    {
        // Color is a struct, so it is copied, changed and assigned back. Callers must already have
        // checked that targetImage is not null.
        Color c = targetImage.color;
        c.a = alpha;
        targetImage.color = c;
    }
}
