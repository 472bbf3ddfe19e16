/*
 * Loads custom level prefabs and turns them into level holders. LoadRoom looks up an external
 * GamemodeFramework type by reflection and passes the load to its static LoadLevel. When there is
 * no such method, the call throws, or the holder has no level, it uses LoadRoomFallback instead.
 * The fallback loads the asset bundle itself, caches it by full path, clones the named prefab and
 * sets entrance, exit, lamps, handholds and bounds on an M_Level. Both paths record the level in a
 * static set, which GetCustomLevels prunes of destroyed entries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace Bralarel.WelveRel
{
    public static class CustomLevelLoader
    {
        /// <summary>
        /// Keyed by the full bundle path and matched ignoring case, so two spellings of one path
        /// that differ only in case share a bundle. A cached entry that Unity has destroyed
        /// compares equal to null and is reloaded.
        /// </summary>
        public static readonly Dictionary<string, AssetBundle> _cachedBundles = new Dictionary<string, AssetBundle>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<Material, Shader> originalShaders = new Dictionary<Material, Shader>();
        public static bool Override;
        private static Shader overrideShader;
        private static readonly HashSet<M_Level> customLevels = new HashSet<M_Level>();

        public static M_Level.LevelAssetHolder LoadRoom(string bundlePath, string assetName, string levelName)
        {
            // Resolved by assembly-qualified name with throwOnError false, so a missing assembly
            // yields null and the code falls through to the local fallback instead of throwing.
            Type gamemodeFramework = Type.GetType(
                "Bralarel.GamemodeFramework.GamemodeFramework, GamemodeFramework",
                false);
            // Only a public static overload taking exactly four strings matches; any other
            // signature leaves loadLevel null.
            MethodInfo loadLevel = gamemodeFramework?.GetMethod(
                "LoadLevel",
                BindingFlags.Public | BindingFlags.Static,
                null,
                new[] { typeof(string), typeof(string), typeof(string), typeof(string) },
                null);

            if (loadLevel != null)
            {
                string dllDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                M_Level.LevelAssetHolder holder;

                try
                {
                    // Arguments go in the order DLL directory, bundle path, asset name, level
                    // name. A return of any other type becomes null through the as cast and is
                    // caught by the check below.
                    holder = loadLevel.Invoke(null, new object[] { dllDirectory, bundlePath, assetName, levelName })
                        as M_Level.LevelAssetHolder;
                }
                catch (TargetInvocationException exception)
                {
                    // Reflection wraps exceptions thrown inside LoadLevel, so the inner one is
                    // logged when present before the local loader is tried.
                    Debug.LogWarning(exception.InnerException ?? exception);
                    return LoadRoomFallback(bundlePath, assetName, levelName);
                }

                if (holder == null || holder.level == null)
                    return LoadRoomFallback(bundlePath, assetName, levelName);

                RegisterCustomLevel(holder.level);

                // The true argument includes inactive children. Each lamp's range is doubled from
                // whatever the framework set.
                foreach (CL_Lamp lamp in holder.level.gameObject.GetComponentsInChildren<CL_Lamp>(true))
                {
                    lamp.range *= 2f;
                    lamp.SetAngle(359);
                    lamp.bypassLightmap = 1f;
                    lamp.lampActive = true;
                }

                return holder;
            }

            return LoadRoomFallback(bundlePath, assetName, levelName);
        }

        private static M_Level.LevelAssetHolder LoadRoomFallback(string bundlePath, string assetName, string levelName)
        {
            // Bundle paths are relative to this assembly's directory. With no directory nothing
            // can be resolved, so null is returned.
            string dllDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            if (string.IsNullOrEmpty(dllDirectory))
                return null;

            string fullBundlePath = Path.Combine(dllDirectory, bundlePath);
            // A missing file, a load exception or a null bundle each return null without caching
            // anything, so the next call tries the file again.
            if (!_cachedBundles.TryGetValue(fullBundlePath, out AssetBundle bundle) || bundle == null)
            {
                if (!File.Exists(fullBundlePath))
                    return null;

                try
                {
                    bundle = AssetBundle.LoadFromFile(fullBundlePath);
                }
                catch
                {
                    return null;
                }

                if (bundle == null)
                    return null;

                _cachedBundles[fullBundlePath] = bundle;
            }

            GameObject original = bundle.LoadAsset<GameObject>(assetName);
            if (original == null)
                return null;

            // The prefab in the bundle is left untouched; every change below goes to this clone,
            // which is renamed to the level name.
            GameObject instance = UnityEngine.Object.Instantiate(original);
            EndlessConfiguration.RegisterRuntimeObject(instance, false);
            instance.name = levelName;

            M_Level level = instance.GetComponent<M_Level>();
            if (level == null)
                level = instance.AddComponent<M_Level>();

            // Matches the first transform below the root, in hierarchy order, whose name contains
            // the text, so "exit" also matches names such as "exit_door".
            Transform entrance = FindRecursiveContains(instance.transform, "entrance");
            Transform exit = FindRecursiveContains(instance.transform, "exit");

            // Without both markers the clone is destroyed and null is returned, so no half-set
            // level is registered.
            if (entrance == null || exit == null)
            {
                UnityEngine.Object.Destroy(instance);
                return null;
            }

            // This loop must run before the lamp loop: it gives every Light that lacks a CL_Lamp
            // one, so the next loop configures those lights too. Handhold matching ignores case
            // and reuses an existing ObjectTagger.
            foreach (Transform childTransform in instance.GetComponentsInChildren<Transform>(true))
            {
                if (childTransform.name.IndexOf("handhold", System.StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    ObjectTagger tagger = childTransform.GetComponent<ObjectTagger>();
                    if (tagger == null)
                        tagger = childTransform.gameObject.AddComponent<ObjectTagger>();

                    tagger.AddTag("Handhold");
                }

                if (childTransform.GetComponent<Light>() != null && childTransform.GetComponent<CL_Lamp>() == null)
                    childTransform.gameObject.AddComponent<CL_Lamp>();
            }

            // Lamps on objects without a Light are skipped. The range is twice the Light's range,
            // so a Light of range 6 gives a lamp range of 12.
            foreach (CL_Lamp lamp in instance.GetComponentsInChildren<CL_Lamp>(true))
            {
                Light lampLight = lamp.gameObject.GetComponent<Light>();
                if (lampLight == null)
                    continue;

                lamp.SetColor(lampLight.color);
                lamp.range = lampLight.range * 2f;
                lamp.SetAngle(360);
                lamp.bypassLightmap = 1f;
                lamp.lampActive = true;

                // The Contains check keeps a lamp from being listed twice in the shared effector
                // list.
                if (lamp.isEffector && !CL_Lamp.effectorLamps.Contains(lamp))
                    CL_Lamp.effectorLamps.Add(lamp);

                if (FXManager.fxMan != null)
                    FXManager.fxMan.AddLamp(lamp);
            }

            level.levelName = levelName;
            level.levelEntrance = entrance;
            level.levelExit = exit;
            level.isLODGap = false;
            level.spawnPosition = entrance;
            level.customBounds = true;
            // Only a level named exactly To_Duct gets bounds computed from its geometry. Every
            // other level gets a 5-unit cube centred at the local origin.
            level.levelBounds = levelName == "To_Duct" ? CalculateDuctBounds(level) : new Bounds(Vector3.zero, new Vector3(5f, 5f, 5f));
            level.CalculateBounds();
            level.canFlip = false;
            level.showInLevelList = true;
            level.allowEvents = true;
            level.spawnSettings = new SpawnTable.SpawnSettings { spawnChance = 1f };

            RegisterCustomLevel(level);

            M_Level.LevelAssetHolder holder;
            try
            {
                holder = M_Level.LevelAssetHolder.GetNewHolderFromLevel(level);
            }
            catch
            {
                UnityEngine.Object.Destroy(instance);
                return null;
            }

            // The clone is deactivated only after the holder is built, and it stays in the scene
            // inactive.
            instance.SetActive(false);
            return holder;
        }

        /// <summary>
        /// GetComponentsInChildren returns the root itself first, and inactive objects too. The
        /// root is therefore skipped explicitly, hidden children can still match, and the first hit
        /// in hierarchy order wins.
        /// </summary>
        private static Transform FindRecursiveContains(Transform root, string substring)
        {
            foreach (Transform t in root.GetComponentsInChildren<Transform>(true))
            {
                if (t != root && t.name.IndexOf(substring, System.StringComparison.OrdinalIgnoreCase) >= 0)
                    return t;
            }

            return null;
        }

        /// <summary>
        /// Works in the level root's local space. It starts from a zero-size box at the entrance,
        /// takes in the exit, then every mesh's eight box corners. All eight corners are needed
        /// because the min and max of a rotated box do not bound it. For example, an unrotated mesh
        /// spanning (-1,0,-1) to (1,2,1), with the entrance at (0,0,-3) and the exit at (0,0,3),
        /// gives (-1,0,-3) to (1,2,3). Expand(2) then adds 1 per side: (-2,-1,-4) to (2,3,4).
        /// </summary>
        private static Bounds CalculateDuctBounds(M_Level level)
        {
            Transform root = level.transform;
            Bounds bounds = new Bounds(root.InverseTransformPoint(level.levelEntrance.position), Vector3.zero);
            bounds.Encapsulate(root.InverseTransformPoint(level.levelExit.position));

            foreach (MeshFilter meshFilter in root.GetComponentsInChildren<MeshFilter>(true))
            {
                if (meshFilter.sharedMesh == null)
                    continue;

                Bounds localBounds = meshFilter.sharedMesh.bounds;
                // Composes mesh-local to world to root-local, so the corners land in the same
                // space as the entrance and exit points.
                Matrix4x4 localToRoot = root.worldToLocalMatrix * meshFilter.transform.localToWorldMatrix;
                Vector3 min = localBounds.min;
                Vector3 max = localBounds.max;
                for (int x = 0; x < 2; x++)
                {
                    for (int y = 0; y < 2; y++)
                    {
                        for (int z = 0; z < 2; z++)
                        {
                            Vector3 corner = new Vector3(x == 0 ? min.x : max.x, y == 0 ? min.y : max.y, z == 0 ? min.z : max.z);
                            bounds.Encapsulate(localToRoot.MultiplyPoint3x4(corner));
                        }
                    }
                }
            }

            bounds.Expand(2f);
            return bounds;
        }

        /// <summary>
        /// Unload(false) drops the bundle data but keeps assets already loaded or cloned from it.
        /// After this, the fallback reloads bundles from disk.
        /// </summary>
        public static void ClearCache()
        {
            foreach (AssetBundle bundle in _cachedBundles.Values)
            {
                if (bundle != null)
                    bundle.Unload(false);
            }

            _cachedBundles.Clear();
        }

        private static void RegisterCustomLevel(M_Level level)
        {
            if (level != null)
                customLevels.Add(level);
        }

        internal static IEnumerable<M_Level> GetCustomLevels()
        {
            // Unity's overloaded null check also matches destroyed levels, so those are pruned
            // here. The caller receives the live set, not a copy.
            customLevels.RemoveWhere(level => level == null);
            return customLevels;
        }
    }
}
