/*
 * Harmony postfix on the gamemode panel's Initialize. It builds a custom settings menu from an
 * AssetBundle named "menu_ui" in the same directory as this assembly. The bundle and its prefab
 * are cached in static fields, so later panels reuse them. Each menu gets the game's own
 * TextMeshPro font, is centred on the panel's canvas and is linked to the panel's settings root
 * through UIProxySync. The root's activation then shows, hides and destroys the menu. A settings
 * cache component is also added to the root once.
 */
using HarmonyLib;
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using static UI_GamemodeScreen_Panel;
namespace Bralarel.WelveRel
{
    /// <summary>
    /// Keeps linkedUI active exactly when this object is enabled, and destroys it along with this
    /// object.
    /// </summary>
    public class UIProxySync : MonoBehaviour { public GameObject linkedUI; void OnEnable() { if (linkedUI != null) linkedUI.SetActive(true); } void OnDisable() { if (linkedUI != null) linkedUI.SetActive(false); } void OnDestroy() { if (linkedUI != null) Destroy(linkedUI); } }
    [HarmonyPatch(typeof(UI_GamemodeScreen_Panel), "Initialize")]
    public static class UI_GamemodeScreen_Panel_ScrollSettings_Patch
    {
        /// <summary>
        /// Both caches last for the process. While one stays null, the next Initialize tries again.
        /// </summary>
        private static AssetBundle _cachedBundle = null;
        private static GameObject _cachedCanvasPrefab = null;
        /// <summary>
        /// The name of the created menu.
        /// </summary>
        private static readonly string MenuName = "Custom_Settings_Scroll";
        static void Postfix(UI_GamemodeScreen_Panel __instance)
        {
            Transform liveSettingRoot = __instance.settingRoot;
            // Initialize can run again on the same panel; the menu linked to its root stops a
            // second menu from being built.
            if (liveSettingRoot == null || liveSettingRoot.GetComponent<UIProxySync>()?.linkedUI != null) return;
            if (_cachedBundle == null)
            {
                string dir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                string uiBundlePath = Path.Combine(dir, "menu_ui");
                if (File.Exists(uiBundlePath))
                {
                    _cachedBundle = AssetBundle.LoadFromFile(uiBundlePath);
                }
                if (_cachedBundle == null)
                {
                    UnityEngine.Debug.LogError($"Could not load AssetBundle at: {uiBundlePath}");
                    return;
                }
            }
            if (_cachedCanvasPrefab == null)
            {
                // Prefers the first asset with a Canvas, otherwise takes the first GameObject
                // asset of any kind.
                _cachedCanvasPrefab = _cachedBundle.LoadAllAssets<GameObject>().FirstOrDefault(go => go.GetComponent<Canvas>() != null) ?? _cachedBundle.LoadAllAssets<GameObject>().FirstOrDefault();
                if (_cachedCanvasPrefab == null)
                {
                    UnityEngine.Debug.LogError($"No valid GameObject asset found in AssetBundle 'menu_ui'.");
                    return;
                }
            }
            GameObject menu = UnityEngine.Object.Instantiate(_cachedCanvasPrefab);
            menu.name = MenuName;

            // Fonts are replaced before the menu is parented, so its texts use the game's font
            // from the start.
            RepairTextFonts(menu, liveSettingRoot);

            Canvas mainCanvas = liveSettingRoot.GetComponentInParent<Canvas>();
            // With no Canvas above the root, the root's grandparent is used instead.
            Transform parent = mainCanvas != null ? mainCanvas.transform : liveSettingRoot.parent.parent;
            RectTransform rt = menu.GetComponent<RectTransform>();
            if (rt != null)
            {
                // Passing false keeps the prefab's local layout. The following lines centre it on
                // the parent at unit scale.
                rt.SetParent(parent, false);
                rt.anchorMin = new Vector2(0.5f, 0.5f);
                rt.anchorMax = new Vector2(0.5f, 0.5f);
                rt.pivot = new Vector2(0.5f, 0.5f);
                rt.anchoredPosition = Vector2.zero;
                rt.localScale = Vector3.one;
            }
            UIProxySync sync = liveSettingRoot.gameObject.GetComponent<UIProxySync>();
            if (sync == null)
            {
                sync = liveSettingRoot.gameObject.AddComponent<UIProxySync>();
            }
            if (sync.linkedUI != null && sync.linkedUI != menu)
            {
                UnityEngine.Object.Destroy(sync.linkedUI);
            }
            sync.linkedUI = menu;
            // Added only once per settings root, like the sync component.
            var cacheSync = liveSettingRoot.gameObject.GetComponent<EndlessConfiguration.CustomUIManager.UISettingsCacheSync>();
            if (cacheSync == null)
            {
                cacheSync = liveSettingRoot.gameObject.AddComponent<EndlessConfiguration.CustomUIManager.UISettingsCacheSync>();
            }
            Canvas cleanCanvas = menu.GetComponent<Canvas>();
            if (cleanCanvas != null)
            {
                // An overlay canvas with override sorting at 9999 draws above every canvas with a
                // lower sorting order.
                cleanCanvas.renderMode = UnityEngine.RenderMode.ScreenSpaceOverlay;
                cleanCanvas.overrideSorting = true;
                cleanCanvas.sortingOrder = 9999;
            }
            // Shown only if the settings root already is; UIProxySync then follows the root.
            menu.SetActive(liveSettingRoot.gameObject.activeInHierarchy);
        }
        /// <summary>
        /// Takes the font, material and sprite asset from the first text under the game's canvas
        /// whose font has a material. It falls back to the TMP defaults if there is none. If no
        /// usable font or material is found, it logs an error and leaves the menu's texts
        /// unchanged. Otherwise every text in the menu, including inactive ones, gets the same
        /// three values. The sprite asset may stay null.
        /// </summary>
        static void RepairTextFonts(GameObject menu, Transform root)
        {
            TMP_FontAsset visibleFont = null;
            TMP_SpriteAsset visibleSprite = null;
            Material visibleMaterial = null;

            Canvas gameCanvas = root.GetComponentInParent<Canvas>();
            if (gameCanvas != null)
            {
                foreach (TMP_Text textElement in gameCanvas.GetComponentsInChildren<TMP_Text>(true))
                {
                    if (textElement == null || textElement.font == null || textElement.font.material == null) continue;
                    visibleFont = textElement.font;
                    // The element's shared material is preferred over the font's base material, so
                    // the menu matches that text's rendering.
                    visibleMaterial = textElement.fontSharedMaterial != null ? textElement.fontSharedMaterial : textElement.font.material;
                    if (textElement.spriteAsset != null && textElement.spriteAsset.material != null) visibleSprite = textElement.spriteAsset;
                    break;
                }
            }
            if (visibleFont == null && TMP_Settings.defaultFontAsset != null && TMP_Settings.defaultFontAsset.material != null)
            {
                visibleFont = TMP_Settings.defaultFontAsset;
                visibleMaterial = visibleFont.material;
            }
            if (visibleFont == null || visibleMaterial == null)
            {
                Debug.LogError("No valid UI font was found for the custom menu.");
                return;
            }
            if (visibleSprite == null && TMP_Settings.defaultSpriteAsset != null && TMP_Settings.defaultSpriteAsset.material != null) visibleSprite = TMP_Settings.defaultSpriteAsset;
            foreach (TMP_Text textElement in menu.GetComponentsInChildren<TMP_Text>(true))
            {
                if (textElement == null) continue;
                textElement.font = visibleFont;
                textElement.fontSharedMaterial = visibleMaterial;
                textElement.spriteAsset = visibleSprite;
            }
        }
        /// <summary>
        /// Sets the layer on the object and on every descendant, depth first.
        /// </summary>
        private static void SetLayerRecursively(GameObject go, int layer)
        {
            if (go == null) return;
            go.layer = layer;
            foreach (Transform child in go.transform)
            {
                SetLayerRecursively(child.gameObject, layer);
            }
        }
    }

    /// <summary>
    /// Data-only component holding a region key, a slot index, a breakroom number and a configured
    /// flag. It has no behaviour of its own.
    /// </summary>
    public class UniversalBreakroomSettings : MonoBehaviour
    {
        public string regionKey;
        public int slotIndex;
        public int breakroomNumber;
        public bool configured;
    }
}
