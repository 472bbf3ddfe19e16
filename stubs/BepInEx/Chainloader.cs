// Stand-in for BepInEx's chainloader: it loads a plug-in assembly as BepInEx does, by adding each
// [BepInPlugin] class to a new GameObject, so that the plug-in's Awake runs with a working Logger.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static BaseUnityPlugin[] LoadPlugins(string assemblyPath)
        {
            Assembly assembly = Assembly.LoadFrom(assemblyPath);
            var loaded = new List<BaseUnityPlugin>();
            foreach (Type type in assembly.GetTypes().Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.IsDefined(typeof(BepInPlugin), false)))
            {
                var info = type.GetCustomAttribute<BepInPlugin>();
                var host = new GameObject(info.GUID);
                UnityEngine.Object.DontDestroyOnLoad(host);
                loaded.Add((BaseUnityPlugin)host.AddComponent(type));
            }
            return loaded.ToArray();
        }
    }
}
