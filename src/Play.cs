/*
 * Drives a menu button whose label reads RANDOM or CLIMB, depending on whether the random
 * container's primary value is above zero. In RANDOM mode a press empties the ordering queue
 * through a private list read by reflection, then refills it with randomly chosen regions. Either
 * way the press then closes the enclosing settings menu. Pointer enter and exit tween the label's
 * scale and colour, with only one coroutine running at a time. Awake records the label's starting
 * look, and both the tween and OnDisable return to it.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

public class Play : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    /// <summary>
    /// Null when OrderingContainer has no non-public instance field by this name; ClearQueue then
    /// leaves the queue untouched.
    /// </summary>
    private static readonly FieldInfo ActiveSlotsField = typeof(OrderingContainer).GetField("activeSlots", BindingFlags.Instance | BindingFlags.NonPublic);

    [SerializeField]
    private AnimationCurve hoverCurve = AnimationCurve.EaseInOut(0f, 0f, 1f, 1f);

    [SerializeField]
    private float hoverDuration = 0.18f;

    [SerializeField]
    private float hoverScale = 1.15f;

    [SerializeField]
    private Color hoverColor = Color.red;

    private Button button;
    private TMP_Text label;
    private Vector3 originalScale;
    private Color originalColor;
    private Coroutine hoverAnimation;

    private void Awake()
    {
        button = GetComponent<Button>();
        if (button == null) button = gameObject.AddComponent<Button>();
        // Inactive children are searched too. With no label found, the hover tween, the OnDisable
        // reset and the label text updates all do nothing.
        label = GetComponentInChildren<TMP_Text>(true);
        if (label != null)
        {
            originalScale = label.transform.localScale;
            originalColor = label.color;
        }
        button.onClick.AddListener(Press);
        UpdateLabel();
    }

    private void OnDisable()
    {
        // The hover tween halts when the menu closes, so the label takes its own look back here.
        if (label == null) return;
        label.transform.localScale = originalScale;
        label.color = originalColor;
    }

    private void OnDestroy()
    {
        if (button != null) button.onClick.RemoveListener(Press);
    }

    private void Update()
    {
        // Checked every frame, so the label keeps up with the random container's value as it
        // changes.
        UpdateLabel();
    }

    public void OnPointerEnter(PointerEventData eventData) => AnimateHover(true);
    public void OnPointerExit(PointerEventData eventData) => AnimateHover(false);

    private void Press()
    {
        RandomContainer random = RandomContainer.Instance ?? FindObjectOfType<RandomContainer>(true);
        // With no random container, or a value of zero or less, the press skips the queue and only
        // closes the menu.
        if (random != null && random.PrimaryValue > 0)
        {
            ClearQueue();
            AddRandomRegions(random.GetRandomCount());
        }
        AnimateHover(false);
        CloseMenu();
    }

    private void UpdateLabel()
    {
        if (label == null) return;
        RandomContainer random = RandomContainer.Instance ?? FindObjectOfType<RandomContainer>(true);
        label.text = random != null && random.PrimaryValue > 0 ? "RANDOM" : "CLIMB";
    }

    private void AnimateHover(bool entering)
    {
        if (label == null) return;
        // Stopping the running tween first keeps two coroutines from writing the label at once.
        // The new tween starts from wherever the label is now.
        if (hoverAnimation != null) StopCoroutine(hoverAnimation);
        hoverAnimation = StartCoroutine(AnimateHoverRoutine(entering));
    }

    private IEnumerator AnimateHoverRoutine(bool entering)
    {
        Vector3 startScale = label.transform.localScale;
        Color startColor = label.color;
        Vector3 endScale = entering ? originalScale * hoverScale : originalScale;
        Color endColor = entering ? hoverColor : originalColor;
        float elapsed = 0f;
        while (elapsed < hoverDuration)
        {
            // Unscaled time keeps the tween moving while Time.timeScale is zero.
            elapsed += Time.unscaledDeltaTime;
            float t = hoverCurve.Evaluate(Mathf.Clamp01(elapsed / hoverDuration));
            // LerpUnclamped lets a curve that overshoots 1 push the scale past hoverScale, while
            // Color.Lerp clamps t. With the default 0.18 s and 0.09 s elapsed, the ease curve
            // gives 0.5, so entering from rest scales the label to 1.075 times its original size.
            label.transform.localScale = Vector3.LerpUnclamped(startScale, endScale, t);
            label.color = Color.Lerp(startColor, endColor, t);
            yield return null;
        }
        // Snaps to the exact end values, since the last frame can stop short of t = 1.
        label.transform.localScale = endScale;
        label.color = endColor;
    }

    private static void ClearQueue()
    {
        OrderingContainer ordering = OrderingContainer.instance;
        if (ordering == null || ActiveSlotsField == null) return;
        IList slots = ActiveSlotsField.GetValue(ordering) as IList;
        while (slots != null && slots.Count > 0) ordering.RemoveSlotAt(0);
    }

    private static void AddRandomRegions(int count)
    {
        OrderingContainer ordering = OrderingContainer.instance;
        if (ordering == null || count <= 0) return;
        // Each slot gets its own random pick, and every slot is added with the flag set to true.
        for (int i = 0; i < count; i++) ordering.AddSlot(SubTabContainer.GetRandomSliderSelection(), true);
    }

    private void CloseMenu()
    {
        UISettingsManager menu = GetComponentInParent<UISettingsManager>();
        if (menu == null) menu = FindObjectOfType<UISettingsManager>(true);
        if (menu == null) return;
        // Invoking the overlay's click runs whatever closing logic is attached to it. Without an
        // overlay, the menu object is simply deactivated.
        Button overlay = menu.transform.Find("MenuBackgroundOverlay")?.GetComponent<Button>();
        if (overlay != null) overlay.onClick.Invoke();
        else menu.gameObject.SetActive(false);
    }
}
