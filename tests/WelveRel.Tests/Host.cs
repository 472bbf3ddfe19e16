// Test helper: loads the plug-in once per run, as the example host does.
using System;
using System.IO;
using System.Reflection;
using BepInEx.Bootstrap;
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

        /// <summary>Regions and levels (prefabs, rooms loaded from the bundle) that earlier tests loaded go, so a test finds its own by name.</summary>
        public static void UnloadContent()
        {
            foreach (M_Region stale in UnityEngine.Resources.FindObjectsOfTypeAll<M_Region>()) UnityEngine.Object.DestroyImmediate(stale);
            foreach (M_Level stale in UnityEngine.Resources.FindObjectsOfTypeAll<M_Level>())
                if (stale) UnityEngine.Object.DestroyImmediate(stale.gameObject);
        }
    }
}
