/*
 * Finds loaded Unity assets by exact name and caches them per type, plays a found clip through
 * AudioManager, and builds a sprite from an image file stored beside the executing assembly.
 * GetPrefab and GetAudioClip work the same way: they check their dictionary first, and if the
 * entry is missing or destroyed they scan every loaded object of that type. PlaySound looks up its
 * clip through GetAudioClip and does nothing when none is found.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace WelveRelTrue
{
    public static class AssetUtils
    {
        /// <summary>
        /// Keyed by the exact, case-sensitive object name. A destroyed entry compares equal to null
        /// in Unity, which sends the next lookup back to a fresh scan.
        /// </summary>
        private static readonly Dictionary<string, GameObject> PrefabCache = new Dictionary<string, GameObject>();
        private static readonly Dictionary<string, AudioClip> AudioCache = new Dictionary<string, AudioClip>();

        public static GameObject GetPrefab(string name, bool instantiate = true)
        {
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }

            if (!PrefabCache.TryGetValue(name, out GameObject source) || source == null)
            {
                // FindObjectsOfTypeAll also returns inactive objects and assets, not just scene
                // objects. The first name match wins, and a failed search stores nothing, so the
                // next call scans again.
                GameObject[] prefabs = Resources.FindObjectsOfTypeAll<GameObject>();
                foreach (GameObject prefab in prefabs)
                {
                    if (prefab.name == name)
                    {
                        source = prefab;
                        PrefabCache[name] = prefab;
                        break;
                    }
                }
            }

            if (source == null)
            {
                return null;
            }

            // With instantiate false, the cached source itself is returned, so any change to it
            // shows up in later lookups and clones.
            return instantiate ? Object.Instantiate(source) : source;
        }

        public static AudioClip GetAudioClip(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }

            if (!AudioCache.TryGetValue(name, out AudioClip clip) || clip == null)
            {
                AudioClip[] clips = Resources.FindObjectsOfTypeAll<AudioClip>();
                foreach (AudioClip candidate in clips)
                {
                    if (candidate.name == name)
                    {
                        clip = candidate;
                        AudioCache[name] = candidate;
                        break;
                    }
                }
            }

            return clip;
        }

        public static void PlaySound(string name, Vector3 position)
        {
            AudioClip clip = GetAudioClip(name);
            if (clip != null)
            {
                AudioManager.PlaySound(clip, position, 1f, 1f, 1f, false, 1f, null, "");
            }
        }

        public static Sprite LoadSprite(string fileName, float pixelsPerUnit = 100f, FilterMode filterMode = FilterMode.Point)
        {
            string basePath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string path = Path.Combine(basePath, fileName);

            if (!File.Exists(path))
            {
                return null;
            }

            // LoadImage replaces the 2x2 placeholder size with the image's own size. For example,
            // a 64x32 image at 100 pixels per unit gives a sprite 0.64 by 0.32 units, pivoted at
            // its centre.
            Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);

            if (!texture.LoadImage(File.ReadAllBytes(path)))
            {
                Object.Destroy(texture);
                return null;
            }

            texture.filterMode = filterMode;
            return Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), new Vector2(0.5f, 0.5f), pixelsPerUnit);
        }
    }
}
