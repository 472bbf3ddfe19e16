using System;
using System.Collections.Generic;
using Bralarel.WelveRel;
using TMPro;
using UnityEngine;

/// <summary>
/// Balanced mode, the default way to build a run: unbalanced regions are left out, each balanced
/// region offers its modifiers, and a run's best height in a region earns an award tier. The
/// "full_custom" setting lifts these limits.
/// </summary>
public static class BalancedMode
{
    private const string FullCustomTag = "full_custom";
    private const string BalancedSuffix = "-BALANCED";

    private static readonly string[] TierNames = { "None", "Bronze", "Silver", "Gold", "Platinum" };

    /// <summary>
    /// The award heights a tile has by default, used for regions that no tile registered.
    /// </summary>
    private static readonly int[] DefaultAwards = { 2000, 5000, 10000, 15000 };

    private static readonly Dictionary<string, RegionInfo> Regions = new Dictionary<string, RegionInfo>(StringComparer.OrdinalIgnoreCase);
    private static readonly HashSet<string> RegisteredSettings = new HashSet<string>();
    /// <summary>
    /// The regions of the run being built, each with the first slot that plays it (-1 until a
    /// slot is applied).
    /// </summary>
    private static readonly Dictionary<string, int> RunSlots = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
    private static TMP_Text shownMetal;

    private sealed class RegionInfo
    {
        public bool balanced;
        public int[] awards;
    }

    /// <summary>
    /// The "full_custom" setting as CustomUIManager holds it, whether its row, a loaded preset or
    /// the closed menu put it there.
    /// </summary>
    public static bool FullCustom => EndlessConfiguration.CustomUIManager.GetToggleState(FullCustomTag);

    /// <summary>
    /// Called by every bool row; only "full_custom" concerns this class, the other modifiers are
    /// read from CustomUIManager where they are needed.
    /// </summary>
    public static void SetModifierSetting(string tag, bool value)
    {
        if (string.Equals(tag, FullCustomTag, StringComparison.OrdinalIgnoreCase)) EndlessConfiguration.CustomUIManager.SettingToggles[FullCustomTag] = value;
    }

    /// <summary>
    /// Registers the Full Custom setting once per menu and a balanced tile's Abyss Mode modifier,
    /// and remembers the tile's award heights.
    /// </summary>
    public static void RegisterRegion(MenuSettingsManager menu, TemplateRegion tile)
    {
        if (menu == null || tile == null) return;
        RegisterOnce(menu, "EndlessSettings", "Full Custom", FullCustomTag);
        if (tile.Balanced) RegisterOnce(menu, tile.RegionName + BalancedSuffix, "Abyss Mode", AbyssKey(tile.RegionName));
        Regions[tile.RegionName] = new RegionInfo { balanced = tile.Balanced, awards = Awards(tile) };
    }

    /// <summary>
    /// Full custom opens the region's own settings; otherwise its balanced menu, headed by the
    /// award heights and the best height reached.
    /// </summary>
    public static void OpenRegionMenu(MenuSettingsManager menu, TemplateRegion tile)
    {
        if (FullCustom)
        {
            menu.LoadMenu(tile.RegionName);
            return;
        }
        int[] awards = Awards(tile);
        string requirements = "";
        for (int i = 0; i < awards.Length; i++) requirements += $"{TierNames[i + 1]}: {awards[i]}\n";
        requirements += $"Best: {Mathf.RoundToInt(ModSaveData.GetCustomHeight(tile.RegionName))}";
        menu.LoadBalancedMenu(tile.RegionName + BalancedSuffix, requirements);
    }

    /// <summary>
    /// Only a registered unbalanced region is refused, and only outside full custom.
    /// </summary>
    public static bool CanUse(string region)
    {
        RegionInfo info;
        return FullCustom || !Regions.TryGetValue(region, out info) || info.balanced;
    }

    /// <summary>
    /// Starts a new run record; the slots of the run are then reported one by one.
    /// </summary>
    public static void BeginBuild()
    {
        RunSlots.Clear();
    }

