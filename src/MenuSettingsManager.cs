/*
 * Builds settings menus at runtime by cloning row templates that sit as children of this object.
 * Register appends settings to a per-instance list, records parsed defaults in static dictionaries
 * for the IsDefault checks, and seeds missing values into the UISettingsManager. LoadMenu,
 * BeginCustomMenu and LoadBalancedMenu open a menu by tag into a scrolling content container and
 * track what they create in activeInstances. Opening the tag that is already open calls ClearMenu
 * instead, which destroys those objects. While a menu is open, a transform named Controls under
 * the parent canvas is hidden, and ClearMenu shows it again.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using static Bralarel.WelveRel.EndlessConfiguration;
using UnityEngine;
using UnityEngine.UI;

    public class MenuSettingsManager : MonoBehaviour
    {
        /// <summary>
        /// Row templates are found by child name in Awake. A missing one stays null, and settings
        /// of that type then get no row.
        /// </summary>
        private GameObject templateFloat;
        private GameObject templateInteger;
        private GameObject templateBool;
        private GameObject templateDropdown;
        
        /// <summary>
        /// Read from the parent object. When it is null, Register and ResetConfiguredSettings fall
        /// back to UISettingsManager.instance, but LoadMenu reads only this field and otherwise
        /// shows parsed defaults.
        /// </summary>
        private UISettingsManager settingsManager;

        private Transform contentContainer;

        /// <summary>
        /// Every Register call appends here without looking for an earlier entry, so registering
        /// the same setting twice yields two rows in its menu.
        /// </summary>
        private List<SettingData> registeredSettings = new List<SettingData>();
        /// <summary>
        /// Objects to destroy when the menu closes or changes. Rows placed inside a dropdown are
        /// left out because destroying the dropdown removes them with it.
        /// </summary>
        private List<GameObject> activeInstances = new List<GameObject>();

        /// <summary>
        /// Tag of the open menu, or null when none is open. It is compared ignoring case, which
        /// turns a repeated open into a close.
        /// </summary>
        private string activeMenuTag = null;
        /// <summary>
        /// Cached result of GetControls. It stays null until a match is found, so a failed search
        /// repeats on every later call.
        /// </summary>
        private Transform controls = null;

        private void Awake()
        {
            settingsManager = transform.parent?.GetComponent<UISettingsManager>();
            templateFloat = transform.Find("TemplateFloat")?.gameObject;
            templateInteger = transform.Find("TemplateInteger")?.gameObject;
            templateBool = transform.Find("TemplateBool")?.gameObject;
            templateDropdown = transform.Find("TemplateDropdown")?.gameObject;
            SetupContentContainer();
        }

        /// <summary>
        /// Reuses a child named Content when there is one. Otherwise it creates one anchored across
        /// the top edge with a top pivot, so it keeps the parent's width and grows downward from
        /// the top.
        /// </summary>
        private void SetupContentContainer()
        {
            Transform existing = transform.Find("Content");
            if (existing != null)
            {
                contentContainer = existing;
            }
            else
            {
                GameObject contentObj = new GameObject("Content", typeof(RectTransform));
                contentContainer = contentObj.transform;
                contentContainer.SetParent(transform, false);

                RectTransform rt = contentContainer.GetComponent<RectTransform>();
                rt.anchorMin = new Vector2(0f, 1f);
                rt.anchorMax = new Vector2(1f, 1f);
                rt.pivot = new Vector2(0.5f, 1f);
                rt.anchoredPosition = Vector2.zero;
                rt.sizeDelta = new Vector2(0f, rt.sizeDelta.y);

                // The layout settings of this object's VerticalLayoutGroup are copied to the new
                // container so rows stack the same way. The ContentSizeFitter sizes the
                // container's height to its rows, which gives a ScrollRect a height to scroll.
                // Without a source layout the container gets neither component.
                VerticalLayoutGroup sourceLayout = GetComponent<VerticalLayoutGroup>();
                if (sourceLayout != null)
                {
                    VerticalLayoutGroup vLayout = contentObj.AddComponent<VerticalLayoutGroup>();
                    vLayout.padding = sourceLayout.padding;
                    vLayout.spacing = sourceLayout.spacing;
                    vLayout.childAlignment = sourceLayout.childAlignment;
                    vLayout.childControlWidth = sourceLayout.childControlWidth;
                    vLayout.childControlHeight = sourceLayout.childControlHeight;
                    vLayout.childScaleWidth = sourceLayout.childScaleWidth;
                    vLayout.childScaleHeight = sourceLayout.childScaleHeight;
                    vLayout.childForceExpandWidth = sourceLayout.childForceExpandWidth;
                    vLayout.childForceExpandHeight = sourceLayout.childForceExpandHeight;
                    vLayout.reverseArrangement = sourceLayout.reverseArrangement;

                    ContentSizeFitter fitter = contentObj.AddComponent<ContentSizeFitter>();
                    fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
                }
            }

            ScrollRect scrollRect;
            // This object itself serves as the viewport. A RectMask2D is added only when no mask
            // of either kind exists, so rows scrolled out of view are clipped.
            if (TryGetComponent(out scrollRect))
            {
                scrollRect.content = contentContainer.GetComponent<RectTransform>();
                scrollRect.viewport = GetComponent<RectTransform>();
            }

            if (GetComponent<RectMask2D>() == null && GetComponent<Mask>() == null)
            {
                gameObject.AddComponent<RectMask2D>();
            }
        }

        /// <summary>
        /// Parsing the default string decides everything here. A default that fails to parse for
        /// its type is still stored in the list, but it sets no static default and seeds nothing,
        /// so the IsDefault check for that tag stays false. Numbers are parsed with the current
        /// culture's format.
        /// </summary>
        public void Register(string menuTag, string displayName, string settingTag, SettingType settingType, string defaultValue, string dropdownName = "")
        {
            SettingData data = new SettingData
            {
                menuTag = menuTag,
                displayName = displayName,
                settingTag = settingTag,
                settingType = settingType,
                defaultValue = defaultValue,
                dropdownName = dropdownName
            };

            registeredSettings.Add(data);

            bool parsedBool; if (settingType == SettingType.Bool && bool.TryParse(defaultValue, out parsedBool)) boolDefaults[settingTag] = parsedBool;
            int parsedInt; if (settingType == SettingType.Integer && int.TryParse(defaultValue, out parsedInt)) intDefaults[settingTag] = parsedInt;
            float parsedFloat; if (settingType == SettingType.Float && float.TryParse(defaultValue, out parsedFloat)) floatDefaults[settingTag] = parsedFloat;

            // A value is written only when the manager has none under that tag, and the cached
            // value in CustomUIManager wins over the default. For example, Integer tag x with
            // default 3, no stored int and SettingCounts[x] = 7 stores 7; with no cache entry it
            // stores 3.
            UISettingsManager manager = settingsManager != null ? settingsManager : UISettingsManager.instance;
            if (manager == null)
                return;

            int intDefault;
            if (settingType == SettingType.Integer && int.TryParse(defaultValue, out intDefault) && !manager.HasInt(settingTag))
            {
                int cached;
                manager.SetInt(settingTag, CustomUIManager.SettingCounts.TryGetValue(settingTag, out cached) ? cached : intDefault);
            }

            float floatDefault;
            if (settingType == SettingType.Float && float.TryParse(defaultValue, out floatDefault) && !manager.HasFloat(settingTag))
            {
                float cached;
                manager.SetFloat(settingTag, CustomUIManager.SettingFloats.TryGetValue(settingTag, out cached) ? cached : floatDefault);
            }

            bool boolDefault;
            if (settingType == SettingType.Bool && bool.TryParse(defaultValue, out boolDefault) && !manager.HasBool(settingTag))
            {
                bool cached;
                manager.SetBool(settingTag, CustomUIManager.SettingToggles.TryGetValue(settingTag, out cached) ? cached : boolDefault);
            }
        }

        /// <summary>
        /// Writes each registered default back to both the manager and the CustomUIManager cache,
        /// skipping every entry whose tag equals excludedTag ignoring case. Only the plain setting
        /// tags are reset, never the slot_ tags that LoadMenu can derive.
        /// </summary>
        public void ResetConfiguredSettings(string excludedTag)
        {
            UISettingsManager manager = settingsManager != null ? settingsManager : UISettingsManager.instance;
            if (manager == null)
                return;

            for (int i = 0; i < registeredSettings.Count; i++)
            {
                SettingData data = registeredSettings[i];
                if (string.Equals(data.settingTag, excludedTag, StringComparison.OrdinalIgnoreCase))
                    continue;

                bool boolDefault;
                if (data.settingType == SettingType.Bool && bool.TryParse(data.defaultValue, out boolDefault))
                {
                    manager.SetBool(data.settingTag, boolDefault);
                    CustomUIManager.SettingToggles[data.settingTag] = boolDefault;
                }

                int intDefault;
                if (data.settingType == SettingType.Integer && int.TryParse(data.defaultValue, out intDefault))
                {
                    manager.SetInt(data.settingTag, intDefault);
                    CustomUIManager.SettingCounts[data.settingTag] = intDefault;
                }

                float floatDefault;
                if (data.settingType == SettingType.Float && float.TryParse(data.defaultValue, out floatDefault))
                {
                    manager.SetFloat(data.settingTag, floatDefault);
                    CustomUIManager.SettingFloats[data.settingTag] = floatDefault;
                }
            }
        }

        /// <summary>
        /// Lets a caller fill the container itself. When the tag is already open, it closes the
        /// menu and returns null, so a null result means the menu was toggled off. Otherwise the
        /// old rows are destroyed, Controls is hidden and the empty container is returned.
        /// </summary>
        public Transform BeginCustomMenu(string menuTag)
        {
            if (contentContainer == null) SetupContentContainer();

            if (string.Equals(activeMenuTag, menuTag, StringComparison.OrdinalIgnoreCase))
            {
                ClearMenu();
                return null;
            }

            foreach (var inst in activeInstances)
            {
                if (inst != null) Destroy(inst);
            }
            activeInstances.Clear();
            activeMenuTag = menuTag;

            var controlsTransform = GetControls();
            if (controlsTransform != null) controlsTransform.gameObject.SetActive(false);

            return contentContainer;
        }

        /// <summary>
        /// Clones go into activeInstances so the next close or menu change destroys them. Returns
        /// null when the integer template or the parent is missing.
        /// </summary>
        public GameObject CreateIntegerInstance(Transform parent)
        {
            if (templateInteger == null || parent == null) return null;
            GameObject go = Instantiate(templateInteger, parent);
            activeInstances.Add(go);
            return go;
        }

        /// <summary>
        /// This toggle check has to come before LoadMenu. Without it, a repeated call would let
        /// LoadMenu close the menu and then still add the requirements label to the empty
        /// container.
        /// </summary>
        public void LoadBalancedMenu(string menuTag, string requirements)
        {
            if (string.Equals(activeMenuTag, menuTag, StringComparison.OrdinalIgnoreCase))
            {
                ClearMenu();
                return;
            }

            LoadMenu(menuTag);
            if (contentContainer == null)
                return;

            Transform controlsTemplate = GetControls();
            if (controlsTemplate == null)
                return;

            // The Controls object is cloned only as a source of text layout. LoadMenu has just
            // deactivated it, so the clone starts inactive until the SetActive call below.
            GameObject label = Instantiate(controlsTemplate.gameObject, contentContainer);
            label.name = "Requirements";

            // The height is the tallest text's preferred height plus 12, never below 50: a text
            // wanting 80 gives 92, one wanting 30 gives 50. Both TMP and legacy texts get the
            // requirements string and may overflow instead of truncating.
            float desiredHeight = 50f;

            TMPro.TMP_Text[] tmpTexts = label.GetComponentsInChildren<TMPro.TMP_Text>(true);
            for (int i = 0; i < tmpTexts.Length; i++)
            {
                tmpTexts[i].text = requirements;
                tmpTexts[i].overflowMode = TMPro.TextOverflowModes.Overflow;
                desiredHeight = Mathf.Max(desiredHeight, tmpTexts[i].preferredHeight + 12f);
            }

            Text[] legacyTexts = label.GetComponentsInChildren<Text>(true);
            for (int i = 0; i < legacyTexts.Length; i++)
            {
                legacyTexts[i].text = requirements;
                legacyTexts[i].horizontalOverflow = HorizontalWrapMode.Overflow;
                legacyTexts[i].verticalOverflow = VerticalWrapMode.Overflow;
                desiredHeight = Mathf.Max(desiredHeight, legacyTexts[i].preferredHeight + 12f);
            }

            LayoutElement layout = label.GetComponent<LayoutElement>();
            if (layout == null) layout = label.AddComponent<LayoutElement>();
            layout.minHeight = desiredHeight;
            layout.preferredHeight = desiredHeight;

            label.SetActive(true);
            // Placed first so the label sits above the setting rows. The layout is rebuilt at once
            // so the new height applies this frame.
            label.transform.SetAsFirstSibling();
            LayoutRebuilder.ForceRebuildLayoutImmediate(contentContainer as RectTransform);
            activeInstances.Add(label);
        }

        /// <summary>
        /// Searches the whole parent canvas, inactive objects included, and takes the first
        /// transform named Controls in any case. The hit is cached in controls.
        /// </summary>
        private Transform GetControls()
        {
            if (controls != null) return controls;
            Canvas canvas = GetComponentInParent<Canvas>(true);
            if (canvas == null) return null;
            Transform[] allT = canvas.GetComponentsInChildren<Transform>(true);
            for (int i = 0; i < allT.Length; i++)
                if (string.Equals(allT[i].name, "Controls", StringComparison.OrdinalIgnoreCase))
                    return controls = allT[i];
            return null;
        }

        /// <summary>
        /// Shared close step for every menu opener: destroys the tracked objects, marks no menu as
        /// open and shows Controls again.
        /// </summary>
        private void ClearMenu()
        {
            for (int i = 0; i < activeInstances.Count; i++)
            {
                if (activeInstances[i] != null) Destroy(activeInstances[i]);
            }
            activeInstances.Clear();
            activeMenuTag = null;

            Transform controlsTransform = GetControls();
            if (controlsTransform != null) controlsTransform.gameObject.SetActive(true);
        }

        /// <summary>
        /// Static, so defaults registered on any MenuSettingsManager are visible to the static
        /// IsDefault checks. A later registration of the same tag overwrites the earlier default.
        /// </summary>
        private static readonly Dictionary<string, bool> boolDefaults = new Dictionary<string, bool>();
        private static readonly Dictionary<string, int> intDefaults = new Dictionary<string, int>();
        private static readonly Dictionary<string, float> floatDefaults = new Dictionary<string, float>();

        /// <summary>
        /// Returns false for a tag never registered with a parsable default, whatever the value.
        /// </summary>
        public static bool IsDefaultBool(string settingTag, bool value)
        {
            bool def;
            return boolDefaults.TryGetValue(settingTag, out def) && value == def;
        }

        public static bool IsDefaultInt(string settingTag, int value)
        {
            int def;
            return intDefaults.TryGetValue(settingTag, out def) && value == def;
        }

        /// <summary>
        /// Compares exactly, so a value that differs from the default only by rounding counts as
        /// changed.
        /// </summary>
        public static bool IsDefaultFloat(string settingTag, float value)
        {
            float def;
            return floatDefaults.TryGetValue(settingTag, out def) && value == def;
        }

        /// <summary>
        /// A slot of -1 builds rows bound to the registered tags; any other slot rebinds each row
        /// to a slot_-prefixed tag. Only settings whose menuTag equals the argument exactly, case
        /// included, get rows, although the open-menu check ignores case.
        /// </summary>
        public void LoadMenu(string menuTag, int slot = -1)
        {
            if (contentContainer == null) SetupContentContainer();

            if (string.Equals(activeMenuTag, menuTag, StringComparison.OrdinalIgnoreCase))
            {
                ClearMenu();
                return;
            }

            for (int i = 0; i < activeInstances.Count; i++)
            {
                if (activeInstances[i] != null) Destroy(activeInstances[i]);
            }
            activeInstances.Clear();
            activeMenuTag = menuTag;

            Transform controlsTransform = GetControls();
            if (controlsTransform != null) controlsTransform.gameObject.SetActive(false);

            // Dropdowns are created fresh on each call and keyed by name, so all settings that
            // share a dropdownName land in one dropdown.
            Dictionary<string, Transform> activeDropdowns = new Dictionary<string, Transform>();

            foreach (SettingData data in registeredSettings)
            {
                if (data.menuTag != menuTag) continue;

                bool showInitially = true;
                Transform parent = contentContainer;

                if (!string.IsNullOrEmpty(data.dropdownName))
                {
                    // Rows with a dropdownName start hidden, whichever parent they end up with.
                    showInitially = false;
                    // Without a dropdown template the row's parent stays the content container,
                    // though it still starts hidden, and it is tracked as a row there.
                    if (!activeDropdowns.TryGetValue(data.dropdownName, out parent))
                    {
                        parent = contentContainer;
                        if (templateDropdown != null)
                        {
                            GameObject ddInstance = Instantiate(templateDropdown, contentContainer);
                            ddInstance.name = data.dropdownName;
                            
                            Transform titleTransform = ddInstance.transform.Find("Title");
                            if (titleTransform != null)
                            {
                                TMPro.TMP_Text tmpTxt;
                                if (titleTransform.TryGetComponent(out tmpTxt))
                                {
                                    tmpTxt.text = data.dropdownName;
                                }
                                else
                                {
                                    Text legTxt;
                                    if (titleTransform.TryGetComponent(out legTxt))
                                    {
                                        legTxt.text = data.dropdownName;
                                    }
                                }
                            }
                            
                            ddInstance.SetActive(true);
                            
                            activeDropdowns[data.dropdownName] = ddInstance.transform;
                            parent = ddInstance.transform;
                            activeInstances.Add(ddInstance); // Track the dropdown itself
                        }
                    }
                }

                // The template is chosen by type. A type outside these three leaves template null,
                // and the setting gets no row.
                GameObject template = null;
                switch (data.settingType)
                {
                    case SettingType.Integer: template = templateInteger; break;
                    case SettingType.Float: template = templateFloat; break;
                    case SettingType.Bool: template = templateBool; break;
                }

                if (template != null)
                {
                    GameObject instance = Instantiate(template, parent);
                    MonoBehaviour templateComp = null;
                    object valueObj = null;
                    
                    string instanceTag = data.settingTag;
                    // For example, menuTag Speed, settingTag speed_max and slot 2 give the prefix
                    // speed_, the suffix max and the tag slot_2_max. A tag without the prefix is
                    // kept whole, so speed_max under menu Other becomes slot_2_speed_max.
                    if (slot != -1)
                    {
                        // Strip the menu prefix.
                        string suffix = instanceTag;
                        string prefix = data.menuTag.ToLower() + "_";
                        
                        if (suffix.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                        {
                            suffix = suffix.Substring(prefix.Length);
                        }
                        
                        instanceTag = $"slot_{slot}_{suffix}";
                    }

                    if (data.settingType == SettingType.Integer)
                    {
                        templateComp = instance.GetComponent<TemplateInteger>();
                        int dfl; 
                        int def = int.TryParse(data.defaultValue, out dfl) ? dfl : 0;
                        // The row's defaultValue field receives the value currently stored under
                        // the instance tag. It falls back to the parsed default, which is 0, 0f or
                        // false when the string does not parse.
                        valueObj = settingsManager != null ? settingsManager.GetInt(instanceTag, def) : def;
                    }
                    else if (data.settingType == SettingType.Float)
                    {
                        templateComp = instance.GetComponent<TemplateFloat>();
                        float dfl; 
                        float def = float.TryParse(data.defaultValue, out dfl) ? dfl : 0f;
                        valueObj = settingsManager != null ? settingsManager.GetFloat(instanceTag, def) : def;
                    }
                    else if (data.settingType == SettingType.Bool)
                    {
                        templateComp = instance.GetComponent<TemplateBool>();
                        bool dfl; 
                        bool def = bool.TryParse(data.defaultValue, out dfl) ? dfl : false;
                        valueObj = settingsManager != null ? settingsManager.GetBool(instanceTag, def) : def;
                    }

                    // Fields that the template type lacks are skipped silently, so a renamed field
                    // leaves that value unset without any error.
                    if (templateComp != null)
                    {
                        SetPrivateField(templateComp, "settingName", data.displayName);
                        SetPrivateField(templateComp, "settingsTag", instanceTag);
                        SetPrivateField(templateComp, "defaultValue", valueObj);
                    }

                    // When the template is inactive, the clone's Awake and OnEnable run only at
                    // this call, after the fields above are set.
                    instance.SetActive(showInitially);
                    // For Bool rows in a menu tagged with a -BALANCED suffix, the suffix is cut
                    // off, so Speed-BALANCED gives Speed. The row is passed on with the plain
                    // setting tag, not the slot tag.
                    if (data.settingType == SettingType.Bool && data.menuTag.EndsWith("-BALANCED", StringComparison.OrdinalIgnoreCase))
                    {
                        string baseTag = data.menuTag.Substring(0, data.menuTag.Length - "-BALANCED".Length);
                        BalancedMode.AddToggleMetal(instance.transform, baseTag, data.settingTag);
                    }
                    // A dropdown row is tracked only when it fell back to the content container
                    // because there is no dropdown template. Rows inside a dropdown are destroyed
                    // along with it.
                    if (string.IsNullOrEmpty(data.dropdownName) || parent == contentContainer)
                    {
                        activeInstances.Add(instance);
                    }
                }
            }
        }

        /// <summary>
        /// Looks only at non-public instance fields declared on the object's runtime type. Private
        /// fields of a base class are not found this way, and the call then does nothing.
        /// </summary>
        private void SetPrivateField(object target, string fieldName, object value)
        {
            FieldInfo field = target.GetType().GetField(fieldName, BindingFlags.Instance | BindingFlags.NonPublic);
            if (field != null)
            {
                field.SetValue(target, value);
            }
        }

        /// <summary>
        /// Holds one Register call's arguments as given. The default stays a string, so LoadMenu
        /// and ResetConfiguredSettings parse it again each time they use it.
        /// </summary>
        private class SettingData
        {
            public string menuTag;
            public string displayName;
            public string settingTag;
            public SettingType settingType;
            public string defaultValue;
            public string dropdownName;
        }
    }
