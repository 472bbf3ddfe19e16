/*
 * Makes a UI object a clickable collapsible section. Child 0 always stays active as the header,
 * and every later child is shown or hidden together. Awake applies the serialized start state, and
 * each click flips that state and rebuilds the layout up through the RectTransform parents.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class CollapsibleContainer: MonoBehaviour, IPointerClickHandler
{
    [SerializeField] private bool startExpanded = true;
    private bool isExpanded;
    private RectTransform rectTransform;

    private void Awake()
    {
        rectTransform = GetComponent<RectTransform>();
        isExpanded = startExpanded;
        UpdateVisibility();
    }

    public void OnPointerClick(PointerEventData eventData)
    {
        // Only a raycast hit on this object itself toggles the section, so a click that lands on a
        // child graphic returns here.
        if (eventData.pointerCurrentRaycast.gameObject != gameObject) return;
        Toggle();
    }

    public void Toggle()
    {        
        isExpanded = !isExpanded;
        UpdateVisibility();
        RebuildLayouts(rectTransform);
    }

    private void UpdateVisibility()
    {
        int childCount = transform.childCount;

        // Index 0 (Header) remains visible, others toggle
        if (childCount > 0)
        {
            transform.GetChild(0).gameObject.SetActive(true);
        }

        for (int i = 1; i < childCount; i++)
        {
            transform.GetChild(i).gameObject.SetActive(isExpanded);
        }
    }

    private void RebuildLayouts(RectTransform rect)
    {
        while (rect != null)
        {
            LayoutRebuilder.ForceRebuildLayoutImmediate(rect);
            Canvas.ForceUpdateCanvases();
            rect = rect.parent as RectTransform;
        }
    }
}
