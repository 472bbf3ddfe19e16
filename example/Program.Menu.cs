// The example host's step for the custom endless settings menu.
using System;
using System.IO;
using System.Linq;
using Bralarel.WelveRel;
using StandIn;
using UnityEngine;

public static partial class Program
{
    /// <summary>The gamemode screen's panel initialises and opens its settings (the earlier panel is gone); the player adds two
    /// regions, opens the endless settings and steps a mass setting, saves and loads a preset and presses Play.</summary>
    static void SettingsMenu()
    {
        // Inactive panels are included. Each panel's settings root is destroyed immediately, so
        // the name lookup below finds only the new panel's menu.
        foreach (var old in UnityEngine.Object.FindObjectsOfType<UI_GamemodeScreen_Panel>(true)) UnityEngine.Object.DestroyImmediate(old.settingRoot.gameObject);
        Engine.Step();
        UI_GamemodeScreen_Panel panel = Placeholders.AddGamemodePanel();
        panel.Initialize(EndlessConfiguration.EndlessMode);
        // Switching the settings root off and then on makes it go through activation even if
        // `Initialize` left it active. This stands for opening the settings.
        panel.settingRoot.gameObject.SetActive(false);
        panel.settingRoot.gameObject.SetActive(true);
        Engine.Step();
        // The menu is found by name from the panel's root transform. It is null if that name is
        // absent.
        Transform menu = panel.transform.root.Find("Custom_Settings_Scroll");
        Console.WriteLine($"Settings menu {menu.name} shown: {menu.gameObject.activeSelf}, text font {menu.GetComponentInChildren<TMPro.TMP_Text>().font.name}");
        // These clicks add Silos and then Pipeworks to the run order.
        Placeholders.Click(menu.Find("Tiles/Silos").gameObject);
        Placeholders.Click(menu.Find("Tiles/Pipeworks").gameObject);
        // This local function re-reads the Order list each time it is called, inactive entries
        // included. It skips the first RemoveOnClick, and each remaining entry gives its label
        // text.
        string Order() => string.Join(", ", menu.Find("Order").GetComponentsInChildren<RemoveOnClick>(true).Skip(1).Select(r => r.GetComponentInChildren<TMPro.TMP_Text>(true).text));
        Console.WriteLine("Run order: " + Order());
        Placeholders.Click(menu.Find("Buttons/EndlessSettings").gameObject);
        Transform content = menu.Find("Settings/Content");
        Console.WriteLine("Endless settings: " + string.Join(", ", content.Cast<Transform>().Select(t => t.name)));
        // The first click opens the MASS row, and the step lets its controls appear. The second
        // click, on the row's float control, changes the value read back from "mass_speed_mult".
        Placeholders.Click(content.Find("MASS").gameObject);
        Engine.Step();
        Placeholders.Click(content.Find("MASS").GetComponentInChildren<TemplateFloat>().gameObject);
        Console.WriteLine($"Mass Scaling Mult after a click: {UISettingsManager.instance.GetFloat("mass_speed_mult")}");
        Placeholders.Click(menu.Find("Buttons/Presets").gameObject);
        Engine.Step();
        // The preset row is looked up under the settings content only after the Presets button and
        // a step have filled it.
        Transform preset = content.Find("Preset Current");
        Placeholders.Click(preset.Find("Actions/Save").gameObject);
        // A middle-button click goes to the first active RemoveOnClick under Order. The run order
        // printed next shows its effect.
        Placeholders.Click(menu.Find("Order").GetComponentsInChildren<RemoveOnClick>()[0].gameObject, UnityEngine.EventSystems.PointerEventData.InputButton.Middle);
        Engine.Step();
        Console.WriteLine("Run order after a middle click: " + Order());
        // Loading the preset saved earlier should bring back the order that existed before the
        // middle click. The run's region names are printed beside it for comparison.
        Placeholders.Click(preset.Find("Actions/Load").gameObject);
        Engine.Step();
        Console.WriteLine("Run order after loading the preset: " + Order() + "; run: " + string.Join(" -> ", EndlessConfiguration.EndlessMode.regions.Select(r => r.name)));
        // The Play label is read before the click, while the menu is still shown.
        string play = menu.Find("Buttons/Play").GetComponentInChildren<TMPro.TMP_Text>().text;
        Placeholders.Click(menu.Find("Buttons/Play").gameObject);
        Console.WriteLine($"Play ({play}) closed the menu: {!menu.gameObject.activeSelf}");
        // Every saved file under the mod data root is listed in sorted order, shown relative to
        // the BepInEx config path.
        foreach (string file in Directory.GetFiles(ModDataPaths.RootDirectory, "*", SearchOption.AllDirectories).OrderBy(f => f))
            Console.WriteLine("Saved: " + Path.GetRelativePath(BepInEx.Paths.ConfigPath, file));
    }
}
