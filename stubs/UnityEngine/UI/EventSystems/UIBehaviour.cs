// Stand-in for the Unity engine (UnityEngine.EventSystems): UIBehaviour, the base of the UI components.
namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour
    {
        protected virtual void Awake()
        {
        }

        /// <summary>True on a blank placeholder (a prefab or scene object that is not here): its references answer with blank objects.</summary>
        internal bool IsBlank { get { return gameObject != null && gameObject.blank; } }
    }
}
