// Stand-in for UnityEngine.Events (UnityEvent with its listeners, UnityAction) and UnityEngine.EventSystems
// (UIBehaviour, EventSystem with `current` and the selected object, StandaloneInputModule). No input is read.
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public class UnityEvent
    {
        readonly List<UnityAction> listeners = new List<UnityAction>();

        public void AddListener(UnityAction call) { listeners.Add(call); }
        public void Invoke() { foreach (UnityAction call in listeners.ToArray()) call(); }
    }
}

namespace UnityEngine.EventSystems
{
    public class UIBehaviour : MonoBehaviour { }

    public class EventSystem : UIBehaviour
    {
        // Enabled event systems in the order they were enabled; the first is the current one.
        static readonly List<EventSystem> enabledSystems = new List<EventSystem>();

        public static EventSystem current { get { return enabledSystems.Count > 0 ? enabledSystems[0] : null; } }
        public GameObject currentSelectedGameObject { get; private set; }
        public void SetSelectedGameObject(GameObject selected) { currentSelectedGameObject = selected; }

        void OnEnable() { enabledSystems.Add(this); }
        void OnDisable() { enabledSystems.Remove(this); }
    }

    public class StandaloneInputModule : UIBehaviour { }
}
