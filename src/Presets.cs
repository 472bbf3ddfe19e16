/*
 * Runs the presets menu. It reads named preset JSON files from a directory and builds one row per
 * preset from a cloned integer-setting row. Each row's editable title, Save, Load, Copy and Remove
 * buttons are wired to file operations. A preset captures CustomUIManager's static setting
 * dictionaries, overlaid with UISettingsManager's copies, along with the ordered slot contents.
 * Applying a preset pushes these back in a fixed sequence. Each row tracks its file path and last
 * committed name, and a rename moves the file. Every refresh first copies over presets from an
 * older folder beside the assembly, and it writes a "Current" preset when none exist.
 */
using System;
using System.Collections.Generic;
using System.IO;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Bralarel.WelveRel;
using static Bralarel.WelveRel.EndlessConfiguration;

public class Presets : MonoBehaviour, IPointerClickHandler
{
    /// <summary>
    /// A two-part extension, so the file name is trimmed twice to recover the preset name:
    /// "Hard.preset.json" becomes "Hard.preset", then "Hard".
    /// </summary>
    private const string Extension = ".preset.json";
    private static string PresetDirectory => ModDataPaths.PresetsDirectory;
    /// <summary>
    /// The older preset folder, located beside the loaded assembly. It is only read during
    /// migration.
    /// </summary>
    private static string LegacyPresetDirectory => Path.Combine(Path.GetDirectoryName(typeof(Presets).Assembly.Location), "Presets");

    [Serializable]
    public sealed class PresetData
    {
        public string name;
        public List<string> stringKeys = new List<string>();
        public List<string> stringValues = new List<string>();
        public List<string> intKeys = new List<string>();
        public List<int> intValues = new List<int>();
        public List<string> floatKeys = new List<string>();
        public List<float> floatValues = new List<float>();
        public List<string> boolKeys = new List<string>();
        public List<bool> boolValues = new List<bool>();
        /// <summary>
        /// Slot contents in queue order. Capture stops at the first empty slot, so there are no
        /// gaps.
        /// </summary>
        public List<string> slots = new List<string>();
    }

    /// <summary>
    /// savedName is the last committed name. The title field can hold different text while the user
    /// is editing.
    /// </summary>
    private sealed class PresetRow
    {
        public GameObject gameObject;
        public TMP_InputField title;
        public string filePath;
        public string savedName;
    }

    private MenuSettingsManager menu;
    /// <summary>
    /// The custom menu's content parent. It stays null until OpenMenu gets one from the menu
    /// manager.
    /// </summary>
    private Transform content;
    private readonly List<PresetRow> rows = new List<PresetRow>();

    private void Awake()
    {
        // Searches the whole parent canvas, inactive objects included, so the manager may be a
        // sibling rather than an ancestor.
        menu = GetComponentInParent<Canvas>(true)?.GetComponentInChildren<MenuSettingsManager>(true);
    }

    public void OnPointerClick(PointerEventData eventData)
    {
        if (eventData.button == PointerEventData.InputButton.Left) OpenMenu();
    }

    public void OpenMenu()
    {
        // If no menu manager was found, content stays null and nothing is built.
        content = menu?.BeginCustomMenu("Presets");
        if (content != null) Refresh();
    }

    private void Refresh()
    {
        if (content == null || menu == null) return;
        // Migration runs before reading, so legacy files show up in this same refresh.
        MigrateLegacyPresets();
        ClearRows();
        List<PresetData> presets = ReadPresets();
        // An empty list becomes a single "Current" preset of the live settings, which is also
        // written to disk, so the menu never opens blank.
        if (presets.Count == 0)
        {
            PresetData current = Capture("Current");
            WritePreset(current, GetPath(current.name));
            presets.Add(current);
        }
        for (int i = 0; i < presets.Count; i++) CreateRow(presets[i], GetPath(presets[i].name));
        // Forces the layout now so the new rows are positioned in this frame.
        LayoutRebuilder.ForceRebuildLayoutImmediate(content as RectTransform);
    }

