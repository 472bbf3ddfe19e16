// Stand-in for the engine's UI package (UnityEngine.UI and UnityEngine.EventSystems): fields only, no layout or drawing.
using System;

namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour
    {
    }

    public struct RaycastResult
    {
        public GameObject gameObject;
    }

    /// <summary>A pointer event: the button pressed and the object under the pointer.</summary>
    public class PointerEventData
    {
        public enum InputButton { Left, Right, Middle }

        public InputButton button;
        public RaycastResult pointerCurrentRaycast;
    }

    public interface IEventSystemHandler { }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
    public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData eventData); }
    public interface IPointerDownHandler : IEventSystemHandler { void OnPointerDown(PointerEventData eventData); }
}

namespace UnityEngine.UI
{
    public abstract class Graphic : EventSystems.UIBehaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;
    }

    public class Image : Graphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }

        public Sprite sprite;
        public Type type;
    }

    public class Text : Graphic
    {
        public string text;
        public int fontSize = 14;
        public HorizontalWrapMode horizontalOverflow;
        public VerticalWrapMode verticalOverflow;

        /// <summary>The height the text's lines take at its font size.</summary>
        public float preferredHeight => string.IsNullOrEmpty(text) ? 0f : text.Split('\n').Length * fontSize;
    }

    public class Selectable : EventSystems.UIBehaviour
    {
        public enum Transition { None, ColorTint, SpriteSwap, Animation }

        public Transition transition = Transition.ColorTint;
        public bool interactable = true;
        public Graphic targetGraphic;
    }

    public class Button : Selectable, EventSystems.IPointerClickHandler
    {
        [Serializable] public class ButtonClickedEvent : Events.UnityEvent { }

        public ButtonClickedEvent onClick = new ButtonClickedEvent();

        /// <summary>A left click on an active, interactable button presses it.</summary>
        public void OnPointerClick(EventSystems.PointerEventData eventData)
        {
            if (eventData.button == EventSystems.PointerEventData.InputButton.Left && interactable && isActiveAndEnabled) onClick.Invoke();
        }
    }

    public abstract class LayoutGroup : EventSystems.UIBehaviour
    {
        public RectOffset padding = new RectOffset();
        public TextAnchor childAlignment;
    }

    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        public float spacing;
        public bool childControlWidth, childControlHeight, childScaleWidth, childScaleHeight;
        public bool childForceExpandWidth = true, childForceExpandHeight = true;
        public bool reverseArrangement;
    }

    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
    }

    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
    }

    public class ContentSizeFitter : EventSystems.UIBehaviour
    {
        public enum FitMode { Unconstrained, MinSize, PreferredSize }

        public FitMode verticalFit;

        /// <summary>No layout is computed here.</summary>
        public void SetLayoutHorizontal()
        {
        }
    }

    public class LayoutElement : EventSystems.UIBehaviour
    {
        public float minWidth = -1f, minHeight = -1f, preferredHeight = -1f;
    }

    /// <summary>No layout is computed here.</summary>
    public static class LayoutRebuilder
    {
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot)
        {
        }
    }

    public class RectMask2D : EventSystems.UIBehaviour
    {
    }

    public class Mask : EventSystems.UIBehaviour
    {
    }

    public class ScrollRect : EventSystems.UIBehaviour
    {
        public RectTransform content;
        public RectTransform viewport;
    }

    public class Toggle : Selectable
    {
        [Serializable] public class ToggleEvent : Events.UnityEvent<bool> { }

        [SerializeField] bool m_IsOn;
        public ToggleEvent onValueChanged = new ToggleEvent();

        /// <summary>Setting a new value tells the listeners.</summary>
        public bool isOn
        {
            get => m_IsOn;
            set
            {
                if (m_IsOn == value) return;
                m_IsOn = value;
                onValueChanged.Invoke(value);
            }
        }

        public void SetIsOnWithoutNotify(bool value) => m_IsOn = value;
    }

    public class Slider : Selectable
    {
        [Serializable] public class SliderEvent : Events.UnityEvent<float> { }

        [SerializeField] float m_Value;
        /// <summary>
        /// Plain fields here, so changing the range or wholeNumbers leaves value unclamped; in
        /// Unity those setters clamp the value again.
        /// </summary>
        public float minValue, maxValue = 1f;
        public bool wholeNumbers;
        public RectTransform handleRect;
        public SliderEvent onValueChanged = new SliderEvent();

        /// <summary>Kept within the range (whole with wholeNumbers); a new value tells the listeners.</summary>
        public float value
        {
            get => m_Value;
            set
            {
                // Rounds before clamping; Unity clamps first and then rounds, so with minValue
                // 0.5, maxValue 2.5 and wholeNumbers, setting 2.6 gives 2.5 here but 2 in Unity.
                float v = Mathf.Clamp(wholeNumbers ? Mathf.Round(value) : value, minValue, maxValue);
                if (m_Value == v) return;
                m_Value = v;
                onValueChanged.Invoke(v);
            }
        }
    }
}

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum HorizontalWrapMode { Wrap, Overflow }
    public enum VerticalWrapMode { Truncate, Overflow }

    /// <summary>
    /// Empty here; Unity's RectOffset holds left, right, top and bottom.
    /// </summary>
    [Serializable]
    public class RectOffset
    {
    }

    /// <summary>A transform with its anchors, pivot and size, as UI objects have.</summary>
    public class RectTransform : Transform
    {
        /// <summary>
        /// Independent fields here; in Unity offsetMin, offsetMax, sizeDelta and anchoredPosition
        /// are derived from one another, so setting one moves the others.
        /// </summary>
        public Vector2 anchorMin, anchorMax, pivot, anchoredPosition, sizeDelta, offsetMin, offsetMax;
    }

    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode;
        public bool overrideSorting;
        public int sortingOrder;

        /// <summary>No layout is computed here.</summary>
        public static void ForceUpdateCanvases()
        {
        }
    }

    public class CanvasRenderer : Component
    {
        Color color = Color.white;

        public void SetColor(Color color) => this.color = color;
    }
}
