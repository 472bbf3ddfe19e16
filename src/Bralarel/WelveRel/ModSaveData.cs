/*
 * Keeps a per-region record of the best custom height and a metal value in a case-insensitive
 * dictionary, written as indented JSON under the config folder. Loading is lazy: every public read
 * or write first calls EnsureLoaded, which reads the current file or, if it is absent, an older
 * file beside the plugin assembly, and then rewrites it at the new path. When a region has no
 * entry, reads fall back to older PlayerPrefs keys, moving positive values into the dictionary and
 * saving at once. Writes only raise values, and each change saves the whole dictionary.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Bralarel.WelveRel
{
    /// <summary>
    /// Every path is built from RootDirectory, so moving the root moves the presets folder, the
    /// progress file and the layout file together.
    /// </summary>
    public static class ModDataPaths
    {
        public static string RootDirectory
        {
            // Every file lives under the BepInEx config folder, in an WelveRel subfolder.
            get { return System.IO.Path.Combine(BepInEx.Paths.ConfigPath, "WelveRel"); }
        }

        public static string PresetsDirectory
        {
            get { return System.IO.Path.Combine(RootDirectory, "Presets"); }
        }

        public static string ProgressFile
        {
            get { return System.IO.Path.Combine(RootDirectory, "CustomEndlessProgress.json"); }
        }

        public static string RegionLayoutFile
        {
            get { return System.IO.Path.Combine(RootDirectory, "RegionLayout.json"); }
        }

        /// <summary>
        /// Creates the root folder and any missing parent folders; if it already exists, nothing
        /// changes.
        /// </summary>
        public static void EnsureRootDirectory()
        {
            System.IO.Directory.CreateDirectory(RootDirectory);
        }
    }

    public static class ModSaveData
    {
        [Serializable]
        public sealed class SaveFile
        {
            public List<RegionProgress> regions = new List<RegionProgress>();
        }

        [Serializable]
        public sealed class RegionProgress
        {
            public string region;
            public float customHeight;
            public int metal;
        }

        /// <summary>
        /// Keys ignore case, so "Forest" and "forest" share one entry, and a later duplicate in the
        /// file replaces the earlier one.
        /// </summary>
        private static readonly Dictionary<string, RegionProgress> progress =
            new Dictionary<string, RegionProgress>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Set before the load is tried, so a failed or empty load is not retried during this run.
        /// </summary>
        private static bool loaded;
        /// <summary>
        /// Older keys read as prefix + region + ".height" or ".metal"; for example, region Tower
        /// gives WelveRel.Progress.Tower.height.
        /// </summary>
        private const string PlayerPrefsPrefix = "WelveRel.Progress.";

        private static string FilePath
        {
            get { return ModDataPaths.ProgressFile; }
        }

        /// <summary>
        /// Same file name, in the folder that holds the plugin assembly; EnsureLoaded reads it only
        /// when the current file is missing.
        /// </summary>
        private static string LegacyFilePath
        {
            get { return System.IO.Path.Combine(System.IO.Path.GetDirectoryName(typeof(ModSaveData).Assembly.Location), "CustomEndlessProgress.json"); }
        }

        /// <summary>
        /// Writes a file even when there is no progress yet, so the progress file exists after
        /// start-up.
        /// </summary>
        public static void Initialize()
        {
            EnsureLoaded();
            if (!System.IO.File.Exists(FilePath)) Save();
        }

        /// <summary>
        /// A stored entry wins even when its height is 0, and only a region with no entry looks at
        /// PlayerPrefs. A positive older value is moved in and saved, so the next call finds it in
        /// the dictionary. A null region is read as the empty key.
        /// </summary>
        public static float GetCustomHeight(string region)
        {
            EnsureLoaded();
            string key = region ?? string.Empty;
            RegionProgress entry;
            if (progress.TryGetValue(key, out entry)) return entry.customHeight;
            float legacy = PlayerPrefs.GetFloat(PlayerPrefsPrefix + key + ".height", 0f);
            if (legacy > 0f)
            {
                GetOrCreate(key).customHeight = legacy;
                Save();
            }
            return legacy;
        }

        /// <summary>
        /// Works like GetCustomHeight, but the older value is clamped to 0..4; for example, an
        /// older 7 is stored and returned as 4. A value from a stored entry is returned without
        /// clamping.
        /// </summary>
        public static int GetMetal(string region)
        {
            EnsureLoaded();
            string key = region ?? string.Empty;
            RegionProgress entry;
            if (progress.TryGetValue(key, out entry)) return entry.metal;
            int legacy = PlayerPrefs.GetInt(PlayerPrefsPrefix + key + ".metal", 0);
            if (legacy > 0)
            {
                GetOrCreate(key).metal = Mathf.Clamp(legacy, 0, 4);
                Save();
            }
            return Mathf.Clamp(legacy, 0, 4);
        }

        /// <summary>
        /// The GetCustomHeight call first moves in any older PlayerPrefs height, so the comparison
        /// is against the best known value. For example, with 12.5 stored, recording 10 returns
        /// without writing, while recording 14 stores 14 and saves.
        /// </summary>
        public static void RecordHeight(string region, float height)
        {
            if (string.IsNullOrEmpty(region) || float.IsNaN(height) || float.IsInfinity(height)) return;
            EnsureLoaded();
            GetCustomHeight(region);
            RegionProgress entry = GetOrCreate(region);
            if (height <= entry.customHeight) return;
            entry.customHeight = height;
            Save();
        }

        /// <summary>
        /// Follows the same pattern, but compares the raw value before clamping; with 4 stored,
        /// recording 6 passes the check, stores 4 again and saves.
        /// </summary>
        public static void RecordMetal(string region, int metal)
        {
            if (string.IsNullOrEmpty(region)) return;
            EnsureLoaded();
            GetMetal(region);
            RegionProgress entry = GetOrCreate(region);
            if (metal <= entry.metal) return;
            entry.metal = Mathf.Clamp(metal, 0, 4);
            Save();
        }

        /// <summary>
        /// Does not save; each caller saves after changing the entry.
        /// </summary>
        private static RegionProgress GetOrCreate(string region)
        {
            RegionProgress entry;
            if (progress.TryGetValue(region, out entry)) return entry;
            // A new entry takes both older PlayerPrefs values, so moving one of them in loses neither.
            entry = new RegionProgress { region = region, customHeight = PlayerPrefs.GetFloat(PlayerPrefsPrefix + region + ".height", 0f), metal = Mathf.Clamp(PlayerPrefs.GetInt(PlayerPrefsPrefix + region + ".metal", 0), 0, 4) };
            progress[region] = entry;
            return entry;
        }

        private static void EnsureLoaded()
        {
            if (loaded) return;
            loaded = true;
            try
            {
                // The current file is preferred, and the older file serves only as a source when
                // the current one is missing.
                string source = System.IO.File.Exists(FilePath) ? FilePath : LegacyFilePath;
                if (!System.IO.File.Exists(source)) return;
                SaveFile file = JsonUtility.FromJson<SaveFile>(System.IO.File.ReadAllText(source));
                if (file == null || file.regions == null) return;
                for (int i = 0; i < file.regions.Count; i++)
                {
                    RegionProgress entry = file.regions[i];
                    // Entries without a region name are dropped.
                    if (entry != null && !string.IsNullOrEmpty(entry.region)) progress[entry.region] = entry;
                }
                // Writes what was read from the older file to the new path, so later loads read
                // the new file.
                if (source != FilePath) Save();
            }
            catch (Exception ex)
            {
                // A read or parse error is logged, and any entries already added are kept.
                Plugin.Log?.LogWarning(ex);
            }
        }

        /// <summary>
        /// Rebuilds the whole file from the dictionary on each call, so regions are written in
        /// dictionary order; a failure is only logged.
        /// </summary>
        private static void Save()
        {
            try
            {
                ModDataPaths.EnsureRootDirectory();
                SaveFile file = new SaveFile();
                foreach (KeyValuePair<string, RegionProgress> pair in progress)
                    file.regions.Add(pair.Value);
                System.IO.File.WriteAllText(FilePath, JsonUtility.ToJson(file, true));
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning(ex);
            }
        }
    }
}