    private List<PresetData> ReadPresets()
    {
        List<PresetData> presets = new List<PresetData>();
        try
        {
            // A missing directory yields an empty list, which Refresh then fills with "Current".
            if (!Directory.Exists(PresetDirectory)) return presets;
            string[] files = Directory.GetFiles(PresetDirectory, "*" + Extension, SearchOption.TopDirectoryOnly);
            for (int i = 0; i < files.Length; i++)
            {
                try
                {
                    // The inner catch logs and skips one unreadable file and keeps going. The
                    // outer catch covers listing the directory.
                    PresetData data = JsonUtility.FromJson<PresetData>(File.ReadAllText(files[i]));
                    if (data == null) continue;
                    // A blank stored name, or one that maps to another file, takes this file's name,
                    // as the row finds its file by it.
                    if (string.IsNullOrWhiteSpace(data.name) || GetPath(data.name) != files[i])
                        data.name = Path.GetFileNameWithoutExtension(Path.GetFileNameWithoutExtension(files[i]));
                    presets.Add(data);
                }
                catch (Exception ex) { Plugin.Log?.LogWarning(ex); }
            }
        }
        catch (Exception ex) { Plugin.Log?.LogWarning(ex); }
        // Case-insensitive order, so "alpha" and "Beta" sort the way a reader expects.
        presets.Sort((left, right) => string.Compare(left.name, right.name, StringComparison.OrdinalIgnoreCase));
        return presets;
    }

    private void ClearRows()
    {
        for (int i = 0; i < rows.Count; i++)
        {
            // Destroy takes effect at the end of the frame. Rows whose objects are already gone
            // are skipped by Unity's null check.
            if (rows[i].gameObject != null) Destroy(rows[i].gameObject);
        }
        rows.Clear();
    }

    private void CreateRow(PresetData data, string filePath)
    {
        // Clones the menu's integer-setting row as a template. If no row comes back, this preset
        // is not shown.
        GameObject row = menu.CreateIntegerInstance(content);
        if (row == null) return;
        row.name = "Preset " + data.name;
        // The row stays inactive until it is rebuilt, then is shown at the end of this method.
        row.SetActive(false);

        // The integer-setting behaviours are removed at once rather than at frame end, so the row
        // carries none of them by the time it is activated.
        TemplateInteger template = row.GetComponent<TemplateInteger>();
        if (template != null) DestroyImmediate(template);
        NumericInputControls controls = row.GetComponent<NumericInputControls>();
        if (controls != null) DestroyImmediate(controls);
        BuildActions(row);

        // The row's lambdas capture this object. A rename changes filePath and savedName here, and
        // later Save, Load and Copy presses read the updated values.
        PresetRow instance = new PresetRow { gameObject = row, filePath = filePath, savedName = data.name };
        instance.title = GetTitleInput(row);
        SetTitle(instance, data.name);
        if (instance.title != null)
            instance.title.onEndEdit.AddListener(value => Rename(instance, value));

        // The buttons were created by BuildActions under these same names, and Bind finds them by
        // name.
        Bind(row, "Save", () => Save(instance));
        Bind(row, "Load", () => Load(instance));
        Bind(row, "Copy", () => Copy(instance));
        Bind(row, "Remove", () => Remove(instance));

        PresetLocationOpener location = row.GetComponent<PresetLocationOpener>();
        if (location == null) location = row.AddComponent<PresetLocationOpener>();
        location.Configure(filePath);
        row.SetActive(true);
        rows.Add(instance);
    }

    private TMP_InputField GetTitleInput(GameObject row)
    {
        // Prefers a child named "Title". Without one, it falls back to the first input field
        // anywhere in the row, which may be null.
        Transform title = FindNamed(row.transform, "Title");
        if (title == null) return row.GetComponentInChildren<TMP_InputField>(true);
        TMP_InputField input = title.GetComponent<TMP_InputField>();
        if (input == null) input = title.gameObject.AddComponent<TMP_InputField>();
        TMP_Text text = title.GetComponent<TMP_Text>();
        if (text == null) text = title.GetComponentInChildren<TMP_Text>(true);
        // The field edits the title's existing text and shows no colour transition, so the title
        // keeps its plain look.
        if (text != null)
        {
            input.textComponent = text;
            input.targetGraphic = text;
            input.transition = Selectable.Transition.None;
        }
        return input;
    }

