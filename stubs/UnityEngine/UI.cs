// Stand-in for the engine's UI package (UnityEngine.UI and UnityEngine.EventSystems): fields only, no layout or drawing.
namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour
    {
    }
}

namespace UnityEngine.UI
{
    public abstract class Graphic : EventSystems.UIBehaviour
    {
    }
}