    public static void NotifyResolved(string region, string selection)
    {
        if (!RunSlots.ContainsKey(region)) RunSlots[region] = -1;
    }

    public static void ApplySlot(string region, int slot)
    {
        int current;
        if (!RunSlots.TryGetValue(region, out current) || current < 0) RunSlots[region] = slot;
    }

    /// <summary>
    /// True while the region's "&lt;region&gt;_abyss_mode" toggle is on; the death floor is then held.
    /// </summary>
    public static bool IsAbyssMode(string logicalRegionName)
    {
        return !string.IsNullOrEmpty(logicalRegionName) && EndlessConfiguration.CustomUIManager.GetToggleState(AbyssKey(logicalRegionName));
    }

    /// <summary>
    /// Records the run height and the award tier it reaches for a region of the run; abyss mode
    /// keeps its own record.
    /// </summary>
    public static void OnLevelEnter(M_Level level)
    {
        if (FullCustom) return;
        string region = EndlessConfiguration.GetLogicalRegionName(level);
        if (string.IsNullOrEmpty(region) || !RunSlots.ContainsKey(region)) return;

        string key = IsAbyssMode(region) ? region + "-" + AbyssKey(region) : region;
        float height = CL_GameManager.gMan.GetPlayerCorrectedHeight();
        RegionInfo info;
        int[] awards = Regions.TryGetValue(region, out info) ? info.awards : DefaultAwards;
        int tier = 0;
        for (int i = 0; i < awards.Length; i++)
        {
            if (height >= awards[i]) tier++;
        }
        ModSaveData.RecordHeight(key, height);
        ModSaveData.RecordMetal(key, tier);
    }

    /// <summary>
    /// Shows the tile's name, tier and best height in the "Metal" text of its canvas. The "Metal"
    /// texts that AddToggleMetal puts on bool rows are passed over.
    /// </summary>
    public static void ShowMetal(TemplateRegion tile)
    {
        HideMetal();
        Canvas canvas = tile.GetComponentInParent<Canvas>(true);
        if (canvas == null) return;
        foreach (TMP_Text text in canvas.GetComponentsInChildren<TMP_Text>(true))
        {
            if (text.name != "Metal" || text.GetComponentInParent<TemplateBool>(true) != null) continue;
            text.text = $"{tile.DisplayName}\n{TierName(tile.RegionName)}\nBest: {Mathf.RoundToInt(ModSaveData.GetCustomHeight(tile.RegionName))}";
            text.gameObject.SetActive(true);
            shownMetal = text;
            return;
        }
    }

    public static void HideMetal()
    {
        if (shownMetal != null) shownMetal.gameObject.SetActive(false);
        shownMetal = null;
    }

    /// <summary>
    /// Adds a "Metal" text to a balanced menu's bool row with the tier earned with that modifier on.
    /// </summary>
    public static void AddToggleMetal(Transform row, string baseTag, string settingTag)
    {
        GameObject metal = new GameObject("Metal", typeof(RectTransform));
        metal.transform.SetParent(row, false);
        metal.AddComponent<TextMeshProUGUI>().text = TierName(baseTag + "-" + settingTag);
    }

    private static void RegisterOnce(MenuSettingsManager menu, string menuTag, string displayName, string settingTag)
    {
        if (!RegisteredSettings.Add(menu.GetInstanceID() + "/" + settingTag)) return;
        menu.Register(menuTag, displayName, settingTag, SettingType.Bool, "false");
    }

    private static string AbyssKey(string region) => region.ToLowerInvariant() + "_abyss_mode";

    private static int[] Awards(TemplateRegion tile) => new[] { tile.BronzeAmount, tile.SilverAmount, tile.GoldAmount, tile.PlatinumAmount };

    private static string TierName(string key) => TierNames[Mathf.Clamp(ModSaveData.GetMetal(key), 0, 4)];
}