    private void BuildActions(GameObject row)
    {
        Transform input = FindNamed(row.transform, "Input");
        // Hides the template's numeric input area. The action strip takes its place.
        if (input != null) input.gameObject.SetActive(false);

        GameObject actions = new GameObject("Actions", typeof(RectTransform), typeof(HorizontalLayoutGroup));
        actions.transform.SetParent(row.transform, false);
        RectTransform rect = actions.GetComponent<RectTransform>();
        // Anchored to the bottom edge across the full width: 3 units up, 23 high, and 8 narrower
        // than the row.
        rect.anchorMin = new Vector2(0f, 0f);
        rect.anchorMax = new Vector2(1f, 0f);
        rect.pivot = new Vector2(0.5f, 0f);
        rect.anchoredPosition = new Vector2(0f, 3f);
        rect.sizeDelta = new Vector2(-8f, 23f);
        HorizontalLayoutGroup layout = actions.GetComponent<HorizontalLayoutGroup>();
        layout.spacing = 3f;
        layout.childAlignment = TextAnchor.MiddleCenter;
        // The layout controls the buttons' widths and spreads them evenly, with each button at
        // least 38 wide and 3 apart.
        layout.childControlWidth = true;
        layout.childForceExpandWidth = true;

        TMP_Text sourceText = row.GetComponentInChildren<TMP_Text>(true);
        Image sourceImage = row.GetComponent<Image>();
        CreateAction(actions.transform, "Save", sourceText, sourceImage);
        CreateAction(actions.transform, "Load", sourceText, sourceImage);
        CreateAction(actions.transform, "Copy", sourceText, sourceImage);
        CreateAction(actions.transform, "Remove", sourceText, sourceImage);
    }

    private static void CreateAction(Transform parent, string label, TMP_Text sourceText, Image sourceImage)
    {
        GameObject action = new GameObject(label, typeof(RectTransform), typeof(Image), typeof(Button), typeof(LayoutElement));
        action.transform.SetParent(parent, false);
        Image image = action.GetComponent<Image>();
        // Takes the row background's sprite and image type so the buttons match the row, then
        // tints them dark grey.
        if (sourceImage != null) { image.sprite = sourceImage.sprite; image.type = sourceImage.type; }
        image.color = new Color(0.22f, 0.22f, 0.22f, 1f);
        LayoutElement layout = action.GetComponent<LayoutElement>();
        layout.minWidth = 38f;

        GameObject textObject = new GameObject("Text", typeof(RectTransform), typeof(TextMeshProUGUI));
        textObject.transform.SetParent(action.transform, false);
        RectTransform rect = textObject.GetComponent<RectTransform>();
        rect.anchorMin = Vector2.zero; rect.anchorMax = Vector2.one; rect.offsetMin = Vector2.zero; rect.offsetMax = Vector2.zero;
        TextMeshProUGUI text = textObject.GetComponent<TextMeshProUGUI>();
        if (sourceText != null)
        {
            text.font = sourceText.font;
            text.fontSharedMaterial = sourceText.fontSharedMaterial;
            // Uses the row's font, with the size capped at 12 so the four labels fit.
            text.fontSize = Mathf.Min(sourceText.fontSize, 12f);
        }
        text.alignment = TextAlignmentOptions.Center;
        text.text = label;
        // The label takes no raycasts, so the button's image receives the clicks.
        text.raycastTarget = false;
    }

    private void Bind(GameObject row, string action, System.Action callback)
    {
        Transform found = FindNamed(row.transform, action);
        Button button = found != null ? found.GetComponent<Button>() : null;
        if (button == null) return;
        // Clearing the old listeners first keeps a reused button from firing more than one
        // callback.
        button.onClick.RemoveAllListeners();
        button.onClick.AddListener(() => callback());
        TMP_Text label = button.GetComponentInChildren<TMP_Text>(true);
        if (label != null) label.text = action;
    }

    private void Save(PresetRow row)
    {
        // Commits the title text before writing. If the name is taken or the move fails, nothing
        // is saved.
        if (!Rename(row, GetTitle(row))) return;
        PresetData data = Capture(row.savedName);
        WritePreset(data, row.filePath);
    }

