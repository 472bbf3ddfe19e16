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
    }
}
