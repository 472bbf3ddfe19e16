// Test helper: loads the plug-in once per run, as the example host does.
using System;
using System.IO;
using System.Reflection;
using BepInEx.Bootstrap;
using Bralarel.WelveRel;
using StandIn;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WelveRel.Tests
{
    public static class Host
    {
        static readonly Lazy<Assembly> plugin = new Lazy<Assembly>(() =>
        {
            string path = Path.Combine(AppContext.BaseDirectory, "WelveRel.dll");
            Chainloader.LoadPlugins(path);
            return Assembly.LoadFrom(path);
        });

        /// <summary>The plug-in's assembly, loaded and started.</summary>
        public static Assembly Plugin => plugin.Value;

        /// <summary>The game starts up and builds the world for the custom gamemode from these slots (region, loops); the loader.</summary>
        public static WorldLoader BuildRun(CL_Initializer initializer, params (int slot, string contents, int loops)[] slots)
        {
            foreach (var (slot, contents, loops) in slots)
            {
                EndlessConfiguration.CustomUIManager.SettingStrings[$"slot_{slot}_contents"] = contents;
                EndlessConfiguration.CustomUIManager.SettingCounts[$"slot_{slot}_loops"] = loops;
            }
            initializer.gameObject.SetActive(true);
            Placeholders.GameManager().gamemode = EndlessConfiguration.EndlessMode;
            var loader = new GameObject("WorldLoader").AddComponent<WorldLoader>();
            loader.Initialize();
            return loader;
        }

        /// <summary>Regions and levels (prefabs, rooms loaded from the bundle) that earlier tests loaded go, so a test finds its own by name.</summary>
        public static void UnloadContent()
        {
            foreach (M_Region stale in Resources.FindObjectsOfTypeAll<M_Region>()) UnityEngine.Object.DestroyImmediate(stale);
            foreach (M_Level stale in Resources.FindObjectsOfTypeAll<M_Level>())
                if (stale) UnityEngine.Object.DestroyImmediate(stale.gameObject);
        }
    }
}
