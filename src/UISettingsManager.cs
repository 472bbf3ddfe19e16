/*
 * Keeps one in-memory store each of int, float, string and bool settings keyed by name, published
 * through the static instance, plus a count of active slots. Slots live in the same stores under
 * the keys slot_{n}_contents and slot_{n}_loops: add_slot_to_end appends at the count, remove_slot
 * shifts later slots down, and ClearSlots drops every slot_ key. The Copy methods and
 * RestoreSettings snapshot and replace all four stores. Each enable also builds a full-screen dark
 * overlay behind the menu that closes the menu when clicked.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class UISettingsManager : MonoBehaviour
{
    private Dictionary<string, int> intSettings = new Dictionary<string, int>();
    private Dictionary<string, float> floatSettings = new Dictionary<string, float>();
    private Dictionary<string, string> stringSettings = new Dictionary<string, string>();
    private Dictionary<string, bool> boolSettings = new Dictionary<string, bool>();
    private int activeSlotCount;
    private GameObject bgOverlay;

    public static UISettingsManager instance;

    private void Awake()
    {
        instance = this;
    }

    private void OnEnable()
    {
        instance = this;
        SetupBackgroundOverlay();
    }

    private void SetupBackgroundOverlay()
    {
        // Removing any earlier overlay keeps just one when the menu is enabled again.
        if (bgOverlay != null) Destroy(bgOverlay);
        
        bgOverlay = new GameObject("MenuBackgroundOverlay");
        bgOverlay.transform.SetParent(transform, false);
        // As first sibling it draws behind the menu's other children, while clicks that miss them
        // land on it.
        bgOverlay.transform.SetAsFirstSibling();
        
        RectTransform rect = bgOverlay.AddComponent<RectTransform>();
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.offsetMin = Vector2.zero;
        rect.offsetMax = Vector2.zero;
        
        Image img = bgOverlay.AddComponent<Image>();
        img.color = new Color(0.05f, 0.05f, 0.05f, 0.99f);

        Button closeButton = bgOverlay.AddComponent<Button>();
        closeButton.transition = Selectable.Transition.None;
        closeButton.onClick.AddListener(() => 
        {
            closeButton.interactable = false;
            // The overlay is moved out from under this object before it is deactivated, and made
            // non-interactable so further clicks are ignored during its 0.1 second delayed
            // destroy.
            bgOverlay.transform.SetParent(transform.parent, false);
            Destroy(bgOverlay, 0.1f);
            bgOverlay = null;
            gameObject.SetActive(false);
        });
    }

    public void SetInt(string key, int value)
    {
        if (string.IsNullOrEmpty(key)) return;
        intSettings[key] = value;
    }

    public bool HasInt(string key) => intSettings.ContainsKey(key);

    public bool HasFloat(string key) => floatSettings.ContainsKey(key);

    public bool HasBool(string key) => boolSettings.ContainsKey(key);

    public int GetInt(string key, int defaultValue = 0)
    {
        return intSettings.TryGetValue(key, out int value) ? value : defaultValue;
    }

    public void SetFloat(string key, float value)
    {
        if (string.IsNullOrEmpty(key)) return;
        // NaN and infinite values are dropped, leaving any earlier value for the key in place.
        if (float.IsNaN(value) || float.IsInfinity(value)) return;
        floatSettings[key] = value;
    }

    public float GetFloat(string key, float defaultValue = 0f)
    {
        return floatSettings.TryGetValue(key, out float value) ? value : defaultValue;
    }

    public void SetString(string key, string value)
    {
        if (string.IsNullOrEmpty(key)) return;
        stringSettings[key] = value ?? string.Empty;
    }

    public string GetString(string key, string defaultValue = "")
    {
        return stringSettings.TryGetValue(key, out string value) ? value : defaultValue;
    }

    public void SetBool(string key, bool value)
    {
        if (string.IsNullOrEmpty(key)) return;
        boolSettings[key] = value;
    }

    public bool GetBool(string key, bool defaultValue = false)
    {
        return boolSettings.TryGetValue(key, out bool value) ? value : defaultValue;
    }

    /// <summary>
    /// Each copy is a new dictionary, so callers can change it without touching the stores.
    /// </summary>
    public Dictionary<string, int> CopyInts() => new Dictionary<string, int>(intSettings);
    public Dictionary<string, float> CopyFloats() => new Dictionary<string, float>(floatSettings);
    public Dictionary<string, string> CopyStrings() => new Dictionary<string, string>(stringSettings);
    public Dictionary<string, bool> CopyBools() => new Dictionary<string, bool>(boolSettings);

    public void RestoreSettings(Dictionary<string, int> ints, Dictionary<string, float> floats, Dictionary<string, string> strings, Dictionary<string, bool> bools)
    {
        // Keys missing from the given dictionaries are removed, and a null dictionary leaves that
        // store empty.
        intSettings.Clear();
        floatSettings.Clear();
        stringSettings.Clear();
        boolSettings.Clear();

        CopyInto(intSettings, ints);
        CopyInto(floatSettings, floats);
        CopyInto(stringSettings, strings);
        CopyInto(boolSettings, bools);
    }

    public void ClearSlots()
    {
        RemoveSlotKeys(intSettings);
        RemoveSlotKeys(floatSettings);
        RemoveSlotKeys(stringSettings);
        RemoveSlotKeys(boolSettings);
        activeSlotCount = 0;
    }

    public void SetActiveSlotCount(int count)
    {
        // Clamped to 0 through OrderingContainer.MaxSlots, the same bound add_slot_to_end checks.
        activeSlotCount = Mathf.Clamp(count, 0, OrderingContainer.MaxSlots);
    }

    public void add_slot_to_end(string logical_name)
    {
        if (activeSlotCount >= OrderingContainer.MaxSlots)
        {
            return;
        }

        // New slots get one loop; with three active slots, the name goes to slot_3_contents and
        // the count becomes 4.
        SetString($"slot_{activeSlotCount}_contents", logical_name);
        SetInt($"slot_{activeSlotCount}_loops", 1);
        activeSlotCount++;
    }

    public void remove_slot(int slot_index)
    {
        if (slot_index < 0 || slot_index >= activeSlotCount)
        {
            return;
        }

        // Shifts each later slot down one place, then resets the freed last one: removing slot 1
        // of 4 copies slot 2 into 1 and slot 3 into 2, and slot 3 becomes "None" with 0 loops.
        for (int i = slot_index; i < activeSlotCount - 1; i++)
        {
            SetString($"slot_{i}_contents", GetString($"slot_{i + 1}_contents", ""));
            SetInt($"slot_{i}_loops", GetInt($"slot_{i + 1}_loops", 0));
        }

        SetString($"slot_{activeSlotCount - 1}_contents", "None");
        SetInt($"slot_{activeSlotCount - 1}_loops", 0);
        activeSlotCount--;
    }

    private static void CopyInto<T>(Dictionary<string, T> destination, Dictionary<string, T> source)
    {
        if (source == null) return;

        foreach (KeyValuePair<string, T> pair in source)
        {
            destination[pair.Key] = pair.Value;
        }
    }

    private static void RemoveSlotKeys<T>(Dictionary<string, T> values)
    {
        List<string> keys = new List<string>();
        foreach (string key in values.Keys)
        {
            // Keys are gathered first because a dictionary cannot be changed while it is being
            // enumerated, and the prefix test ignores case.
            if (key.StartsWith("slot_", System.StringComparison.OrdinalIgnoreCase))
            {
                keys.Add(key);
            }
        }

        for (int i = 0; i < keys.Count; i++)
        {
            values.Remove(keys[i]);
        }
    }
}
