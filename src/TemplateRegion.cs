/*
 * A clickable menu tile for one region that shows its title, registers the region's settings and
 * per-subregion settings, and reacts to pointer input. Awake caches the title graphic and the
 * MenuSettingsManager found under the parent Canvas. Start sets the title, registers settings once
 * (guarded by registered), registers the tile with SubTabContainer and colours the title by
 * randomizability. Configure renames the tile, replaces its subregion lists, clears the registered
 * flag and refreshes the title. Template tiles skip registration and recolouring. Hovering scales
 * the title, and clicks toggle randomizability, open the menu or add an ordering slot.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class TemplateRegion : MonoBehaviour, IPointerClickHandler, IPointerEnterHandler, IPointerExitHandler
{
    [SerializeField]
    private string regionName = "Silos";

    [SerializeField]
    private string displayName = "";

    [SerializeField]
    private int defaultLoops = 1;

    [SerializeField]
    private float defaultLengthMult = 1f;

    [SerializeField]
    private bool balanced = true;

    [SerializeField]
    private bool useHeight = true;

    [SerializeField]
    private bool useLoops;

    [SerializeField]
    private int bronzeAmount = 2000;

    [SerializeField]
    private int silverAmount = 5000;

    [SerializeField]
    private int goldAmount = 10000;

    [SerializeField]
    private int platinumAmount = 15000;

    [SerializeField]
    private int amounts;

    [SerializeField]
    private string[] subregionKeys = new string[0];

    [SerializeField]
    private string[] subregionDisplayNames = new string[0];

    [SerializeField]
    private float hoverDuration = 0.16f;

    [SerializeField]
    private float hoverScale = 1.12f;

    [SerializeField]
    private AnimationCurve hoverCurve = AnimationCurve.EaseInOut(0f, 0f, 1f, 1f);

    private TMP_Text titleTMP;
    private Text titleText;
    private Transform titleTransform;
    private MenuSettingsManager menuSettingsManager;
    private Coroutine hoverCoroutine;
    private Vector3 titleScale;
    private bool registered;

    public string RegionName => regionName;
    public string DisplayName => string.IsNullOrEmpty(displayName) ? regionName : displayName;
    /// <summary>
    /// Both subregion properties return copies, so callers cannot alter the serialized arrays.
    /// </summary>
    public string[] SubregionKeys => Copy(subregionKeys);
    public string[] SubregionDisplayNames => Copy(subregionDisplayNames);
    public bool Balanced => balanced;
    public bool UseHeight => useHeight;
    public bool UseLoops => useLoops;
    public int BronzeAmount => bronzeAmount;
    public int SilverAmount => silverAmount;
    public int GoldAmount => goldAmount;
    public int PlatinumAmount => platinumAmount;
    /// <summary>
    /// Find returns the first child with that name, so only that child counts, and only while it is
    /// itself inactive.
    /// </summary>
    public bool IsTemplate => string.Equals(regionName, "Template", StringComparison.OrdinalIgnoreCase)
        || (!gameObject.activeSelf && transform.parent != null && transform.parent.Find("TemplateRegion") == transform);

    private void Awake()
    {
        // Inactive objects are included in both searches; a null result makes registration and
        // OpenMenu do nothing.
        menuSettingsManager = GetComponentInParent<Canvas>(true)?.GetComponentInChildren<MenuSettingsManager>(true);
        // A child named "Title" is preferred and "Text" is the fallback.
        titleTransform = transform.Find("Title") ?? transform.Find("Text");
        if (titleTransform != null)
        {
            // TMP text wins; the legacy Text is looked up only when no TMP_Text is present.
            if (!titleTransform.TryGetComponent(out titleTMP))
                titleTransform.TryGetComponent(out titleText);
            // Rest scale that the hover animation returns to and multiplies by hoverScale.
            titleScale = titleTransform.localScale;
        }
        SubTabContainer.RegisterRegion(this);
    }

    private void Start()
    {
        UpdateTitle();
        RegisterRegionSettings();
        // Runs in Start as well as Awake, after any Configure call made in between.
        SubTabContainer.RegisterRegion(this);
        RefreshRandomizableVisual();
    }

    public void Configure(string name, string title, string[] keys, string[] names, bool template)
    {
        // A template tile is always named "Template", which makes IsTemplate true whatever name is
        // passed.
        regionName = template ? "Template" : name;
        displayName = title;
        subregionKeys = Copy(keys);
        subregionDisplayNames = Copy(names);
        // Clearing the flag lets RegisterRegionSettings register again under the new name.
        registered = false;
        UpdateTitle();
    }

    public void RefreshRandomizableVisual()
    {
        // TMP_Text and Text both derive from Graphic, so either can be recoloured.
        Graphic graphic = titleTMP != null ? titleTMP : titleText;
        if (graphic == null || IsTemplate)
            return;

        graphic.color = SubTabContainer.IsRandomizable(regionName) ? Color.white : Color.red;
    }

    private void UpdateTitle()
    {
        if (titleTMP != null)
            titleTMP.text = DisplayName;
        else if (titleText != null)
            titleText.text = DisplayName;
    }

    private void RegisterRegionSettings()
    {
        // The registered flag keeps the settings from being registered twice.
        if (registered || IsTemplate || menuSettingsManager == null)
            return;

        registered = true;
        // Campaign merges other regions' subregions first so the loop below sees them.
        if (string.Equals(regionName, "Campaign", StringComparison.OrdinalIgnoreCase))
            AddCampaignSubregions();

        // For example, "Silos" gives keys like "silos_loops" and the section "SILOS SETTINGS",
        // using regionName when displayName is empty.
        string prefix = regionName.ToLowerInvariant();
        string section = DisplayName.ToUpperInvariant() + " SETTINGS";
        // The default loop count is clamped to at least 1, so defaultLoops 0 registers "1".
        menuSettingsManager.Register(regionName, "Loops", prefix + "_loops", SettingType.Integer, Mathf.Max(1, defaultLoops).ToString(), section);
        menuSettingsManager.Register(regionName, "Length Multiplier", prefix + "_length_mult", SettingType.Float, defaultLengthMult.ToString(), section);
        menuSettingsManager.Register(regionName, "Breakroom Amount", prefix + "_breakroom_amount", SettingType.Integer, "1", section);
        menuSettingsManager.Register(regionName, "Faces", prefix + "_faces", SettingType.Integer, "0", section);
        // Duct regions get no Remains setting.
        if (!string.Equals(regionName, "Duct", StringComparison.OrdinalIgnoreCase))
            menuSettingsManager.Register(regionName, "Remains", prefix + "_remains", SettingType.Integer, "0", section);
        menuSettingsManager.Register(regionName, "Unseen Tuocs", prefix + "_unseen", SettingType.Integer, "0", section);
        menuSettingsManager.Register(regionName, "Unseen Cimim", prefix + "_cimim", SettingType.Integer, "0", section);
        if (string.Equals(prefix, "checkpoint", StringComparison.OrdinalIgnoreCase))
        {
            menuSettingsManager.Register(regionName, "Save", prefix + "_save", SettingType.Bool, "false", section);
            menuSettingsManager.Register(regionName, "Experimental", prefix + "_experimental", SettingType.Bool, "false", section);
        }

        if (SubTabContainer.IsRandomOption(regionName))
        {
            // The key has no region prefix, so every random-option region registers the same key.
            menuSettingsManager.Register(regionName, "Reroll on Restart", "reroll_on_restart", SettingType.Bool, "false", section);
            if (string.Equals(regionName, "Random Shorts", StringComparison.OrdinalIgnoreCase))
                menuSettingsManager.Register(regionName, "Short Count", "short_count", SettingType.Integer, "3", section);
        }

        // The four names in IsDefaultExcluded pass false; all other regions pass true.
        SubTabContainer.EnsureRandomizable(regionName, !IsDefaultExcluded());
        BalancedMode.RegisterRegion(menuSettingsManager, this);

        List<string> keys = new List<string>(subregionKeys ?? new string[0]);
        List<string> names = new List<string>(subregionDisplayNames ?? new string[0]);
        // A plain region with no subregions becomes its own single subregion, e.g. Silos registers
        // "subregion_Silos_disabled".
        if (keys.Count == 0 && !SubTabContainer.IsRandomOption(regionName))
        {
            keys.Add(regionName);
            names.Add(DisplayName);
        }

        // With unequal list lengths the extra entries in the longer list are ignored; entries with
        // empty keys are skipped.
        int count = Mathf.Min(keys.Count, names.Count);
        for (int i = 0; i < count; i++)
        {
            if (string.IsNullOrEmpty(keys[i]))
                continue;
            string sub = names[i].ToUpperInvariant();
            // Keys carry no region prefix, so two regions sharing a subregion key register the
            // same keys.
            menuSettingsManager.Register(regionName, "Exclude", "subregion_" + keys[i] + "_disabled", SettingType.Bool, "false", sub);
            menuSettingsManager.Register(regionName, "Difficulty", "subregion_" + keys[i] + "_difficulty_mult", SettingType.Float, "1", sub);
            menuSettingsManager.Register(regionName, "Mass Speed", "subregion_" + keys[i] + "_mass_mult", SettingType.Float, "1", sub);
            menuSettingsManager.Register(regionName, "Space Compression", "subregion_" + keys[i] + "_space_mult", SettingType.Float, "1", sub);
        }
    }

    private void AddCampaignSubregions()
    {
        // Appends the subregions of the five listed regions from CachedRegions in listed order,
        // skipping empty keys and keys already present.
        List<string> keys = new List<string>(subregionKeys ?? new string[0]);
        List<string> names = new List<string>(subregionDisplayNames ?? new string[0]);
        string[] requested = { "Silos", "Pipeworks", "Habitation", "Abyss", "Nest" };
        foreach (string wanted in requested)
        {
            foreach (SubTabContainer.RegionRecord region in SubTabContainer.CachedRegions.Values)
            {
                if (region == null || !string.Equals(region.name, wanted, StringComparison.OrdinalIgnoreCase))
                    continue;
                // Only indices present in both arrays are used, so keys and names stay paired.
                int count = Mathf.Min(region.subregionKeys?.Length ?? 0, region.subregionDisplayNames?.Length ?? 0);
                for (int i = 0; i < count; i++)
                {
                    if (string.IsNullOrEmpty(region.subregionKeys[i]) || keys.Contains(region.subregionKeys[i]))
                        continue;
                    keys.Add(region.subregionKeys[i]);
                    names.Add(region.subregionDisplayNames[i]);
                }
            }
        }
        // Replacing both arrays together keeps keys and names index-aligned.
        subregionKeys = keys.ToArray();
        subregionDisplayNames = names.ToArray();
    }

    public void OnPointerClick(PointerEventData eventData)
    {
        if (eventData.button == PointerEventData.InputButton.Middle)
        {
            // A middle click flips randomizability, but is ignored for unbalanced regions unless
            // FullCustom is on.
            if (!Balanced && !BalancedMode.FullCustom)
                return;
            SubTabContainer.SetRandomizable(regionName, !SubTabContainer.IsRandomizable(regionName));
        }
        else if (eventData.pointerCurrentRaycast.gameObject != gameObject)
        {
            // A click whose raycast hit some other object than the tile itself, such as a child
            // graphic, opens the settings menu.
            OpenMenu();
        }
        else
        {
            // The same balanced gate applies to adding the region as an ordering slot.
            if (!Balanced && !BalancedMode.FullCustom)
                return;
            if (OrderingContainer.instance != null)
                OrderingContainer.instance.AddSlot(regionName, SubTabContainer.IsRandomOption(regionName));
        }
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        AnimateTitle(true);
        BalancedMode.ShowMetal(this);
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        AnimateTitle(false);
        BalancedMode.HideMetal();
    }

    private void AnimateTitle(bool entering)
    {
        if (titleTransform == null)
            return;
        // Stopping the running animation prevents two coroutines from writing the scale at once.
        if (hoverCoroutine != null)
            StopCoroutine(hoverCoroutine);
        hoverCoroutine = StartCoroutine(AnimateTitleRoutine(entering));
    }

    private IEnumerator AnimateTitleRoutine(bool entering)
    {
        // Starting from the current scale lets an interrupted hover reverse smoothly; with
        // titleScale 1 and hoverScale 1.12, entering ends at 1.12.
        Vector3 start = titleTransform.localScale;
        Vector3 end = entering ? titleScale * hoverScale : titleScale;
        float elapsed = 0f;
        while (elapsed < hoverDuration)
        {
            // Unscaled time keeps the animation running while Time.timeScale is 0.
            elapsed += Time.unscaledDeltaTime;
            float t = hoverCurve.Evaluate(Mathf.Clamp01(elapsed / hoverDuration));
            // LerpUnclamped lets a curve that overshoots 0 to 1 push the scale past its ends.
            titleTransform.localScale = Vector3.LerpUnclamped(start, end, t);
            yield return null;
        }
        // Snaps to the exact target; a hoverDuration of 0 or less skips the loop and jumps
        // straight here.
        titleTransform.localScale = end;
    }

    public void OpenMenu()
    {
        if (menuSettingsManager != null)
            BalancedMode.OpenRegionMenu(menuSettingsManager, this);
    }

    private bool IsDefaultExcluded()
    {
        return string.Equals(regionName, "Campaign", StringComparison.OrdinalIgnoreCase)
            || string.Equals(regionName, "Ladder", StringComparison.OrdinalIgnoreCase)
            || string.Equals(regionName, "Checkpoint", StringComparison.OrdinalIgnoreCase)
            || string.Equals(regionName, "Random Any", StringComparison.OrdinalIgnoreCase);
    }

    private static string[] Copy(string[] values)
    {
        // A null array yields an empty one, so callers never see null.
        if (values == null)
            return new string[0];
        string[] copy = new string[values.Length];
        Array.Copy(values, copy, values.Length);
        return copy;
    }
}
