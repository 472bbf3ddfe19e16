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
        readonly string config = Path.Combine(Path.GetTempPath(), "welverel-menu-" + Guid.NewGuid().ToString("N"));
        readonly string previousConfig = Environment.GetEnvironmentVariable("BEPINEX_CONFIG_PATH");
        UI_GamemodeScreen_Panel panel;
        Transform menu;

        public MenuTests()
        {
            _ = Host.Plugin;
            Environment.SetEnvironmentVariable("BEPINEX_CONFIG_PATH", config);
            foreach (UISettingsManager old in Object.FindObjectsOfType<UISettingsManager>(true)) Object.DestroyImmediate(old.gameObject);
            foreach (IDictionary store in new IDictionary[] { Settings.SettingToggles, Settings.SettingCounts, Settings.SettingFloats, Settings.SettingStrings }) store.Clear();
            foreach (string name in new[] { "Catalog", "Randomizable", "Resolutions" }) ((IDictionary)Static<SubTabContainer>(name)).Clear();
            foreach (string name in new[] { "Regions", "RunSlots" }) ((IDictionary)Static(typeof(BalancedMode), name)).Clear();
            typeof(BalancedMode).GetField("fullCustom", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
            ((IDictionary)Static(typeof(ModSaveData), "progress")).Clear();
            typeof(ModSaveData).GetField("loaded", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
            Prefs.Clear();
            Placeholders.AddAssetManager();
        }

        public void Dispose()
        {
            if (panel != null) Object.DestroyImmediate(panel.transform.root.gameObject);
            Environment.SetEnvironmentVariable("BEPINEX_CONFIG_PATH", previousConfig);
            if (Directory.Exists(config)) Directory.Delete(config, true);
        }

        /// <summary>What an older version of the mod left in the player's preferences.</summary>
        static IDictionary Prefs => (IDictionary)Static(typeof(PlayerPrefs), "values");

        static object Static<T>(string name) => Static(typeof(T), name);
        static object Static(Type type, string name) => type.GetField(name, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);

        /// <summary>The gamemode screen's panel initialises, then the game opens its settings root; a frame passes.</summary>
        Transform OpenMenu()
        {
            panel = Placeholders.AddGamemodePanel();
            panel.Initialize(Placeholders.AddGamemode("Custom Endless"));
            panel.settingRoot.gameObject.SetActive(false);
            panel.settingRoot.gameObject.SetActive(true);
            Engine.Step();
            return menu = panel.transform.root.Find("Custom_Settings_Scroll");
        }

        GameObject Find(string path) => menu.Find(path).gameObject;
        Transform Content => menu.Find("Settings/Content");
        IEnumerable<string> Rows => Content.Cast<Transform>().Select(t => t.name);
        string[] OrderLabels => menu.Find("Order").GetComponentsInChildren<RemoveOnClick>().Select(r => r.GetComponentInChildren<TMP_Text>().text).ToArray();

        /// <summary>A section of the open menu is clicked open; a frame passes.</summary>
        void Expand(string section)
        {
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
            Engine.Step();
            Row<TemplateBool>("Full Custom").GetComponentInChildren<Toggle>().isOn = true;
            Placeholders.Click(Find("Buttons/EndlessSettings"));
        }

        [Fact]
        public void TheMenuAppearsHiddenOnTheGameCanvasAndFollowsTheSettingsRoot()
        {
            panel = Placeholders.AddGamemodePanel();
            panel.Initialize(Placeholders.AddGamemode("Custom Endless"));

            Transform shown = menu = panel.transform.root.Find("Custom_Settings_Scroll");
            Assert.False(shown.gameObject.activeSelf);
            Canvas overlay = shown.GetComponent<Canvas>();
            Assert.Equal((RenderMode.ScreenSpaceOverlay, true, 9999), (overlay.renderMode, overlay.overrideSorting, overlay.sortingOrder));
            Assert.All(shown.GetComponentsInChildren<TMP_Text>(true), t => Assert.Equal("Game Font", t.font.name));
            panel.settingRoot.gameObject.SetActive(false);
            panel.settingRoot.gameObject.SetActive(true);
            Assert.True(shown.gameObject.activeSelf);
            Engine.Step();
            Placeholders.Click(Find("Tiles/Silos"));
            panel.Initialize(panel.GetGamemode());
            Engine.Step();
            Assert.Single(panel.transform.root.Cast<Transform>(), t => t.name == "Custom_Settings_Scroll");
            panel.settingRoot.gameObject.SetActive(false);
            Assert.False(shown.gameObject.activeSelf);
            Assert.Equal("Silos", Settings.GetStringState("slot_0_contents"));
            Object.DestroyImmediate(panel.settingRoot.gameObject);
            Engine.Step();
            Assert.True(shown == null);
        }

        [Fact]
        public void ASlotMenuShowsAndWritesTheSlotsOwnValues()
        {
            OpenMenu();
            TurnOnFullCustom();
            Placeholders.Click(Find("Tiles/Silos"));
            Placeholders.Click(Find("Tiles/Silos"));
            UISettingsManager.instance.SetInt("slot_1_loops", 3);

            Placeholders.Click(menu.Find("Order").GetComponentsInChildren<RemoveOnClick>()[1].gameObject);
            Expand("SILOS SETTINGS");

            Assert.Equal(new[] { "SILOS SETTINGS", "SILOS" }, Rows);
            TMP_InputField loops = Row<TemplateInteger>("Loops").GetComponentInChildren<TMP_InputField>();
            Assert.Equal("3", loops.text);
            loops.text = "4";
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
            Placeholders.Click(timepiece.transform.Find("Title").gameObject);
            Placeholders.Click(timepiece.transform.Find("Title").gameObject);
            Placeholders.Click(timepiece.transform.Find("Title").gameObject, PointerEventData.InputButton.Right);
            TemplateInteger remote = Row<TemplateInteger>("Remote");
            remote.GetComponentInChildren<TMP_InputField>().text = "2.6";
            Placeholders.Click(remote.gameObject);
            Placeholders.Click(Row<TemplateFloat>("Jump Height").gameObject);

            Assert.True(UISettingsManager.instance.GetBool("fun_boost_roaches"));
            Assert.True(Settings.GetToggleState("fun_boost_roaches"));
            Assert.Equal((1, 4), (UISettingsManager.instance.GetInt("item_timepiece"), UISettingsManager.instance.GetInt("item_remote")));
            Assert.Equal("4", remote.GetComponentInChildren<TMP_InputField>().text);
            Assert.Equal(0.1f, UISettingsManager.instance.GetFloat("buff_jump"));
            Assert.Equal(0, Settings.GetCountState("item_timepiece"));
        }

        [Fact]
        public void TheEndlessSettingsButtonOpensItsSectionsAndClosesThemAgain()
        {
            OpenMenu();

            Placeholders.Click(Find("Buttons/EndlessSettings"));
            Expand("STARTING PERKS");

            Assert.Equal(new[] { "TemplateBool(Clone)", "STARTING ITEMS", "STARTING PERKS", "BUFFS", "MASS", "BREAKROOMS", "WIN CONDITION", "FUN", "ARACHNOPHOBIA", "TemplateBool(Clone)" }, Rows);
            Assert.Equal(CL_AssetManager.GetFullCombinedAssetDatabase().perkAssets.Select(p => p.title).OrderBy(t => t),
                Content.Find("STARTING PERKS").GetComponentsInChildren<TemplateInteger>().Select(r => r.transform.Find("Title").GetComponent<TMP_Text>().text));
            Assert.Equal(EndlessSettings.buffSettings.Length, Content.Find("BUFFS").GetComponentsInChildren<TemplateFloat>(true).Length);
            Assert.False(Find("Controls").activeSelf);
            Placeholders.Click(Find("Buttons/EndlessSettings"));
            Engine.Step();
            Assert.Empty(Rows);
            Assert.True(Find("Controls").activeSelf);
        }

        [Fact]
        public void AMissingBundleGivesTheErrorLine()
        {
            Type patch = Host.Plugin.GetType("Bralarel.WelveRel.UI_GamemodeScreen_Panel_ScrollSettings_Patch");
            FieldInfo cached = patch.GetField("_cachedBundle", BindingFlags.NonPublic | BindingFlags.Static);
            object bundle = cached.GetValue(null);
            string file = Path.Combine(AppContext.BaseDirectory, "menu_ui");
            File.Move(file, file + ".away");
            var output = new StringWriter();
            TextWriter console = Console.Out;
            try
            {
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
            Assert.Null(panel.transform.root.Find("Custom_Settings_Scroll"));
        }
    }
}
