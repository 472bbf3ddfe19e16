/*
 * Builds a tabbed picker of level regions, keeps a static catalog of region records saved as JSON,
 * and expands "Random ..." selections into concrete regions per slot. Awake loads the saved layout
 * into the catalog, then scans the scene's TemplateRegion objects and registers each one,
 * overwriting saved records except for their amounts. Start then builds per-group views and binds
 * child buttons to groups in groupOrder order. New regions are cloned from the first region found
 * flagged as template and placed under its parent. ExpandSlot resolves a slot's selection through
 * Resolve, which recurses with a visited set against loops, and caches the result per slot until
 * the selection changes, a reroll is requested or a randomizable flag changes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Bralarel.WelveRel;
using static Bralarel.WelveRel.EndlessConfiguration;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

public class SubTabContainer : MonoBehaviour
{
    /// <summary>
    /// PlayerPrefs key read only when the layout file is missing; LoadGroups moves its value into
    /// the file, and both LoadGroups and SaveGroups delete it.
    /// </summary>
    private const string LayoutKey = "WelveRel.SubTabContainer.Layout";

    /// <summary>
    /// Group shown at start; Build falls back to the first entry of groupOrder when this name is
    /// not in it.
    /// </summary>
    [SerializeField] private string selectedGroup = "Regions";
    /// <summary>
    /// When set, creating a region and finishing Build write the layout file through SaveGroups,
    /// and so does creating a group.
    /// </summary>
    [SerializeField] private bool saveLayout = true;

    /// <summary>
    /// Tab order; index i is bound to the i-th child Button by BuildTabs. LoadGroups drops "Misc"
    /// and appends any missing default group.
    /// </summary>
    private readonly List<string> groupOrder = new List<string>();
    /// <summary>
    /// Live regions per group, matched on the group name without regard to case; ShowGroup
    /// activates only the list whose key matches the selected group.
    /// </summary>
    private readonly Dictionary<string, List<TemplateRegion>> views = new Dictionary<string, List<TemplateRegion>>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Buttons bound in the last BuildTabs run; their GameObject names carry the group each one
    /// shows.
    /// </summary>
    private readonly List<Button> tabButtons = new List<Button>();
    /// <summary>
    /// First region found with IsTemplate; CreateRegion instantiates it under regionParent. The
    /// template itself is never registered or shown.
    /// </summary>
    private TemplateRegion regionTemplate;
    private Transform regionParent;
    /// <summary>
    /// Makes Build run once per instance.
    /// </summary>
    private bool built;
    /// <summary>
    /// Set while CreateRegion rescans, so the nested CreateRegion calls made by that rescan cannot
    /// start another rescan.
    /// </summary>
    private bool rescanning;

    /// <summary>
    /// Set in Awake to the latest container, and cleared on destroy only by that same container.
    /// </summary>
    public static SubTabContainer Instance { get; private set; }
    /// <summary>
    /// While true, "Campaign" counts as a removed option and is hidden and skipped wherever
    /// IsRemovedOption is checked.
    /// </summary>
    public static bool tempCampaignDisabled = false;

    /// <summary>
    /// Groups appended to groupOrder after loading when absent, so groupOrder is never empty once
    /// LoadGroups has run.
    /// </summary>
    private static readonly string[] DefaultGroupOrder = { "Regions", "Short", "Random" };
    /// <summary>
    /// Static, so it is shared by every container and the static API; keyed by region name without
    /// regard to case. Saved records loaded here are replaced by live registration, which keeps
    /// only their amounts.
    /// </summary>
    private static readonly Dictionary<string, RegionRecord> Catalog = new Dictionary<string, RegionRecord>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Explicit randomizable flags; names without one fall back to not being in DefaultExcluded, so
    /// "Ladder" is false and "Pier" is true.
    /// </summary>
    private static readonly Dictionary<string, bool> Randomizable = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Per-slot cache of the last ExpandSlot result and the selection it came from; SetRandomizable
    /// clears all of it.
    /// </summary>
    private static readonly Dictionary<int, Resolution> Resolutions = new Dictionary<int, Resolution>();
    /// <summary>
    /// Default group for each name; a name not listed here, including null, falls into "Regions".
    /// </summary>
    private static readonly Dictionary<string, string> GroupByRegion = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        { "Silos", "Regions" }, { "Pipeworks", "Regions" }, { "Habitation", "Regions" }, { "Abyss", "Regions" },
        { "Nest", "Regions" }, { "Duct", "Regions" }, { "Body Cavity", "Regions" }, { "Diver", "Regions" },
        { "Ladder", "Regions" }, { "Chute", "Regions" }, { "Sink", "Regions" }, { "Omicron", "Regions" },
        { "Campaign", "Regions" }, { "Parasite", "Regions" }, { "Chimney", "Regions" },
        { "Pier", "Short" }, { "Haunted Pier", "Short" }, { "Checkpoint", "Short" }, { "Interlude", "Short" },
        { "Advanced Course", "Short" }, { "Shattered Territory", "Short" }, { "Fractured Territory", "Short" },
        { "Roach Run", "Short" }, { "Comms Array", "Short" }, { "Boost Course", "Short" },
        { "Random Any", "Random" }, { "Random Region", "Random" }, { "Random Shorts", "Random" },
        { "Random Subregion", "Random" }, { "Random Random", "Random" }
    };
    /// <summary>
    /// Names that Resolve expands instead of using them directly as a region.
    /// </summary>
    private static readonly HashSet<string> RandomOptions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "Random Any", "Random Region", "Random Shorts", "Random Subregion", "Random Random"
    };
    /// <summary>
    /// Names that are not randomizable unless Randomizable holds an explicit flag for them.
    /// </summary>
    private static readonly HashSet<string> DefaultExcluded = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "Campaign",
        "Ladder",
        "Checkpoint"
    };

    /// <summary>
    /// Exposes the live Catalog, so it reflects registrations made after it was read.
    /// </summary>
    public static IReadOnlyDictionary<string, RegionRecord> CachedRegions => Catalog;

    /// <summary>
    /// Public fields so JsonUtility writes and reads them in the layout file; amounts is the only
    /// field RegisterRegion carries over from an existing record, and the rest is taken from the
    /// live region.
    /// </summary>
    [Serializable]
    public class RegionRecord
    {
        public string name;
        public string displayName;
        public string group;
        public string[] subregionKeys;
        public string[] subregionDisplayNames;
        public bool randomizable;
        public bool randomOption;
        public bool balanced;
        public bool useHeight;
        public bool useLoops;
        public int amounts;
        public int bronzeAmount;
        public int silverAmount;
        public int goldAmount;
        public int platinumAmount;
    }

    /// <summary>
    /// Root object of the layout JSON; LoadGroups tolerates null lists and null or unnamed entries
    /// in it.
    /// </summary>
    [Serializable]
    private class SavedLayout
    {
        public List<string> groupOrder = new List<string>();
        public List<RegionRecord> regions = new List<RegionRecord>();
    }

    /// <summary>
    /// One concrete entry of an expanded slot. Direct selections and single random picks use
    /// override false and breakroom true; shorts set the override and generate a breakroom only on
    /// the last entry.
    /// </summary>
    public struct ResolvedSlot
    {
        public string selection;
        public bool hasBreakroomOverride;
        public bool generateBreakroom;

        public ResolvedSlot(string value, bool overrideBreakroom, bool breakroom)
        {
            selection = value;
            hasBreakroomOverride = overrideBreakroom;
            generateBreakroom = breakroom;
        }
    }

    /// <summary>
    /// Cached expansion; ExpandSlot stores a copy and returns another copy, so callers can change
    /// their list without touching the cache.
    /// </summary>
    private sealed class Resolution
    {
        public string selection;
        public List<ResolvedSlot> values;
    }

    /// <summary>
    /// Loading first puts saved records and flags in place, so the scan that follows reads the
    /// saved flags through IsRandomizable and keeps the saved amounts.
    /// </summary>
    private void Awake()
    {
        Instance = this;
        LoadGroups();
        CacheExistingRegions();
    }

    /// <summary>
    /// Views and tabs are set up here, after Awake has loaded the layout and cached the regions.
    /// </summary>
    private void Start()
    {
        Build();
    }

    private void OnDestroy()
    {
        // Clears Instance only when it still points here, so a newer container that has already
        // replaced it stays set.
        if (ReferenceEquals(Instance, this)) Instance = null;
    }

    /// <summary>
    /// Scans all TemplateRegion objects, inactive ones included, records the template and a parent,
    /// hides removed options and registers the rest under their default group. It does not touch
    /// views, so regions appear in tabs only through Build or CreateRegion.
    /// </summary>
    public void CacheExistingRegions()
    {
        var regions = FindObjectsOfType<TemplateRegion>(true);
        for (var index = 0; index < regions.Length; index++)
        {
            var region = regions[index];
            if (region == null) continue;
            if (IsRemovedOption(region.RegionName))
            {
                region.gameObject.SetActive(false);
                continue;
            }

            if (region.IsTemplate)
            {
                // Only the first template found is kept; later ones are skipped without being
                // registered.
                if (regionTemplate == null) regionTemplate = region;
                if (regionParent == null) regionParent = region.transform.parent;
                continue;
            }

            // A region named plain "Random" is renamed to "Random Any", and any record under the
            // plain name is dropped so the catalog holds only the renamed one.
            if (string.Equals(region.RegionName, "Random", StringComparison.OrdinalIgnoreCase))
            {
                Catalog.Remove("Random");
                Randomizable.Remove("Random");
                region.Configure("Random Any", "Random Any",
                    region.SubregionKeys, region.SubregionDisplayNames, false);
            }

            RegisterRegion(region);
            // With no template in the scene, the parent of any registered region still serves;
            // CreateRegion needs both.
            if (regionParent == null) regionParent = region.transform.parent;
        }
        // Runs after the scan so that random option regions already in the scene are found and not
        // created again.
        EnsureRandomOptions();
    }

    public void CreateRegionGroup(string groupName)
    {
        // Blank and duplicate names are ignored. The new group gets a tab only if a spare child
        // button exists, because BuildTabs never creates buttons.
        if (string.IsNullOrWhiteSpace(groupName) || groupOrder.Contains(groupName)) return;
        groupOrder.Add(groupName);
        if (saveLayout) SaveGroups();
        BuildTabs();
    }

    /// <summary>
    /// Returns null for a blank or removed name, when no template or parent is found even after a
    /// rescan, or when the copy has no TemplateRegion.
    /// </summary>
    public TemplateRegion CreateRegion(string regionName, string displayName, string groupName,
        string[] subregionKeys, string[] subregionDisplayNames, bool randomizable = true)
    {
        if (string.IsNullOrWhiteSpace(regionName)) return null;
        if (IsRemovedOption(regionName)) return null;
        // A missing template triggers one rescan before giving up; the rescan's own calls here do
        // not rescan again.
        if ((regionTemplate == null || regionParent == null) && !rescanning)
        {
            rescanning = true;
            CacheExistingRegions();
            rescanning = false;
        }
        if (regionTemplate == null || regionParent == null) return null;

        var copy = Instantiate(regionTemplate.gameObject, regionParent);
        copy.name = regionName;
        var region = copy.GetComponent<TemplateRegion>();
        if (region == null)
        {
            Destroy(copy);
            return null;
        }

        // The copy is named and configured before it is activated, then registered under the
        // requested group with its randomizable default and added to that group's view.
        region.Configure(regionName, displayName, subregionKeys, subregionDisplayNames, false);
        copy.SetActive(true);
        RegisterRegion(region, groupName, randomizable);
        AddView(region, groupName);
        if (saveLayout) SaveGroups();
        // Reapplies visibility, so the new copy shows only if its group is the selected one.
        ShowGroup(selectedGroup);
        return region;
    }

    /// <summary>
    /// Snapshots groupOrder and every catalog record into the layout file. randomizable is taken
    /// from the current flags rather than from the record, and the subregion arrays are copied.
    /// Failures are logged as warnings, not thrown.
    /// </summary>
    public void SaveGroups()
    {
        var layout = new SavedLayout();
        layout.groupOrder.AddRange(groupOrder);
        foreach (var record in Catalog)
        {
            var r = record.Value;
            layout.regions.Add(new RegionRecord
            {
                name = r.name,
                displayName = r.displayName,
                group = r.group,
                subregionKeys = Clone(r.subregionKeys),
                subregionDisplayNames = Clone(r.subregionDisplayNames),
                randomizable = IsRandomizable(r.name),
                randomOption = r.randomOption,
                balanced = r.balanced,
                useHeight = r.useHeight,
                useLoops = r.useLoops,
                amounts = r.amounts,
                bronzeAmount = r.bronzeAmount,
                silverAmount = r.silverAmount,
                goldAmount = r.goldAmount,
                platinumAmount = r.platinumAmount
            });
        }
        try
        {
            ModDataPaths.EnsureRootDirectory();
            File.WriteAllText(ModDataPaths.RegionLayoutFile, JsonUtility.ToJson(layout));
            // The PlayerPrefs copy is deleted after a successful write so later loads read only
            // the file.
            PlayerPrefs.DeleteKey(LayoutKey);
            PlayerPrefs.Save();
        }
        catch (Exception x)
        {
            Bralarel.WelveRel.Plugin.Log?.LogWarning(x);
        }
    }

    /// <summary>
    /// Reads the layout file if it exists, otherwise moves a PlayerPrefs layout into the file
    /// first. It then refills groupOrder and merges saved records into Catalog and Randomizable,
    /// replacing entries of the same name.
    /// </summary>
    public void LoadGroups()
    {
        groupOrder.Clear();
        string raw = string.Empty;
        try
        {
            if (File.Exists(ModDataPaths.RegionLayoutFile))
            {
                raw = File.ReadAllText(ModDataPaths.RegionLayoutFile);
                PlayerPrefs.DeleteKey(LayoutKey);
                PlayerPrefs.Save();
            }
            else
            {
                // With no file, the PlayerPrefs value is copied to the file and removed; if that
                // write throws, raw is already set, so the value is still applied below.
                raw = PlayerPrefs.GetString(LayoutKey, string.Empty);
                if (!string.IsNullOrEmpty(raw))
                {
                    ModDataPaths.EnsureRootDirectory();
                    File.WriteAllText(ModDataPaths.RegionLayoutFile, raw);
                    PlayerPrefs.DeleteKey(LayoutKey);
                    PlayerPrefs.Save();
                }
            }
        }
        catch (Exception x)
        {
            Bralarel.WelveRel.Plugin.Log?.LogWarning(x);
        }
        if (!string.IsNullOrEmpty(raw))
        {
            var layout = JsonUtility.FromJson<SavedLayout>(raw);
            if (layout != null)
            {
                if (layout.groupOrder != null)
                    for (var i = 0; i < layout.groupOrder.Count; i++)
                    {
                        // The "Misc" group is dropped here, and below its regions are moved to
                        // "Regions".
                        if (!string.Equals(layout.groupOrder[i], "Misc", StringComparison.OrdinalIgnoreCase))
                            groupOrder.Add(layout.groupOrder[i]);
                    }
                if (layout.regions != null)
                    for (var i = 0; i < layout.regions.Count; i++)
                    {
                        var r = layout.regions[i];
                        if (r == null || string.IsNullOrEmpty(r.name)) continue;
                        if (IsRemovedOption(r.name)) continue;
                        if (string.Equals(r.group, "Misc", StringComparison.OrdinalIgnoreCase)) r.group = "Regions";
                        // A later entry in the file with the same name overwrites an earlier one.
                        Catalog[r.name] = r;
                        Randomizable[r.name] = r.randomizable;
                    }
            }
        }
        // Defaults missing from the saved order are appended at the end, so a saved
        // ["Short","Custom"] becomes ["Short","Custom","Regions","Random"].
        for (var index = 0; index < DefaultGroupOrder.Length; index++)
            if (!groupOrder.Contains(DefaultGroupOrder[index]))
                groupOrder.Add(DefaultGroupOrder[index]);
    }

    public void ShowGroup(string groupName)
    {
        // Blank names leave the current group unchanged. Any other name is accepted, even one with
        // no view or tab, in which case every region is hidden.
        if (string.IsNullOrWhiteSpace(groupName)) return;
        selectedGroup = groupName;
        foreach (var pair in views)
        {
            bool visible = string.Equals(pair.Key, selectedGroup, StringComparison.OrdinalIgnoreCase);
            var regions = pair.Value;
            for (var index = 0; index < regions.Count; index++)
                if (regions[index] != null) regions[index].gameObject.SetActive(visible && !IsRemovedOption(regions[index].RegionName));
        }
        for (var index = 0; index < tabButtons.Count; index++)
        {
            var button = tabButtons[index];
            if (button == null) continue;
            string group = button.gameObject.name;
            // The selected group's tab is disabled and the others enabled; buttons are matched by
            // the GameObject name BuildTabs gave them.
            button.interactable = !string.Equals(group, selectedGroup, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Lets regions register themselves. Templates are ignored, removed options are hidden, and the
    /// rest are registered under their default group with DefaultExcluded as the randomizable
    /// default. The region is not added to any tab view.
    /// </summary>
    public static void RegisterRegion(TemplateRegion region)
    {
        if (region == null || region.IsTemplate) return;
        if (IsRemovedOption(region.RegionName))
        {
            region.gameObject.SetActive(false);
            return;
        }
        RegisterRegion(region, GetDefaultGroup(region.RegionName), !DefaultExcluded.Contains(region.RegionName));
    }

    public static bool IsRandomOption(string regionName)
    {
        return !string.IsNullOrEmpty(regionName) && RandomOptions.Contains(regionName);
    }

    /// <summary>
    /// An explicit flag wins; otherwise a name is randomizable unless it is listed in
    /// DefaultExcluded. Null or empty names are never randomizable.
    /// </summary>
    public static bool IsRandomizable(string regionName)
    {
        if (string.IsNullOrEmpty(regionName)) return false;
        bool value;
        return Randomizable.TryGetValue(regionName, out value) ? value : !DefaultExcluded.Contains(regionName);
    }

    /// <summary>
    /// Updates the flag, the catalog record, the settings entry "&lt;name
    /// lowercased&gt;_randomizable" and the visuals of every matching region. It then drops all
    /// cached slot expansions so the next ExpandSlot draws again from the new pool.
    /// </summary>
    public static void SetRandomizable(string regionName, bool value)
    {
        if (string.IsNullOrEmpty(regionName)) return;
        Randomizable[regionName] = value;
        RegionRecord record;
        if (Catalog.TryGetValue(regionName, out record)) record.randomizable = value;
        var settings = UISettingsManager.instance;
        if (settings != null) settings.SetBool(regionName.ToLowerInvariant() + "_randomizable", value);
        var instances = FindObjectsOfType<TemplateRegion>(true);
        for (var index = 0; index < instances.Length; index++)
            if (instances[index] != null && string.Equals(instances[index].RegionName, regionName, StringComparison.OrdinalIgnoreCase))
                instances[index].RefreshRandomizableVisual();
        Resolutions.Clear();
    }

    /// <summary>
    /// Sets the flag only when none exists, so saved or user-set flags survive, but it always
    /// pushes the current flag to the settings manager.
    /// </summary>
    public static void EnsureRandomizable(string regionName, bool defaultValue)
    {
        if (string.IsNullOrEmpty(regionName)) return;
        if (!Randomizable.ContainsKey(regionName)) Randomizable[regionName] = defaultValue;
        var settings = UISettingsManager.instance;
        if (settings != null) settings.SetBool(regionName.ToLowerInvariant() + "_randomizable", Randomizable[regionName]);
    }

    /// <summary>
    /// Turns a slot's selection into the regions to play. Removed options become "Random Region",
    /// and plain names pass through unchanged. A random selection reuses the cached result when the
    /// slot's reroll_on_restart toggle is off and the cached selection matches; otherwise it is
    /// resolved again and the cache is replaced.
    /// </summary>
    public static List<ResolvedSlot> ExpandSlot(int slotIndex, string selection)
    {
        if (IsRemovedOption(selection)) selection = "Random Region";
        if (!IsRandomOption(selection)) return new List<ResolvedSlot> { new ResolvedSlot(selection, false, true) };
        bool requested = GetSlotBool(slotIndex, "reroll_on_restart");
        Resolution cached;
        if (!requested && Resolutions.TryGetValue(slotIndex, out cached) &&
            string.Equals(cached.selection, selection, StringComparison.OrdinalIgnoreCase))
            return new List<ResolvedSlot>(cached.values);
        var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var resolved = Resolve(selection, slotIndex, false, visited);
        // An empty resolution, for example when every candidate is unrandomizable, falls back to
        // "Silos".
        if (resolved.Count == 0) resolved.Add(new ResolvedSlot("Silos", false, true));
        // The cache and the caller get separate lists.
        Resolutions[slotIndex] = new Resolution
        {
            selection = selection,
            values = new List<ResolvedSlot>(resolved)
        };
        return resolved;
    }

    /// <summary>
    /// Picks uniformly among randomizable random options other than "Random Any", and returns
    /// "Random Region" when none are eligible.
    /// </summary>
    public static string GetRandomSliderSelection()
    {
        var eligible = Eligible("Random", null, true);
        eligible.RemoveAll(delegate (string value) { return string.Equals(value, "Random Any", StringComparison.OrdinalIgnoreCase); });
        return eligible.Count == 0 ? "Random Region" : eligible[UnityEngine.Random.Range(0, eligible.Count)];
    }

    /// <summary>
    /// Rescans, then rebuilds views from all live regions. For duplicate names it keeps whichever
    /// region FindObjectsOfType returns first and destroys the rest. Each kept region is
    /// re-registered under its default group, which replaces the group held in a saved record. Tabs
    /// are then bound and the saved group, or else the first one, is shown.
    /// </summary>
    private void Build()
    {
        if (built) return;
        built = true;
        CacheExistingRegions();
        views.Clear();
        var children = FindObjectsOfType<TemplateRegion>(true);
        var seenRegions = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < children.Length; i++)
        {
            var region = children[i];
            if (region == null || region.IsTemplate) continue;
            if (IsRemovedOption(region.RegionName))
            {
                region.gameObject.SetActive(false);
                continue;
            }
            var key = region.RegionName;
            if (string.Equals(key, "Random", StringComparison.OrdinalIgnoreCase))
            {
                Catalog.Remove("Random");
                Randomizable.Remove("Random");
                region.Configure("Random Any", "Random Any",
                    region.SubregionKeys, region.SubregionDisplayNames, false);
                // key switches to the new name so the duplicate check and group lookup use "Random
                // Any".
                key = "Random Any";
            }
            if (!seenRegions.Add(key))
            {
                Destroy(region.gameObject);
                continue;
            }
            var regionGroup = GetDefaultGroup(key);
            RegisterRegion(region, regionGroup, !DefaultExcluded.Contains(key));
            AddView(region, regionGroup);
        }
        EnsureRandomOptions();
        BuildTabs();
        // groupOrder holds the defaults after LoadGroups, so index 0 exists.
        ShowGroup(groupOrder.Contains(selectedGroup) ? selectedGroup : groupOrder[0]);
        if (saveLayout) SaveGroups();
    }

    /// <summary>
    /// Makes sure each of the five random options exists, as a live region when one can be cloned,
    /// otherwise as a catalog record alone, so the resolver can still pick it without a visible
    /// entry.
    /// </summary>
    private void EnsureRandomOptions()
    {
        string[] names = { "Random Any", "Random Region", "Random Shorts", "Random Subregion", "Random Random" };
        for (var index = 0; index < names.Length; index++)
        {
            string name = names[index];
            // FindRegion searches the scene rather than the catalog, so a record loaded from the
            // layout does not stop a visible region from being made.
            if (FindRegion(name) != null) continue;
            var created = CreateRegion(name, name, "Random", new string[0], new string[0],
                !DefaultExcluded.Contains(name));
            if (created == null)
            {
                Catalog[name] = new RegionRecord
                {
                    name = name,
                    displayName = name,
                    group = "Random",
                    subregionKeys = new string[0],
                    subregionDisplayNames = new string[0],
                    randomizable = !DefaultExcluded.Contains(name),
                    randomOption = true
                };
                EnsureRandomizable(name, !DefaultExcluded.Contains(name));
            }
        }
    }

    /// <summary>
    /// Searches all live non-template regions, inactive ones included, without regard to case, and
    /// returns the first match or null.
    /// </summary>
    private static TemplateRegion FindRegion(string name)
    {
        var regions = FindObjectsOfType<TemplateRegion>(true);
        for (var index = 0; index < regions.Length; index++)
            if (regions[index] != null && !regions[index].IsTemplate &&
                string.Equals(regions[index].RegionName, name, StringComparison.OrdinalIgnoreCase))
                return regions[index];
        return null;
    }

    /// <summary>
    /// Binds the existing child Buttons, in child order, to groupOrder by index. Buttons without a
    /// group are hidden, and groups without a button get no tab.
    /// </summary>
    private void BuildTabs()
    {
        tabButtons.Clear();
        var existing = new List<Button>();
        for (var childIndex = 0; childIndex < transform.childCount; childIndex++)
        {
            var button = transform.GetChild(childIndex).GetComponent<Button>();
            if (button != null) existing.Add(button);
        }

        for (var index = 0; index < existing.Count; index++)
        {
            var button = existing[index];
            if (index >= groupOrder.Count)
            {
                button.gameObject.SetActive(false);
                continue;
            }

            string group = groupOrder[index];
            button.gameObject.SetActive(true);
            button.gameObject.name = group;
            // The label goes to a TextMeshPro text if one exists, otherwise to a UnityEngine.UI
            // Text.
            var text = button.GetComponentInChildren<TMPro.TMP_Text>(true);
            if (text != null) text.text = group;
            var uiText = text == null ? button.GetComponentInChildren<Text>(true) : null;
            if (uiText != null) uiText.text = group;
            // Old listeners are removed so rebinding does not stack handlers; group is a
            // per-iteration local, so each closure shows its own group.
            button.onClick.RemoveAllListeners();
            button.onClick.AddListener(() => ShowGroup(group));
            tabButtons.Add(button);
        }
    }

    private void AddView(TemplateRegion region, string group)
    {
        List<TemplateRegion> regions;
        // The group's list is created on first use, and a region already in it is not added twice.
        if (!views.TryGetValue(group, out regions))
        {
            regions = new List<TemplateRegion>();
            views[group] = regions;
        }
        if (!regions.Contains(region)) regions.Add(region);
    }

    /// <summary>
    /// Overwrites any existing record with the live region's values, keeping its amounts. The
    /// randomizable field is read before EnsureRandomizable, so on first registration it reflects
    /// the DefaultExcluded fallback.
    /// </summary>
    private static void RegisterRegion(TemplateRegion region, string group, bool defaultRandomizable)
    {
        if (region == null || string.IsNullOrEmpty(region.RegionName)) return;
        if (IsRemovedOption(region.RegionName)) return;
        string key = region.RegionName;
        RegionRecord known;
        // The initializer runs before the indexer stores the new record, so the amounts lookup
        // still sees the previous one.
        Catalog[key] = new RegionRecord
        {
            name = key,
            displayName = region.DisplayName,
            group = string.IsNullOrEmpty(group) ? GetDefaultGroup(key) : group,
            subregionKeys = Clone(region.SubregionKeys),
            subregionDisplayNames = Clone(region.SubregionDisplayNames),
            randomizable = IsRandomizable(key),
            randomOption = IsRandomOption(key),
            balanced = region.Balanced,
            useHeight = region.UseHeight,
            useLoops = region.UseLoops,
            amounts = Catalog.TryGetValue(key, out known) ? known.amounts : 0,
            bronzeAmount = region.BronzeAmount,
            silverAmount = region.SilverAmount,
            goldAmount = region.GoldAmount,
            platinumAmount = region.PlatinumAmount
        };
        EnsureRandomizable(key, defaultRandomizable);
        region.RefreshRandomizableVisual();
    }

    /// <summary>
    /// These names are filtered out wherever regions are cached, loaded, registered or shown.
    /// Campaign is removed only while tempCampaignDisabled is set.
    /// </summary>
    private static bool IsRemovedOption(string name)
    {
        return string.Equals(name, "Random Region/Misc", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(name, "Random Misc", StringComparison.OrdinalIgnoreCase) ||
               (tempCampaignDisabled && string.Equals(name, "Campaign", StringComparison.OrdinalIgnoreCase));
    }

    private static string GetDefaultGroup(string regionName)
    {
        string group;
        if (GroupByRegion.TryGetValue(regionName ?? string.Empty, out group)) return group;
        return "Regions";
    }

    /// <summary>
    /// Draws one candidate for a random option and recurses when that pick is itself a random
    /// option. visited holds the options on the current path, so an option already being resolved
    /// yields an empty list instead of looping. Plain names pass through as a single entry.
    /// </summary>
    private static List<ResolvedSlot> Resolve(string selection, int slotIndex, bool randomParent, HashSet<string> visited)
    {
        if (!IsRandomOption(selection)) return new List<ResolvedSlot> { new ResolvedSlot(selection, false, true) };
        if (!visited.Add(selection)) return new List<ResolvedSlot>();

        List<string> choices;
        // "Random Region" draws from non-random records in "Regions", "Random Random" only from
        // random options, and the last branch ("Random Any") from every randomizable record in any
        // group.
        if (string.Equals(selection, "Random Region", StringComparison.OrdinalIgnoreCase))
            choices = Eligible("Regions", visited, false);
        else if (string.Equals(selection, "Random Shorts", StringComparison.OrdinalIgnoreCase))
            return ResolveShorts(slotIndex, randomParent, visited);
        else if (string.Equals(selection, "Random Subregion", StringComparison.OrdinalIgnoreCase))
            return ResolveSubregion(slotIndex, visited);
        else if (string.Equals(selection, "Random Random", StringComparison.OrdinalIgnoreCase))
            choices = Eligible("Random", visited, true);
        else
        {
            choices = Eligible(null, visited, true);
            choices.RemoveAll(delegate (string value) { return string.Equals(value, "Random Any", StringComparison.OrdinalIgnoreCase); });
        }

        if (choices.Count == 0) return new List<ResolvedSlot>();
        // The int overload of Range excludes the upper bound, so every index from 0 to Count-1 is
        // possible.
        string selected = choices[UnityEngine.Random.Range(0, choices.Count)];
        // randomParent true tells a nested ResolveShorts to pick its own count instead of reading
        // the slot setting.
        var resolved = IsRandomOption(selected)
            ? Resolve(selected, slotIndex, true, visited)
            : new List<ResolvedSlot>(new[] { new ResolvedSlot(selected, false, true) });
        visited.Remove(selection);
        return resolved;
    }

    /// <summary>
    /// Count is 2 to 5 when reached through another random option, otherwise the slot's short_count
    /// setting (default 3) clamped to 1..12. Shorts are drawn with replacement, so repeats can
    /// occur. Every entry overrides the breakroom and only the last one generates it, so a count of
    /// 3 gives false, false, true. With no eligible shorts the list is empty.
    /// </summary>
    private static List<ResolvedSlot> ResolveShorts(int slotIndex, bool randomParent, HashSet<string> visited)
    {
        int count = randomParent ? UnityEngine.Random.Range(2, 6) : Mathf.Clamp(GetSlotInt(slotIndex, "short_count", 3), 1, 12);
        var choices = Eligible("Short", visited, false);
        var result = new List<ResolvedSlot>();
        for (var index = 0; index < count && choices.Count > 0; index++)
        {
            string selected = choices[UnityEngine.Random.Range(0, choices.Count)];
            result.Add(new ResolvedSlot(selected, true, index == count - 1));
        }
        return result;
    }

    /// <summary>
    /// Picks a randomizable, non-random, non-Campaign region with at least two subregion keys,
    /// keeps one key at random and writes slot toggles that disable the rest. For keys A, B and C
    /// with index 1 retained, subregion_A_disabled and subregion_C_disabled become true and
    /// subregion_B_disabled becomes false.
    /// </summary>
    private static List<ResolvedSlot> ResolveSubregion(int slotIndex, HashSet<string> visited)
    {
        var regions = new List<string>();
        foreach (var record in Catalog)
        {
            var r = record.Value;
            if (r == null || r.randomOption || string.Equals(r.name, "Campaign", StringComparison.OrdinalIgnoreCase) ||
                visited.Contains(r.name)) continue;
            if (!IsRandomizable(r.name) || r.subregionKeys == null || r.subregionKeys.Length < 2) continue;
            regions.Add(r.name);
        }
        if (regions.Count == 0) return new List<ResolvedSlot>();
        string selected = regions[UnityEngine.Random.Range(0, regions.Count)];
        var info = Catalog[selected];
        int retained = UnityEngine.Random.Range(0, info.subregionKeys.Length);
        for (var index = 0; index < info.subregionKeys.Length; index++)
        {
            var key = info.subregionKeys[index];
            // Empty keys get no toggle but still occupy an index.
            if (string.IsNullOrEmpty(key)) continue;
            SetSlotBool(slotIndex, "subregion_" + key + "_disabled", index != retained);
        }
        return new List<ResolvedSlot> { new ResolvedSlot(selected, false, true) };
    }

    /// <summary>
    /// Collects the names of randomizable catalog records that are not in visited. A null or empty
    /// group allows any group. With includeRandom false, random options are skipped; with it true
    /// and group "Random", only random options pass; with it true and any other group, both kinds
    /// pass.
    /// </summary>
    private static List<string> Eligible(string group, HashSet<string> visited, bool includeRandom)
    {
        var values = new List<string>();
        foreach (var record in Catalog)
        {
            var r = record.Value;
            if (r == null || string.IsNullOrEmpty(r.name) || !IsRandomizable(r.name)) continue;
            if (visited != null && visited.Contains(r.name)) continue;
            if (!string.IsNullOrEmpty(group) && !string.Equals(r.group, group, StringComparison.OrdinalIgnoreCase)) continue;
            if (!includeRandom && r.randomOption) continue;
            if (includeRandom && string.Equals(group, "Random", StringComparison.OrdinalIgnoreCase) && !r.randomOption) continue;
            values.Add(r.name);
        }
        return values;
    }

    /// <summary>
    /// Keys take the form "slot_&lt;index&gt;_&lt;key&gt;", so slot 2 with reroll_on_restart gives
    /// "slot_2_reroll_on_restart". The settings manager is read with the CustomUIManager state as
    /// its default, and that state is used alone when no manager exists.
    /// </summary>
    private static bool GetSlotBool(int slot, string key)
    {
        string control = "slot_" + slot + "_" + key;
        var settings = UISettingsManager.instance;
        return settings != null ? settings.GetBool(control, CustomUIManager.GetToggleState(control)) : CustomUIManager.GetToggleState(control);
    }

    /// <summary>
    /// Same key form as GetSlotBool, with defaultValue used by CustomUIManager when it has no count
    /// stored.
    /// </summary>
    private static int GetSlotInt(int slot, string key, int defaultValue)
    {
        string control = "slot_" + slot + "_" + key;
        var settings = UISettingsManager.instance;
        return settings != null ? settings.GetInt(control, CustomUIManager.GetCountState(control, defaultValue)) : CustomUIManager.GetCountState(control, defaultValue);
    }

    /// <summary>
    /// Writes to both stores so that either read path in GetSlotBool sees the value.
    /// </summary>
    private static void SetSlotBool(int slot, string key, bool value)
    {
        string control = "slot_" + slot + "_" + key;
        var settings = UISettingsManager.instance;
        if (settings != null) settings.SetBool(control, value);
        CustomUIManager.SettingToggles[control] = value;
    }

    /// <summary>
    /// Null becomes an empty array; otherwise the result is a new array with the same elements, so
    /// the record does not share the source array.
    /// </summary>
    private static string[] Clone(string[] values)
    {
        if (values == null) return new string[0];
        var result = new string[values.Length];
        Array.Copy(values, result, values.Length);
        return result;
    }

}
