// Stand-in only: the player's pointer on the settings menu, sent as the engine's event system sends it.
using UnityEngine;
using UnityEngine.EventSystems;

namespace StandIn
{
    public static partial class Placeholders
    {
        /// <summary>A click on the object under the pointer: the first click handler on it or above it takes the event.</summary>
        public static void Click(GameObject hit, PointerEventData.InputButton button = PointerEventData.InputButton.Left)
        {
            var data = new PointerEventData { button = button, pointerCurrentRaycast = new RaycastResult { gameObject = hit } };
            hit.GetComponentInParent<IPointerClickHandler>()?.OnPointerClick(data);
        }

        /// <summary>The pointer enters (or leaves) the object: each enter (or exit) handler on it and above it is told.</summary>
        public static void Hover(GameObject hit, bool enter)
        {
            var data = new PointerEventData { pointerCurrentRaycast = new RaycastResult { gameObject = hit } };
            foreach (var handler in hit.GetComponentsInParent<IEventSystemHandler>())
                if (enter && handler is IPointerEnterHandler e) e.OnPointerEnter(data);
                else if (!enter && handler is IPointerExitHandler x) x.OnPointerExit(data);
        }

        /// <summary>A middle press on the object: its pointer-down handler takes it.</summary>
        public static void MiddlePress(GameObject hit)
        {
            var data = new PointerEventData { button = PointerEventData.InputButton.Middle, pointerCurrentRaycast = new RaycastResult { gameObject = hit } };
            hit.GetComponentInParent<IPointerDownHandler>()?.OnPointerDown(data);
        }
    }
}
