// Stand-in for the engine's asset bundles. A built bundle cannot be made here, so a bundle file is read in the plain
// form the plug-in ships: JSON listing its assets. A game object is {"name", "active", "rect", "position", "rotation"
// (euler), "scale", "components": [{"type", "fields": {...}}], "children": [...]}, its components found by type name in
// the loaded assemblies and their fields read as JsonUtility reads them (the engine types' own fields too), a field
// {"path": "a/b"} naming an object of the same asset by its path from the asset's root, as a prefab keeps references
// inside itself; {"name", "type": "Sprite"} is a blank sprite. Loaded objects are assets: they do not wake.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json.Linq;
using StandIn;

namespace UnityEngine
{
    public class AssetBundle : Object
    {
        readonly List<Object> assets = new List<Object>();

        /// <summary>The bundle in the file, or null when there is none.</summary>
        public static AssetBundle LoadFromFile(string path)
        {
            if (!File.Exists(path)) return null;
            var bundle = new AssetBundle { name = Path.GetFileName(path) };
            foreach (JObject asset in JObject.Parse(File.ReadAllText(path))["assets"])
            {
                if ((string)asset["type"] == "Sprite")
                    bundle.assets.Add(Sprite.Create(new Texture2D(1, 1, TextureFormat.RGBA32, false), new Rect(0f, 0f, 1f, 1f), Vector2.zero, 100f).Named((string)asset["name"]));
                else
                {
                    var fields = new List<(Component, JObject)>();
                    GameObject root = Build(asset, null, fields);
                    foreach (var (c, f) in fields)
                    {
                        // The engine's own fields, which JsonUtility leaves out, and references are set here.
                        foreach (JProperty p in f.Properties().ToArray())
                        {
                            FieldInfo field = Cloner.SerializedFields(c.GetType()).First(x => x.Name == p.Name);
                            string reference = (p.Value as JObject)?["path"]?.ToString();
                            if (reference == null && field.DeclaringType.Assembly != typeof(Object).Assembly) continue;
                            GameObject target = reference == null ? null : root.transform.Find(reference).gameObject;
                            field.SetValue(c, reference == null ? p.Value.ToObject(field.FieldType) : field.FieldType == typeof(GameObject) ? target : (object)target.GetComponent(field.FieldType));
                            p.Remove();
                        }
                        JsonUtility.FromJsonOverwrite(f.ToString(), c);
                    }
                    bundle.assets.Add(root);
                }
            }
            return bundle;
        }

        static GameObject Build(JObject data, Transform parent, List<(Component, JObject)> fields)
        {
            var g = new GameObject((string)data["name"], (bool?)data["rect"] == true ? new[] { typeof(RectTransform) } : Type.EmptyTypes);
            if (parent != null) g.transform.SetParent(parent, false);
            else Engine.MarkAsset(g);
            if (data["position"] is JArray p) g.transform.localPosition = new Vector3((float)p[0], (float)p[1], (float)p[2]);
            if (data["rotation"] is JArray r) g.transform.localRotation = Quaternion.Euler((float)r[0], (float)r[1], (float)r[2]);
            if (data["scale"] is JArray s) g.transform.localScale = new Vector3((float)s[0], (float)s[1], (float)s[2]);
            g.active = (bool?)data["active"] ?? true;
            foreach (JObject component in data["components"] ?? new JArray())
            {
                string typeName = (string)component["type"];
                Type type = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(typeName)).FirstOrDefault(t => t != null)
                    ?? throw new InvalidDataException("No component type " + typeName);
                Component c = g.GetComponent(type) ?? g.AddComponent(type);
                if (component["fields"] is JObject f) fields.Add((c, f));
            }
            foreach (JObject child in data["children"] ?? new JArray()) Build(child, g.transform, fields);
            return g;
        }

        public T LoadAsset<T>(string name) where T : Object => assets.OfType<T>().FirstOrDefault(a => a.name == name);
        public T[] LoadAllAssets<T>() where T : Object => assets.OfType<T>().ToArray();

        public void Unload(bool unloadAllLoadedObjects)
        {
            if (unloadAllLoadedObjects) foreach (Object asset in assets) DestroyImmediate(asset);
            DestroyImmediate(this);
        }
    }

    static class AssetNaming
    {
        internal static T Named<T>(this T asset, string name) where T : Object { asset.name = name; return asset; }
    }
}
