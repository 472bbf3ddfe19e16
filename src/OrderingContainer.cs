using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Run order panel: keeps the ordered region slots with one slot button each, and mirrors them
/// into the settings manager's "slot_N_contents" and "slot_N_loops" keys.
/// </summary>
public class OrderingContainer : MonoBehaviour
{
    /// <summary>
    /// The settings manager holds 50 slots, so further adds are ignored here as well.
    /// </summary>
    internal const int MaxSlots = 50;

    public static OrderingContainer instance;

    private readonly List<string> activeSlots = new List<string>();
    private readonly List<RemoveOnClick> buttons = new List<RemoveOnClick>();
    private RemoveOnClick template;

    /// <summary>
    /// The first RemoveOnClick below this object is the slot template. It is kept inactive and
    /// copied beside itself for every slot.
    /// </summary>
    private void Awake()
    {
        instance = this;
        template = GetComponentInChildren<RemoveOnClick>(true);
        if (template != null) template.gameObject.SetActive(false);
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    /// <summary>
    /// Appends the region as the last slot with its button; a new slot gets one loop.
    /// </summary>
    public void AddSlot(string region, bool isRandom)
    {
        if (activeSlots.Count >= MaxSlots) return;
        activeSlots.Add(region);
        buttons.Add(CreateButton(activeSlots.Count - 1, region, isRandom));
        if (UISettingsManager.instance != null) UISettingsManager.instance.add_slot_to_end(region);
    }

    /// <summary>
    /// Removes the slot and its button. Later buttons move down one index, as the manager's slots
    /// and their loops do.
    /// </summary>
    public void RemoveSlotAt(int index)
    {
        if (index < 0 || index >= activeSlots.Count) return;
        activeSlots.RemoveAt(index);
        if (buttons[index] != null) Destroy(buttons[index].gameObject);
        buttons.RemoveAt(index);
        for (int i = index; i < buttons.Count; i++)
        {
            if (buttons[i] != null) buttons[i].UpdateSlotIndex(i);
        }
        if (UISettingsManager.instance != null) UISettingsManager.instance.remove_slot(index);
    }

    /// <summary>
    /// Empties the run order, then adds the regions in order; random options become random slots.
    /// </summary>
    public void ReplaceSlots(List<string> slots)
    {
        // Removing from the end leaves no later button to re-index.
        while (activeSlots.Count > 0) RemoveSlotAt(activeSlots.Count - 1);
        if (slots == null) return;
        for (int i = 0; i < slots.Count; i++) AddSlot(slots[i], SubTabContainer.IsRandomOption(slots[i]));
    }

    /// <summary>
    /// Without a template the slot is still kept, with no button.
    /// </summary>
    private RemoveOnClick CreateButton(int index, string region, bool isRandom)
    {
        if (template == null) return null;
        GameObject copy = Instantiate(template.gameObject, template.transform.parent);
        copy.SetActive(true);
        RemoveOnClick button = copy.GetComponent<RemoveOnClick>();
        button.Initialize(index, region, this, isRandom);
        return button;
    }
}
