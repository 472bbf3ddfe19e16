// The example host's steps for the custom endless settings menu.
using System;
using System.IO;
using System.Linq;
using Bralarel.WelveRel;
using StandIn;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public static partial class Program
{
    /// <summary>The gamemode screen opens the custom endless settings; the player adds two regions, opens a setting, saves and
    /// loads a preset and presses Play.</summary>
    static void SettingsMenu()
    {
        foreach (var old in UnityEngine.Object.FindObjectsOfType<UI_GamemodeScreen_Panel>(true)) UnityEngine.Object.DestroyImmediate(old.settingRoot.gameObject);
        Engine.Step();
        UI_GamemodeScreen_Panel panel = Placeholders.AddGamemodePanel();
        panel.Initialize(EndlessConfiguration.EndlessMode);
        panel.settingRoot.gameObject.SetActive(false);
        panel.settingRoot.gameObject.SetActive(true);
        Engine.Step();
        Transform menu = panel.GetComponentInParent<Canvas>().transform.Find("Custom_Settings_Scroll");
        Console.WriteLine($"Settings menu: {menu.name} shown {menu.gameObject.activeSelf}, font {menu.GetComponentInChildren<TMP_Text>().font?.name}");
        Transform tiles = menu.Find("Tiles");
        Placeholders.Click(tiles.Find("Silos").gameObject);
        Placeholders.Click(tiles.Find("Pipeworks").gameObject);
        Console.WriteLine("Run order: " + string.Join(", ", menu.Find("Order").GetComponentsInChildren<TMP_Text>().Select(t => t.text)));
        Placeholders.Click(menu.Find("Buttons/EndlessSettings").gameObject);
        Transform content = menu.Find("Settings/Content");
        Console.WriteLine("Endless settings sections: " + string.Join(", ", content.Cast<Transform>().Select(t => t.name)));
        Transform mass = content.Find("MASS");
        Placeholders.Click(mass.gameObject);
        var speed = mass.GetComponentsInChildren<TemplateFloat>().First();
        Engine.Step();
        Placeholders.Click(speed.gameObject);
        Console.WriteLine($"Mass scaling after a click: {UISettingsManager.instance.GetFloat("mass_speed_mult")}");
        Placeholders.Click(menu.Find("Buttons/Presets").gameObject);
        Engine.Step();
        Transform current = content.Cast<Transform>().First(t => t.name.StartsWith("Preset "));
        Placeholders.Click(current.Find("Actions/Save").gameObject);
        Placeholders.Click(current.Find("Actions/Load").gameObject);
        Console.WriteLine("After loading: " + string.Join(", ", menu.Find("Order").GetComponentsInChildren<TMP_Text>().Select(t => t.text)));
        Placeholders.Click(menu.Find("Buttons/Play").gameObject);
        Console.WriteLine($"Play pressed: menu shown {menu.gameObject.activeSelf}");
        foreach (string file in Directory.GetFiles(ModDataPaths.RootDirectory, "*", SearchOption.AllDirectories)) Console.WriteLine("Saved: " + file);
    }
}
