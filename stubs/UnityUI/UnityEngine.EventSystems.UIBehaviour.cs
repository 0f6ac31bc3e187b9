// Stand-in for Unity UI, EventSystems and Events: UnityEngine.EventSystems.UIBehaviour, with only the members the mod uses.

namespace UnityEngine.EventSystems
{
    // Base of every UI component: a MonoBehaviour, so it lives on a GameObject and follows its lifecycle.
    public class UIBehaviour : MonoBehaviour
    {
        // Enabled, on an active object.
        public virtual bool IsActive() => enabled && gameObject != null && gameObject.activeInHierarchy;
    }
}
