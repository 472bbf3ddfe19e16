/*
 * Labels a slot widget with the first three letters of its region name in upper case, or "?" for a
 * random slot, and handles clicks on it. A middle click or Ctrl with left click removes the slot
 * through the owning OrderingContainer, or, without one, through UISettingsManager before
 * destroying this object. A plain left click opens the slot's menu in MenuSettingsManager, but
 * only while BalancedMode.FullCustom is set. Owners call UpdateSlotIndex when slots shift so
 * removals and menus target the right position.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using TMPro;
using UnityEngine.UI;

public class RemoveOnClick : MonoBehaviour, IPointerClickHandler
{
    [SerializeField] private int slotIndex;
    [SerializeField] private string regionName;
    private OrderingContainer container;
    private TMP_Text titleTMP;
    private Text titleText;
    private bool random;

    public void Initialize(int index, string region, OrderingContainer parentContainer, bool isRandom)
    {
        slotIndex = index;
        regionName = region;
        container = parentContainer;
        random = isRandom;
        UpdateVisuals();
    }

    public void UpdateSlotIndex(int newIndex)
    {
        slotIndex = newIndex;
    }

    private void UpdateVisuals()
    {
        string titleToSet = regionName ?? "";
        string safeTitle = "?";
        if (!random)
        {
            // Names shorter than three characters are used whole, so "Ab" shows as "AB", and a
            // null region shows an empty title.
            string three = titleToSet.Length >= 3 ? titleToSet.Substring(0, 3) : titleToSet;
            safeTitle = three.ToUpper();
        }

        // Looks for a child named Title, then one named Text, and falls back to this object
        // itself, trying TMP text first and legacy UI Text second.
        Transform titleTransform = transform.Find("Title") ?? transform.Find("Text");
        if (titleTransform != null)
        {
            if (titleTransform.TryGetComponent(out titleTMP))
            {
                titleTMP.text = safeTitle;
            }
            else if (titleTransform.TryGetComponent(out titleText))
            {
                titleText.text = safeTitle;
            }
        }
        else
        {
            if (TryGetComponent(out titleTMP)) titleTMP.text = safeTitle;
            else if (TryGetComponent(out titleText)) titleText.text = safeTitle;
        }
    }

    public void OnPointerClick(PointerEventData eventData)
    {
        bool isCtrlClick = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
        bool isMiddleClick = eventData.button == PointerEventData.InputButton.Middle;
        bool isLeftClick = eventData.button == PointerEventData.InputButton.Left;

        if (isMiddleClick || (isLeftClick && isCtrlClick))
        {
            if (container != null)
            {
                container.RemoveSlotAt(slotIndex);
            }
            else if (UISettingsManager.instance != null)
            {
                UISettingsManager.instance.remove_slot(slotIndex);
                Destroy(gameObject);
            }
        }
        else if (isLeftClick)
        {
            if (!BalancedMode.FullCustom) return;
            MenuSettingsManager menuSettingsManager = FindObjectOfType<MenuSettingsManager>();
            if (menuSettingsManager != null)
            {
                menuSettingsManager.LoadMenu(regionName, slotIndex);
            }
        }
    }
}
