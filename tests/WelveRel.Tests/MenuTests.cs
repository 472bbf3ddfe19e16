/*
 * Drives the custom endless settings menu that appears beside the gamemode screen panel, through
 * simulated clicks, hovers, slider moves and frame steps. It then checks
 * UISettingsManager.instance, the CustomUIManager stores, the run order labels and the files
 * written under ModDataPaths. Each test instance points BEPINEX_CONFIG_PATH at its own temporary
 * directory, and the constructor uses reflection to empty every static store a previous test could
 * have filled. Dispose destroys the opened canvas and restores the variable. OpenMenu must run
 * before Find, Content, Rows, Row or OrderLabels, because they all read the menu it stores.
 * StartUp is used where a test needs the real endless gamemode.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Bralarel.WelveRel;
using StandIn;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;
using Settings = Bralarel.WelveRel.EndlessConfiguration.CustomUIManager;

namespace WelveRel.Tests
{
    public class MenuTests : IDisposable
    {
        /// <summary>
        /// The GUID in N format gives every test instance a new directory name, so no test sees
        /// another's files.
        /// </summary>
        readonly string config = Path.Combine(Path.GetTempPath(), "welverel-menu-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// This is read as the instance is built, before the constructor overwrites the variable,
        /// so Dispose can put back the outside value.
        /// </summary>
        readonly string previousConfig = Environment.GetEnvironmentVariable("BEPINEX_CONFIG_PATH");
        UI_GamemodeScreen_Panel panel;
        Transform menu;

        public MenuTests()
        {
            _ = Host.Plugin;
            Host.UnloadContent();
            Environment.SetEnvironmentVariable("BEPINEX_CONFIG_PATH", config);
            // The true argument includes inactive objects, so no settings manager from an earlier
            // test survives, shown or hidden.
            foreach (UISettingsManager old in Object.FindObjectsOfType<UISettingsManager>(true)) Object.DestroyImmediate(old.gameObject);
            // The four stores hold different value types; the non-generic IDictionary lets one
            // loop clear them all.
            foreach (IDictionary store in new IDictionary[] { Settings.SettingToggles, Settings.SettingCounts, Settings.SettingFloats, Settings.SettingStrings }) store.Clear();
            // These private static fields are found by name. A name that matches nothing makes
            // GetField return null and the call throw, and a field that is not a dictionary fails
            // the cast.
            foreach (string name in new[] { "Catalog", "Randomizable", "Resolutions" }) ((IDictionary)Static<SubTabContainer>(name)).Clear();
            foreach (string name in new[] { "Regions", "RunSlots" }) ((IDictionary)Static(typeof(BalancedMode), name)).Clear();
            ((IDictionary)Static(typeof(ModSaveData), "progress")).Clear();
            // The private loaded flag is reset along with the emptied progress map, so ModSaveData
            // starts every test as not yet loaded.
            typeof(ModSaveData).GetField("loaded", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
            // Prefs is PlayerPrefs' private values map. Clearing it removes the layout and
            // progress keys that some tests seed before opening the menu.
            Prefs.Clear();
            Placeholders.AddAssetManager();
        }

        public void Dispose()
        {
            // panel is only set by tests that build the panel. Destroying its root takes the
            // canvas and the menu under it.
            if (panel != null) Object.DestroyImmediate(panel.transform.root.gameObject);
            Environment.SetEnvironmentVariable("BEPINEX_CONFIG_PATH", previousConfig);
            // The delete is recursive, so any files and subdirectories a test wrote beneath the
            // path go with it.
            if (Directory.Exists(config)) Directory.Delete(config, true);
        }

        /// <summary>What an older version of the mod left in the player's preferences.</summary>
        static IDictionary Prefs => (IDictionary)Static(typeof(PlayerPrefs), "values");

        static object Static<T>(string name) => Static(typeof(T), name);
        /// <summary>
        /// Only non-public static fields are searched, and GetValue(null) works only for static
        /// ones; an unmatched name throws a NullReferenceException.
        /// </summary>
        static object Static(Type type, string name) => type.GetField(name, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);

        /// <summary>The gamemode screen's panel initialises, then the game opens its settings root; a frame passes.</summary>
        Transform OpenMenu(M_Gamemode mode = null)
        {
            panel = Placeholders.AddGamemodePanel();
            // Without an argument, a fresh gamemode titled Custom Endless is made, which is enough
            // for the menu to build. Tests pass StartUp's endless mode where they need it.
            panel.Initialize(mode ?? Placeholders.AddGamemode("Custom Endless"));
            // Turning the settings root off and then on runs its disable and enable handling as
            // the game does when opening it. The step then lets work queued for the next frame
            // run.
            panel.settingRoot.gameObject.SetActive(false);
            panel.settingRoot.gameObject.SetActive(true);
            Engine.Step();
            // The menu is looked up under the panel's root, not under the panel. It is kept for
            // the helpers below and is null if the menu was never created.
            return menu = panel.transform.root.Find("Custom_Settings_Scroll");
        }

        /// <summary>The game starts up, so the custom endless gamemode exists and is the current one.</summary>
        static M_Gamemode StartUp()
        {
            // Each private static is reset by name, so every test that calls this starts the
            // endless configuration from the same state.
            foreach (var (name, value) in new (string, object)[] { ("added", false), ("registeredRegionDatabase", null) })
                typeof(EndlessConfiguration).GetField(name, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, value);
            ((IDictionary)Static(typeof(EndlessConfiguration), "objectCache")).Clear();
            EndlessConfiguration.EndlessMode = null;
            // EndlessMode, nulled just above, is read again only after this activation, so the
            // activation must set it.
            Placeholders.AddEndlessContent().gameObject.SetActive(true);
            // The chained assignment makes the endless mode the game manager's current gamemode
            // and also returns it for OpenMenu.
            return Placeholders.GameManager().gamemode = EndlessConfiguration.EndlessMode;
        }

        /// <summary>
        /// Transform.Find takes a slash-separated path below menu. A path matching nothing gives
        /// null, so the gameObject access throws.
        /// </summary>
        GameObject Find(string path) => menu.Find(path).gameObject;
        Transform Content => menu.Find("Settings/Content");
        IEnumerable<string> Rows => Content.Cast<Transform>().Select(t => t.name);
        /// <summary>
        /// Inactive components are included and the first RemoveOnClick found is dropped. Tests
        /// that click slots instead index the active-only GetComponentsInChildren, where index 0 is
        /// slot 0.
        /// </summary>
        string[] OrderLabels => menu.Find("Order").GetComponentsInChildren<RemoveOnClick>(true).Skip(1).Select(r => r.GetComponentInChildren<TMP_Text>(true).text).ToArray();

        /// <summary>A section of the open menu is clicked open; a frame passes.</summary>
        void Expand(string section)
        {
            // The frame step after the click lets the section's rows exist before a test reads
            // them.
            Placeholders.Click(Content.Find(section).gameObject);
            Engine.Step();
        }

        /// <summary>The open menu's row with this title.</summary>
        T Row<T>(string title) where T : Component =>
            Content.GetComponentsInChildren<T>().Single(r => r.transform.Find("Title").GetComponent<TMP_Text>().text == title);

        /// <summary>The player turns on Full Custom in the endless settings and closes them.</summary>
        void TurnOnFullCustom()
        {
            Placeholders.Click(Find("Buttons/EndlessSettings"));
            // The step lets the Full Custom row be built before Row looks for it; the second click
            // then closes the sections again.
            Engine.Step();
            Row<TemplateBool>("Full Custom").GetComponentInChildren<Toggle>().isOn = true;
            Placeholders.Click(Find("Buttons/EndlessSettings"));
        }

        [Fact]
        public void TheMenuAppearsOnTheGameCanvasWithItsShownSettingsRootAndFollowsIt()
        {
            // The panel is only initialised here, with no root toggle and no frame step, so the
            // first checks show the menu exists right after Initialize.
            panel = Placeholders.AddGamemodePanel();
            panel.Initialize(Placeholders.AddGamemode("Custom Endless"));

            Transform shown = menu = panel.transform.root.Find("Custom_Settings_Scroll");
            Assert.True(shown.gameObject.activeSelf);
            Canvas overlay = shown.GetComponent<Canvas>();
            // The menu gets its own overlay canvas with override sorting at order 9999, so it
            // draws above canvases with lower sorting orders.
            Assert.Equal((RenderMode.ScreenSpaceOverlay, true, 9999), (overlay.renderMode, overlay.overrideSorting, overlay.sortingOrder));
            Assert.All(shown.GetComponentsInChildren<TMP_Text>(true), t => Assert.Equal("Game Font", t.font.name));
            panel.settingRoot.gameObject.SetActive(false);
            panel.settingRoot.gameObject.SetActive(true);
            Assert.True(shown.gameObject.activeSelf);
            Engine.Step();
            Placeholders.Click(Find("Tiles/Silos"));
            // Initialising again with the same gamemode must keep a single menu; the Single check
            // fails if a second Custom_Settings_Scroll appears under the root.
            panel.Initialize(panel.GetGamemode());
            Engine.Step();
            Assert.Single(panel.transform.root.Cast<Transform>(), t => t.name == "Custom_Settings_Scroll");
            // Hiding the settings root hides the menu with it. Only after this does the test
            // expect the Silos pick under slot_0_contents in the CustomUIManager string store.
            panel.settingRoot.gameObject.SetActive(false);
            Assert.False(shown.gameObject.activeSelf);
            Assert.Equal("Silos", Settings.GetStringState("slot_0_contents"));
            Object.DestroyImmediate(panel.settingRoot.gameObject);
            Engine.Step();
            // A destroyed Unity object equals null through UnityEngine.Object's == operator while
            // the reference itself is not null, so Assert.Null would not pass here.
            Assert.True(shown == null);
        }

        [Fact]
        public void ASlotMenuShowsAndWritesTheSlotsOwnValues()
        {
            OpenMenu();
            TurnOnFullCustom();
            // With Full Custom on, two clicks on Silos fill slots 0 and 1 with the same region.
            Placeholders.Click(Find("Tiles/Silos"));
            Placeholders.Click(Find("Tiles/Silos"));
            UISettingsManager.instance.SetInt("slot_1_loops", 3);

            // In the active-only array, index 1 is the second Silos slot, the one given 3 loops.
            Placeholders.Click(menu.Find("Order").GetComponentsInChildren<RemoveOnClick>()[1].gameObject);
            Expand("SILOS SETTINGS");

            Assert.Equal(new[] { "SILOS SETTINGS", "SILOS" }, Rows);
            TMP_InputField loops = Row<TemplateInteger>("Loops").GetComponentInChildren<TMP_InputField>();
            Assert.Equal("3", loops.text);
            loops.text = "4";
            // Writing 4 changes only slot_1_loops. Both slot_0_loops and the region-wide
            // silos_loops keep the default 1.
            Assert.Equal((4, 1, 1), (UISettingsManager.instance.GetInt("slot_1_loops"), UISettingsManager.instance.GetInt("slot_0_loops"), UISettingsManager.instance.GetInt("silos_loops")));
        }

        [Fact]
        public void BoolRowsWriteBothStoresAndNumberRowsStepByClicks()
        {
            OpenMenu();
            Placeholders.Click(Find("Buttons/EndlessSettings"));
            Expand("FUN");
            Expand("STARTING ITEMS");
            Expand("BUFFS");

            Row<TemplateBool>("Trinket Roaches").GetComponentInChildren<Toggle>().isOn = true;
            TemplateInteger timepiece = Row<TemplateInteger>("Timepiece");
            // Two left clicks raise Timepiece from 0 to 2, and one right click lowers it to 1.
            Placeholders.Click(timepiece.transform.Find("Title").gameObject);
            Placeholders.Click(timepiece.transform.Find("Title").gameObject);
            Placeholders.Click(timepiece.transform.Find("Title").gameObject, PointerEventData.InputButton.Right);
            TemplateInteger remote = Row<TemplateInteger>("Remote");
            // Typing 2.6 and then clicking the row leaves 4, both in the store and in the field.
            remote.GetComponentInChildren<TMP_InputField>().text = "2.6";
            Placeholders.Click(remote.gameObject);
            Placeholders.Click(Row<TemplateFloat>("Jump Height").gameObject);

            Assert.True(UISettingsManager.instance.GetBool("fun_boost_roaches"));
            Assert.True(Settings.GetToggleState("fun_boost_roaches"));
            Assert.Equal((1, 4), (UISettingsManager.instance.GetInt("item_timepiece"), UISettingsManager.instance.GetInt("item_remote")));
            Assert.Equal("4", remote.GetComponentInChildren<TMP_InputField>().text);
            Assert.Equal(0.1f, UISettingsManager.instance.GetFloat("buff_jump"));
            // The integer rows write UISettingsManager but leave the CustomUIManager count for
            // item_timepiece at 0, while the bool row set both stores.
            Assert.Equal(0, Settings.GetCountState("item_timepiece"));
        }

        [Fact]
        public void TheEndlessSettingsButtonOpensItsSectionsAndClosesThemAgain()
        {
            OpenMenu();

            Placeholders.Click(Find("Buttons/EndlessSettings"));
            Expand("STARTING PERKS");

            // The section headers sit between two TemplateBool clones. STARTING PERKS is expanded
            // yet adds no entries here, because its rows are children of that section.
            Assert.Equal(new[] { "TemplateBool(Clone)", "STARTING ITEMS", "STARTING PERKS", "BUFFS", "MASS", "BREAKROOMS", "WIN CONDITION", "FUN", "ARACHNOPHOBIA", "TemplateBool(Clone)" }, Rows);
            // There is one perk row per perk asset in the combined database, ordered by title.
            Assert.Equal(CL_AssetManager.GetFullCombinedAssetDatabase().perkAssets.Select(p => p.title).OrderBy(t => t),
                Content.Find("STARTING PERKS").GetComponentsInChildren<TemplateInteger>().Select(r => r.transform.Find("Title").GetComponent<TMP_Text>().text));
            Assert.Equal(EndlessSettings.buffSettings.Length, Content.Find("BUFFS").GetComponentsInChildren<TemplateFloat>(true).Length);
            // Controls stay hidden while the sections are open and come back once a second click
            // and a frame close them.
            Assert.False(Find("Controls").activeSelf);
            Placeholders.Click(Find("Buttons/EndlessSettings"));
            Engine.Step();
            Assert.Empty(Rows);
            Assert.True(Find("Controls").activeSelf);
        }

        [Fact]
        public void RegionTilesRegisterTheirSettingsAndAnswerClicksAndHover()
        {
            OpenMenu();
            GameObject silos = Find("Tiles/Silos");

            // A left click adds Silos to the run order and registers its defaults. The middle
            // click then marks it not randomizable, which also turns the tile's text red.
            Placeholders.Click(silos);
            Placeholders.Click(silos, PointerEventData.InputButton.Middle);
            Placeholders.Hover(silos.transform.Find("Settings/Image").gameObject, true);
            TMP_Text medal = Find("Metal").GetComponent<TMP_Text>();
            Placeholders.Click(silos.transform.Find("Settings/Image").gameObject);

            UISettingsManager store = UISettingsManager.instance;
            Assert.Equal((1, 1f, false), (store.GetInt("silos_loops"), store.GetFloat("silos_length_mult"), store.GetBool("subregion_Labs_disabled", true)));
            // Only keys for the clicked region are registered: silos_remains exists, duct_remains
            // does not.
            Assert.True(store.HasInt("silos_remains"));
            Assert.False(store.HasInt("duct_remains"));
            Assert.Equal(new[] { "SIL" }, OrderLabels);
            Assert.False(SubTabContainer.IsRandomizable("Silos"));
            Assert.False(store.GetBool("silos_randomizable", true));
            Assert.Equal(Color.red, silos.GetComponentInChildren<TMP_Text>().color);
            Assert.True(medal.gameObject.activeSelf);
            // The hover text gives the region, its award and its best height. With no progress
            // saved, these are None and 0.
            Assert.Equal("Silos\nNone\nBest: 0", medal.text);
            Assert.Equal(new[] { "Requirements", "TemplateBool(Clone)" }, Rows);
            // Clicking the settings icon lists the Silos thresholds, from Bronze at 2000 up to
            // Platinum at 15000, followed by the best height.
            Assert.Equal("Bronze: 2000\nSilver: 5000\nGold: 10000\nPlatinum: 15000\nBest: 0", Content.Find("Requirements").GetComponent<TMP_Text>().text);
            Placeholders.Hover(silos, false);
            Assert.False(medal.gameObject.activeSelf);
        }

        [Fact]
        public void AnUnbalancedTileIsRefusedUnlessFullCustomIsOn()
        {
            OpenMenu();
            GameObject lobby = Find("Tiles/Lobby");

            // Without Full Custom, the left click on Lobby adds no slot and the middle click
            // leaves it randomizable.
            Placeholders.Click(lobby);
            Placeholders.Click(lobby, PointerEventData.InputButton.Middle);
            Assert.Empty(OrderLabels);
            Assert.True(SubTabContainer.IsRandomizable("Lobby"));
            TurnOnFullCustom();
            Placeholders.Click(lobby);
            // The Campaign tile's settings list the subregions shown as rows below.
            Placeholders.Click(Find("Tiles/Campaign/Settings"));
            Engine.Step();

            Assert.Equal(new[] { "LOB" }, OrderLabels);
            Assert.Equal(new[] { "CAMPAIGN SETTINGS", "MARROW REGENERATION COMPLEX", "|REDACTED|", "ACTUAL FOUNDRY", "IRON RESERVES", "FORSAKEN DOCKYARDS", "RELIQUARY OF THE FORSAKEN" }, Rows);
        }

        [Fact]
        public void TabsShowOneGroupAndTheLayoutIsSavedAndReadBack()
        {
            Directory.CreateDirectory(ModDataPaths.RootDirectory);
            // A layout stored under a preferences key. Opening the menu moves it into the layout
            // file and deletes the key.
            Prefs["WelveRel.SubTabContainer.Layout"] = "{\"groupOrder\":[\"Short\",\"Misc\"],\"regions\":[{\"name\":\"Pier\",\"group\":\"Short\",\"randomizable\":false,\"amounts\":3}]}";
            OpenMenu();

            Placeholders.Click(Find("Tabs/Regions"));

            // The group Short from that layout keeps its place before the Regions and Random tabs.
            Assert.Equal(new[] { "Short", "Regions", "Random" }, menu.Find("Tabs").Cast<Transform>().Select(t => t.name));
            // The selected tab's button is not interactable, and only tiles of its group stay
            // active. Silos shows; Pier, put in Short by the stored layout, is hidden.
            Assert.False(Find("Tabs/Regions").GetComponent<Button>().interactable);
            Assert.True(Find("Tiles/Silos").activeSelf);
            Assert.False(Find("Tiles/Pier").activeSelf);
            Assert.False(Prefs.Contains("WelveRel.SubTabContainer.Layout"));
            Assert.False(SubTabContainer.IsRandomizable("Pier"));
            // The written file holds the imported Pier entry, with its randomizable flag and
            // amounts, as well as the built-in Random Shorts option in group Random.
            var saved = JsonUtility.FromJson<Layout>(File.ReadAllText(ModDataPaths.RegionLayoutFile));
            Assert.Equal(new[] { "Short", "Regions", "Random" }, saved.groupOrder);
            Assert.Contains(saved.regions, r => r.name == "Random Shorts" && r.group == "Random" && r.randomOption);
            Assert.Contains(saved.regions, r => r.name == "Pier" && !r.randomizable && r.amounts == 3);
        }

        [Fact]
        public void TabsWithNoTemplateTileStillKnowTheRandomOptions()
        {
            GameObject tabs = new GameObject("Tabs");
            // No template tile exists, yet adding SubTabContainer still fills CachedRegions with
            // the five random options.
            tabs.AddComponent<SubTabContainer>();
            Object.DestroyImmediate(tabs);

            Assert.Equal(5, SubTabContainer.CachedRegions.Values.Count(r => r.randomOption));
        }

        /// <summary>
        /// The fields mirror the layout file's JSON names. JsonUtility needs the Serializable
        /// attribute and public fields to fill them.
        /// </summary>
        [Serializable]
        class Layout
        {
            public List<string> groupOrder;
            public List<SubTabContainer.RegionRecord> regions;
        }

        [Fact]
        public void RandomOptionsResolveToEligibleRegionsOfTheirGroup()
        {
            OpenMenu();
            // ToList snapshots the keys before the flags change. Afterwards only Pipeworks and
            // Pier can be chosen.
            foreach (string name in SubTabContainer.CachedRegions.Keys.Where(n => n != "Pipeworks" && n != "Pier").ToList()) SubTabContainer.SetRandomizable(name, false);
            // This is the number of short picks slot 3 expands into.
            UISettingsManager.instance.SetInt("slot_3_short_count", 4);

            var region = SubTabContainer.ExpandSlot(2, "Random Region");
            SubTabContainer.SetRandomizable("Pipeworks", false);
            // With Pipeworks also excluded, no region qualifies and the slot resolves to Silos.
            var none = SubTabContainer.ExpandSlot(2, "Random Region");
            var shorts = SubTabContainer.ExpandSlot(3, "Random Shorts");

            Assert.Equal("Pipeworks", region.Single().selection);
            Assert.Equal("Silos", none.Single().selection);
            // The four Pier entries all carry a breakroom override, and only the last generates a
            // breakroom.
            Assert.Equal(new[] { ("Pier", true, false), ("Pier", true, false), ("Pier", true, false), ("Pier", true, true) },
                shorts.Select(r => (r.selection, r.hasBreakroomOverride, r.generateBreakroom)));
        }

        [Fact]
        public void ThePlaySlidersRandomPickIsARandomizableRandomOption()
        {
            OpenMenu();
            // With these three excluded, Random Random is the one randomizable random option left.
            foreach (string name in new[] { "Random Region", "Random Shorts", "Random Subregion" }) SubTabContainer.SetRandomizable(name, false);

            Assert.Equal("Random Random", SubTabContainer.GetRandomSliderSelection());
        }

        [Fact]
        public void TheRunOrderAddsRemovesAndRenumbersSlots()
        {
            OpenMenu();
            // Four region tiles and then one random option give five slots, in this order.
            foreach (string tile in new[] { "Silos", "Pipeworks", "Habitation", "Abyss" }) Placeholders.Click(Find("Tiles/" + tile));
            Placeholders.Click(Find("Tabs/Random"));
            Placeholders.Click(Find("Tiles/Random Region"));
            RemoveOnClick[] slots = menu.Find("Order").GetComponentsInChildren<RemoveOnClick>();

            // The middle click removes slot 1, Pipeworks. slots is not read again, so slots[2] is
            // still Habitation, which Control plus a left click removes too.
            Placeholders.Click(slots[1].gameObject, PointerEventData.InputButton.Middle);
            Input.SetKey(KeyCode.LeftControl, true);
            Placeholders.Click(slots[2].gameObject);
            Input.SetKey(KeyCode.LeftControl, false);
            Engine.Step();

            Assert.Equal(new[] { "SIL", "ABY", "?" }, OrderLabels);
            // The remaining contents move up into slots 0 to 2, and slot 3 reads None.
            Assert.Equal(new[] { "Silos", "Abyss", "Random Region", "None" }, Enumerable.Range(0, 4).Select(i => UISettingsManager.instance.GetString($"slot_{i}_contents")));
            panel.settingRoot.gameObject.SetActive(false);
            // Closing the menu copies slot 2's contents and its loop count of 1 into the
            // CustomUIManager stores.
            Assert.Equal(("Random Region", 1), (Settings.GetStringState("slot_2_contents"), Settings.GetCountState("slot_2_loops")));
        }

        [Fact]
        public void PlayInRandomModeQueuesTheSlidersCountOfRandomPicksAndClosesTheMenu()
        {
            OpenMenu();
            Placeholders.Click(Find("Tiles/Silos"));
            TMP_Text label = Find("Buttons/Play/Label").GetComponent<TMP_Text>();
            string climb = label.text;
            // Setting the random slider to 3 changes the play label from CLIMB to RANDOM.
            Find("Random/Slider").GetComponent<Slider>().value = 3;
            Engine.Step();
            string random = label.text;

            // Play in random mode replaces the Silos slot with three random picks, one per slider
            // step, and hides the menu.
            Placeholders.Click(Find("Buttons/Play"));
            Engine.Step();

            Assert.Equal(("CLIMB", "RANDOM"), (climb, random));
            Assert.Equal(new[] { "?", "?", "?" }, OrderLabels);
            Assert.All(Enumerable.Range(0, 3), i => Assert.Contains(UISettingsManager.instance.GetString($"slot_{i}_contents"), new[] { "Random Region", "Random Shorts", "Random Subregion", "Random Random" }));
            Assert.False(menu.gameObject.activeSelf);
        }

        [Fact]
        public void TheSlidersSecondHandleGivesACountBetweenTheTwo()
        {
            OpenMenu();
            Find("Random/Slider").GetComponent<Slider>().value = 2;

            // A middle press on the handle's number, followed by 0.3 seconds, brings up a second
            // slider whose handle reads 7 and turns the first number red.
            Placeholders.MiddlePress(Find("Random/Slider/Handle/Number"));
            Engine.Run(0.3f);
            Transform second = menu.Find("Random/Secondary Slider");
            // 300 draws are taken so that every count in range should appear; the asserted set is
            // each integer from 2 to 7.
            var counts = Enumerable.Range(0, 300).Select(_ => RandomContainer.Instance.GetRandomCount()).Distinct().OrderBy(c => c);

            Assert.Equal("7", second.Find("Handle/Number").GetComponent<TMP_Text>().text);
            Assert.Equal(new[] { 2, 3, 4, 5, 6, 7 }, counts);
            Assert.Equal(Color.red, Find("Random/Slider/Handle/Number").GetComponent<TMP_Text>().color);
            // A middle press on the second handle removes it, and the count goes back to the main
            // slider's 2.
            Placeholders.MiddlePress(second.Find("Handle").gameObject);
            Engine.Run(0.3f);
            Assert.Null(menu.Find("Random/Secondary Slider"));
            Assert.Equal(2, RandomContainer.Instance.GetRandomCount());
            Assert.Equal(Color.white, Find("Random/Slider/Handle/Number").GetComponent<TMP_Text>().color);
        }

        [Fact]
        public void APresetSavedAndLoadedRestoresTheSettingsTheRunOrderAndTheRun()
        {
            M_Gamemode mode = StartUp();
            OpenMenu(mode);
            Placeholders.Click(Find("Tiles/Silos"));
            Placeholders.Click(Find("Tiles/Pipeworks"));
            // Faces are 2 when the preset is saved and 5 afterwards, so a load must bring back 2.
            UISettingsManager.instance.SetInt("silos_faces", 2);
            Placeholders.Click(Find("Buttons/Presets"));
            Engine.Step();
            Transform current = Content.Find("Preset Current");
            Placeholders.Click(current.Find("Actions/Save").gameObject);
            // Middle clicking the first active slot removes Silos before the load.
            Placeholders.Click(menu.Find("Order").GetComponentInChildren<RemoveOnClick>().gameObject, PointerEventData.InputButton.Middle);
            UISettingsManager.instance.SetInt("silos_faces", 5);

            Placeholders.Click(current.Find("Actions/Load").gameObject);
            Engine.Step();

            Assert.Equal(new[] { "SIL", "PIP" }, OrderLabels);
            Assert.Equal((2, 2), (UISettingsManager.instance.GetInt("silos_faces"), Settings.GetCountState("silos_faces")));
            // Loading rebuilds the gamemode's regions as per-slot runtime copies, named by region,
            // mode and slot index.
            Assert.Equal(new[] { "Region_Silos_Endless_slot_0_RuntimeCopy", "Region_Pipeworks_Endless_slot_1_RuntimeCopy" },
                mode.regions.Select(r => r.name).Where(n => n.StartsWith("Region_")));
            Assert.Contains("\"silos_faces\"", File.ReadAllText(Path.Combine(ModDataPaths.PresetsDirectory, "Current.preset.json")));
        }

        [Fact]
        public void PresetsAreCopiedRenamedAndRemovedAndOldOnesMovedIn()
        {
            // A Presets folder beside the test binaries holds a preset that opening the menu moves
            // into the presets directory.
            string legacy = Path.Combine(AppContext.BaseDirectory, "Presets");
            Directory.CreateDirectory(legacy);
            File.WriteAllText(Path.Combine(legacy, "Old.preset.json"), "{\"name\":\"Old\",\"slots\":[\"Nest\"],\"boolKeys\":[\"full_custom\"],\"boolValues\":[true]}");
            try
            {
                OpenMenu();
                Placeholders.Click(Find("Buttons/Presets"));
                Engine.Step();
                Transform old = Content.Find("Preset Old");

                // The two copies are named Old Copy and Old Copy 2.
                Placeholders.Click(old.Find("Actions/Copy").gameObject);
                Placeholders.Click(old.Find("Actions/Copy").gameObject);
                TMP_InputField title = Content.Find("Preset Old Copy/Title").GetComponent<TMP_InputField>();
                title.text = "Mine";
                title.onEndEdit.Invoke(title.text);
                Placeholders.Click(Content.Find("Preset Old Copy 2/Actions/Remove").gameObject);
                // Closing and reopening the presets list rebuilds its rows under their new names.
                Placeholders.Click(Find("Buttons/Presets"));
                Placeholders.Click(Find("Buttons/Presets"));
                Engine.Step();
                Placeholders.Click(Content.Find("Preset Mine/Actions/Load").gameObject);
                // The loaded preset sets full_custom true, which lets the unbalanced Lobby tile
                // in: NES then LOB.
                Placeholders.Click(Find("Tiles/Lobby"));
                Engine.Step();

                // Only Mine and the moved-in Old remain, because the second copy was removed and
                // the first renamed.
                Assert.Equal(new[] { "Mine.preset.json", "Old.preset.json" }, Directory.GetFiles(ModDataPaths.PresetsDirectory).Select(Path.GetFileName).OrderBy(f => f));
                Assert.Equal(new[] { "Preset Mine", "Preset Old" }, Rows);
                Assert.Equal(new[] { "NES", "LOB" }, OrderLabels);
            }
            finally
            {
                // This runs even when an assertion fails, so the folder beside the binaries never
                // reaches later tests.
                Directory.Delete(legacy, true);
            }
        }

        [Fact]
        public void APresetFileWhoseStoredNameIsAnotherLoadsUnderItsFileName()
        {
            Directory.CreateDirectory(ModDataPaths.PresetsDirectory);
            // The stored name Old differs from the file name, yet the row is titled Preset Mine
            // and loading it gives the Nest slot.
            File.WriteAllText(Path.Combine(ModDataPaths.PresetsDirectory, "Mine.preset.json"), "{\"name\":\"Old\",\"slots\":[\"Nest\"]}");
            OpenMenu();
            Placeholders.Click(Find("Buttons/Presets"));
            Engine.Step();

            Placeholders.Click(Content.Find("Preset Mine/Actions/Load").gameObject);
            Engine.Step();

            Assert.Equal(new[] { "NES" }, OrderLabels);
        }

        [Fact]
        public void ClimbingACustomRunRecordsTheBestHeightAndAwardThatHoverAndMenusShow()
        {
            M_Gamemode mode = StartUp();
            OpenMenu(mode);
            Placeholders.Click(Find("Tiles/Silos"));
            // The menu is closed, as before a run, before the WorldLoader and the level are built.
            panel.settingRoot.gameObject.SetActive(false);
            new GameObject("WorldLoader").AddComponent<WorldLoader>().Initialize();
            // 6000 passes the Silos Silver threshold of 5000 but not Gold at 10000, so award 2,
            // Silver, is saved.
            Placeholders.Player().transform.position = new Vector3(0f, 6000f, 0f);
            M_Level level = Placeholders.Level("M_Silos_Endless_01", Quaternion.identity, Quaternion.identity);
            level.region = mode.regions[0];

            level.OnEnter();
            panel.settingRoot.gameObject.SetActive(true);
            Placeholders.Hover(Find("Tiles/Silos"), true);
            Placeholders.Click(Find("Tiles/Silos/Settings"));
            Engine.Step();

            ModSaveData.RegionProgress saved = JsonUtility.FromJson<ModSaveData.SaveFile>(File.ReadAllText(ModDataPaths.ProgressFile)).regions.Single();
            Assert.Equal(("Silos", 6000f, 2), (saved.region, saved.customHeight, saved.metal));
            Assert.Equal("Silos\nSilver\nBest: 6000", Find("Metal").GetComponent<TMP_Text>().text);
            Assert.EndsWith("Best: 6000", Content.Find("Requirements").GetComponent<TMP_Text>().text);
            // Abyss Mode keeps its own record, so the Silos climb leaves its award at None.
            Assert.Equal("None", Row<TemplateBool>("Abyss Mode").transform.Find("Metal").GetComponent<TMP_Text>().text);
        }

        [Fact]
        public void OldProgressIsMovedIntoTheProgressFile()
        {
            // Progress under preferences keys. The stored 7 reappears as award 4, Platinum, in the
            // progress file.
            Prefs["WelveRel.Progress.Pipeworks.height"] = 700f;
            Prefs["WelveRel.Progress.Pipeworks.metal"] = 7;
            // A progress file beside the binaries; its Silos entry is merged with the preferences
            // entry.
            string legacy = Path.Combine(AppContext.BaseDirectory, "CustomEndlessProgress.json");
            File.WriteAllText(legacy, "{\"regions\":[{\"region\":\"Silos\",\"customHeight\":2500,\"metal\":1}]}");
            try
            {
                OpenMenu();
                Placeholders.Hover(Find("Tiles/Pipeworks"), true);
            }
            finally
            {
                // The file is deleted before the asserts; the progress file they read was already
                // written by opening the menu and hovering.
                File.Delete(legacy);
            }

            Assert.Equal("Pipeworks\nPlatinum\nBest: 700", Find("Metal").GetComponent<TMP_Text>().text);
            Assert.Equal(new[] { ("Pipeworks", 700f, 4), ("Silos", 2500f, 1) }, JsonUtility.FromJson<ModSaveData.SaveFile>(File.ReadAllText(ModDataPaths.ProgressFile))
                .regions.Select(r => (r.region, r.customHeight, r.metal)).OrderBy(r => r.region));
        }

        [Fact]
        public void SectionsCollapseOnAHeaderClickAndHoverIconsTurnIn()
        {
            OpenMenu();
            Placeholders.Click(Find("Buttons/EndlessSettings"));
            Transform mass = Content.Find("MASS");
            Image icon = Find("Tiles/Silos/Settings/Image").GetComponent<Image>();
            // The settings icon starts fully transparent.
            float hidden = icon.color.a;

            Placeholders.Click(mass.gameObject);
            // After the header click and a title click, the section's second child is open. The
            // next header click closes it, leaving only the header child shown.
            Placeholders.Click(mass.Find("Title").gameObject);
            bool open = mass.GetChild(1).gameObject.activeSelf;
            Placeholders.Click(mass.gameObject);
            Placeholders.Hover(icon.transform.parent.gameObject, true);
            // 0.3 seconds lets the hover animation finish: the icon becomes opaque and turns 45
            // degrees, and leaving undoes both.
            Engine.Run(0.3f);

            Assert.Equal((0f, true), (hidden, open));
            Assert.Equal(new[] { true, false, false, false, false, false }, mass.Cast<Transform>().Select(t => t.gameObject.activeSelf));
            Assert.Equal((1f, 45f), (icon.color.a, Mathf.Round(icon.transform.localRotation.eulerAngles.z)));
            Placeholders.Hover(icon.transform.parent.gameObject, false);
            Engine.Run(0.3f);
            Assert.Equal((0f, 0f), (icon.color.a, Mathf.Round(icon.transform.localRotation.eulerAngles.z)));
        }

        [Fact]
        public void AMissingBundleGivesTheErrorLine()
        {
            Type patch = Host.Plugin.GetType("Bralarel.WelveRel.UI_GamemodeScreen_Panel_ScrollSettings_Patch");
            // The patch keeps the loaded bundle in a private static. It is saved here and restored
            // in finally, so later tests reuse it.
            FieldInfo cached = patch.GetField("_cachedBundle", BindingFlags.NonPublic | BindingFlags.Static);
            object bundle = cached.GetValue(null);
            string file = Path.Combine(AppContext.BaseDirectory, "menu_ui");
            // Moving the file aside makes loading fail for the exact path printed in the error.
            File.Move(file, file + ".away");
            var output = new StringWriter();
            TextWriter console = Console.Out;
            try
            {
                // Clearing the cache forces a fresh load during Initialize, and Console output is
                // captured to find the error line.
                cached.SetValue(null, null);
                Console.SetOut(output);
                panel = Placeholders.AddGamemodePanel();
                panel.Initialize(Placeholders.AddGamemode("Custom Endless"));
            }
            finally
            {
                Console.SetOut(console);
                File.Move(file + ".away", file);
                cached.SetValue(null, bundle);
            }

            Assert.Contains("Error: Could not load AssetBundle at: " + file, output.ToString());
            // Without the bundle, the panel initialises but no menu is created.
            Assert.Null(panel.transform.root.Find("Custom_Settings_Scroll"));
        }
    }
}
