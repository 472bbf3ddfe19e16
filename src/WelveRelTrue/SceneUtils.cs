/*
 * Searches a hierarchy for objects by name and pushes a layer or active state down to every
 * descendant. Both searches walk the same transform list, so they see the same objects in the same
 * order. The recursive setters change each object before its direct children.
 */
using System.Collections.Generic;
using UnityEngine;

namespace WelveRelTrue
{
    public static class SceneUtils
    {
        public static GameObject FindChild(GameObject root, string name, bool exact = true)
        {
            return root == null ? null : FindChild(root.transform, name, exact);
        }

        public static GameObject FindChild(Transform root, string name, bool exact = true)
        {
            if (root == null || string.IsNullOrEmpty(name))
            {
                return null;
            }

            // Passing true includes inactive objects. The list starts with root itself, so root is
            // returned when its own name matches. The non-exact test is a case-sensitive substring
            // match.
            Transform[] transforms = root.GetComponentsInChildren<Transform>(true);
            foreach (Transform transform in transforms)
            {
                if ((exact && transform.name == name) || (!exact && transform.name.Contains(name)))
                {
                    return transform.gameObject;
                }
            }

            return null;
        }

        public static void FindChildren(Transform root, string name, List<GameObject> results, bool exact = true)
        {
            if (root == null || results == null || string.IsNullOrEmpty(name))
            {
                return;
            }

            Transform[] transforms = root.GetComponentsInChildren<Transform>(true);
            foreach (Transform transform in transforms)
            {
                if ((exact && transform.name == name) || (!exact && transform.name.Contains(name)))
                {
                    // Matches are appended and results is never cleared first, so whatever it held
                    // before stays.
                    results.Add(transform.gameObject);
                }
            }
        }

        public static void SetLayerRecursively(GameObject root, int layer)
        {
            if (root == null)
            {
                return;
            }

            root.layer = layer;
            // Enumerating a Transform yields only its direct children; the recursion reaches
            // deeper levels.
            foreach (Transform child in root.transform)
            {
                SetLayerRecursively(child.gameObject, layer);
            }
        }

        public static void SetActiveRecursively(GameObject root, bool active)
        {
            if (root == null)
            {
                return;
            }

            root.SetActive(active);
            foreach (Transform child in root.transform)
            {
                SetActiveRecursively(child.gameObject, active);
            }
        }
    }
}