    private void Load(PresetRow row)
    {
        try
        {
            if (!File.Exists(row.filePath)) return;
            // Reads the file fresh from disk, so Load applies the last saved state rather than
            // anything shown in the row.
            PresetData data = JsonUtility.FromJson<PresetData>(File.ReadAllText(row.filePath));
            if (data == null) return;
            Apply(data);
        }
        catch (Exception ex) { Plugin.Log?.LogWarning(ex); }
    }

    private void Copy(PresetRow row)
    {
        try
        {
            if (!File.Exists(row.filePath)) return;
            PresetData data = JsonUtility.FromJson<PresetData>(File.ReadAllText(row.filePath));
            if (data == null) return;
            // Names the copy after the source row, for example "Hard Copy", then "Hard Copy 2".
            data.name = GetUniqueName(row.savedName + " Copy");
            string path = GetPath(data.name);
            WritePreset(data, path);
            // The new row is appended at the end. It moves into sorted order only on the next
            // refresh.
            CreateRow(data, path);
            LayoutRebuilder.ForceRebuildLayoutImmediate(content as RectTransform);
        }
        catch (Exception ex) { Plugin.Log?.LogWarning(ex); }
    }

    private void Remove(PresetRow row)
    {
        // If the delete throws, the row stays. If the file is already missing, the row is removed
        // anyway.
        try { if (File.Exists(row.filePath)) File.Delete(row.filePath); }
        catch (Exception ex) { Plugin.Log?.LogWarning(ex); return; }
        rows.Remove(row);
        if (row.gameObject != null) Destroy(row.gameObject);
    }

    private bool Rename(PresetRow row, string requestedName)
    {
        // A blank entry keeps the current name, and surrounding spaces are trimmed.
        string name = string.IsNullOrWhiteSpace(requestedName) ? row.savedName : requestedName.Trim();
        // An unchanged name only resets the title text, for example after a stray edit, and counts
        // as success.
        if (string.Equals(name, row.savedName, StringComparison.Ordinal))
        {
            SetTitle(row, row.savedName);
            return true;
        }
        string newPath = GetPath(name);
        // Names are compared case-insensitively against every row, this one included. A change
        // only in letter case is therefore refused, like a clash with an existing file.
        if (File.Exists(newPath) || ContainsName(name))
        {
            SetTitle(row, row.savedName);
            return false;
        }
        try
        {
            // If the old file is gone, only the stored path and name change. The next save writes
            // the new file. A moved file takes the new name inside too, as its row is found by it.
            if (File.Exists(row.filePath))
            {
                File.Move(row.filePath, newPath);
                PresetData data = JsonUtility.FromJson<PresetData>(File.ReadAllText(newPath));
                data.name = name;
                WritePreset(data, newPath);
            }
            row.filePath = newPath;
            row.savedName = name;
            SetTitle(row, name);
            return true;
        }
        catch (Exception ex)
        {
            Plugin.Log?.LogWarning(ex);
            SetTitle(row, row.savedName);
            return false;
        }
    }

    private bool ContainsName(string name)
    {
        // Case-insensitive, matching how preset names behave as file names on case-insensitive
        // file systems.
        for (int i = 0; i < rows.Count; i++) if (string.Equals(rows[i].savedName, name, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    private string GetUniqueName(string baseName)
    {
        string name = baseName;
        int attempt = 2;
        while (ContainsName(name) || File.Exists(GetPath(name))) name = baseName + " " + attempt++;
        return name;
    }

    private static void WritePreset(PresetData data, string filePath)
    {
        try
        {
            // Creates both directories on each write, so saving works even if they were removed.
            // Errors are logged here and never reach callers.
            ModDataPaths.EnsureRootDirectory();
            Directory.CreateDirectory(PresetDirectory);
            // JSON is written pretty-printed, and any existing file at the path is overwritten.
            File.WriteAllText(filePath, JsonUtility.ToJson(data, true));
        }
        catch (Exception ex) { Plugin.Log?.LogWarning(ex); }
    }

    private static void MigrateLegacyPresets()
    {
        try
        {
            Directory.CreateDirectory(PresetDirectory);
            if (!Directory.Exists(LegacyPresetDirectory)) return;
            // Skips migration when both paths resolve to the same folder, so files are not copied
            // onto themselves.
            if (string.Equals(Path.GetFullPath(LegacyPresetDirectory), Path.GetFullPath(PresetDirectory), StringComparison.OrdinalIgnoreCase)) return;
            string[] files = Directory.GetFiles(LegacyPresetDirectory, "*" + Extension, SearchOption.TopDirectoryOnly);
            for (int i = 0; i < files.Length; i++)
            {
                string destination = Path.Combine(PresetDirectory, Path.GetFileName(files[i]));
                // Files are copied, not moved, and existing presets with the same file name are
                // left as they are. Running on every refresh only adds files that are missing.
                if (!File.Exists(destination)) File.Copy(files[i], destination);
            }
        }
        catch (Exception ex) { Plugin.Log?.LogWarning(ex); }
    }

    private static PresetData Capture(string name)
    {
        // Starts from copies of the static dictionaries. The manager's values then overwrite any
        // matching keys.
        Dictionary<string, int> ints = new Dictionary<string, int>(CustomUIManager.SettingCounts);
        Dictionary<string, float> floats = new Dictionary<string, float>(CustomUIManager.SettingFloats);
        Dictionary<string, string> strings = new Dictionary<string, string>(CustomUIManager.SettingStrings);
        Dictionary<string, bool> bools = new Dictionary<string, bool>(CustomUIManager.SettingToggles);
        UISettingsManager manager = UISettingsManager.instance;
        if (manager != null)
        {
            Merge(ints, manager.CopyInts());
            Merge(floats, manager.CopyFloats());
            Merge(strings, manager.CopyStrings());
            Merge(bools, manager.CopyBools());
        }

        PresetData data = new PresetData { name = name };
        Add(data.intKeys, data.intValues, ints);
        Add(data.floatKeys, data.floatValues, floats);
        Add(data.stringKeys, data.stringValues, strings);
        Add(data.boolKeys, data.boolValues, bools);
        // Slots are read from index 0 upward and stop at the first missing, empty or "None" entry.
        // For example, slot_0 "A", slot_1 "None", slot_2 "B" gives ["A"].
        for (int slot = 0; slot < OrderingContainer.MaxSlots; slot++)
        {
            string contents;
            if (!strings.TryGetValue("slot_" + slot + "_contents", out contents) ||
                string.IsNullOrEmpty(contents) ||
                string.Equals(contents, "None", StringComparison.OrdinalIgnoreCase))
                break;
            data.slots.Add(contents);
        }
        return data;
    }

    private static void Apply(PresetData data)
    {
        Dictionary<string, int> ints = Read(data.intKeys, data.intValues);
        Dictionary<string, float> floats = Read(data.floatKeys, data.floatValues);
        Dictionary<string, string> strings = Read(data.stringKeys, data.stringValues);
        Dictionary<string, bool> bools = Read(data.boolKeys, data.boolValues);
        // Writes the slot list into the string and int maps before any of them are pushed out, so
        // each slot's contents and loop count travel with the settings.
        RestoreSlotState(data, ints, strings);
        UISettingsManager manager = UISettingsManager.instance;
        // The manager is restored before and after the slot list is replaced. The shared count and
        // string dictionaries are replaced again at the end, so they finish with exactly the
        // preset's values even if the calls in between changed them.
        if (manager != null) manager.RestoreSettings(ints, floats, strings, bools);
        Replace(CustomUIManager.SettingCounts, ints);
        Replace(CustomUIManager.SettingFloats, floats);
        Replace(CustomUIManager.SettingStrings, strings);
        Replace(CustomUIManager.SettingToggles, bools);

        OrderingContainer.instance?.ReplaceSlots(data.slots);
        if (manager != null)
        {
            manager.RestoreSettings(ints, floats, strings, bools);
            manager.SetActiveSlotCount(data.slots == null ? 0 : data.slots.Count);
        }
        foreach (KeyValuePair<string, bool> pair in bools)
        {
            // A key such as "X_randomizable" sets the randomizable flag of "X" to the stored
            // value.
            if (pair.Key.EndsWith("_randomizable", StringComparison.OrdinalIgnoreCase))
                SubTabContainer.SetRandomizable(pair.Key.Substring(0, pair.Key.Length - "_randomizable".Length), pair.Value);
        }
        Replace(CustomUIManager.SettingCounts, ints);
        Replace(CustomUIManager.SettingStrings, strings);
        UpdateOrderedRegions();
        Canvas.ForceUpdateCanvases();
    }

    private static void RestoreSlotState(PresetData data, Dictionary<string, int> ints, Dictionary<string, string> strings)
    {
        if (data.slots == null) return;

        for (int slot = 0; slot < data.slots.Count && slot < OrderingContainer.MaxSlots; slot++)
        {
            string contents = data.slots[slot];
            // Skips empty or "None" entries and stops at MaxSlots, so extra saved slots are
            // ignored.
            if (string.IsNullOrEmpty(contents) || string.Equals(contents, "None", StringComparison.OrdinalIgnoreCase))
                continue;

            strings["slot_" + slot + "_contents"] = contents;
            string loopKey = "slot_" + slot + "_loops";
            int loops;
            // A missing loop count, or one below 1, becomes 1.
            if (!ints.TryGetValue(loopKey, out loops) || loops < 1) ints[loopKey] = 1;
        }
    }

    private static void Merge<T>(Dictionary<string, T> target, Dictionary<string, T> source)
    {
        if (source == null) return;
        // Source values win on duplicate keys. A null source changes nothing.
        foreach (KeyValuePair<string, T> pair in source) target[pair.Key] = pair.Value;
    }

    private static void Replace<T>(Dictionary<string, T> target, Dictionary<string, T> values)
    {
        // Clears and refills the same dictionary object, so any other code holding the static
        // dictionaries sees the new contents.
        target.Clear();
        Merge(target, values);
    }
    private static void Add<T>(List<string> keys, List<T> values, Dictionary<string, T> source)
    {
        // Pairs are written in dictionary enumeration order, one key and one value at the same
        // index.
        foreach (KeyValuePair<string, T> pair in source) { keys.Add(pair.Key); values.Add(pair.Value); }
    }
    private static Dictionary<string, T> Read<T>(List<string> keys, List<T> values)
    {
        Dictionary<string, T> result = new Dictionary<string, T>();
        if (keys == null || values == null) return result;
        // Mismatched lengths use only the shorter count. Empty keys are skipped, and a repeated
        // key keeps its last value.
        int count = Mathf.Min(keys.Count, values.Count);
        for (int i = 0; i < count; i++) if (!string.IsNullOrEmpty(keys[i])) result[keys[i]] = values[i];
        return result;
    }
    private static Transform FindNamed(Transform root, string name)
    {
        // Searches the root itself and all descendants, inactive ones included, and returns the
        // first case-insensitive name match.
        Transform[] children = root.GetComponentsInChildren<Transform>(true);
        for (int i = 0; i < children.Length; i++) if (string.Equals(children[i].name, name, StringComparison.OrdinalIgnoreCase)) return children[i];
        return null;
    }
    /// <summary>
    /// With no title field, Save keeps the current name.
    /// </summary>
    private static string GetTitle(PresetRow row) => row.title == null ? row.savedName : row.title.text;
    /// <summary>
    /// Sets the text without firing the field's change event.
    /// </summary>
    private static void SetTitle(PresetRow row, string title) { if (row.title != null) row.title.SetTextWithoutNotify(title); }
    private static string GetPath(string name)
    {
        // A blank name maps to "Current". Invalid file-name characters become underscores, so
        // "a/b" gives "a_b.preset.json" and shares a path with "a_b".
        string safe = string.IsNullOrWhiteSpace(name) ? "Current" : name.Trim();
        char[] invalid = Path.GetInvalidFileNameChars();
        for (int i = 0; i < invalid.Length; i++) safe = safe.Replace(invalid[i], '_');
        return Path.Combine(PresetDirectory, safe + Extension);
    }
}
