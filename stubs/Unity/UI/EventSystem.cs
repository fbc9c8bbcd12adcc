// Stand-in for Unity's UnityEngine.EventSystems: UIBehaviour, EventSystem (current, selection), event data and the handler interfaces the game implements.
using System;
using System.Collections.Generic;

namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour
    {
        protected virtual void OnEnable() { }
        protected virtual void OnDisable() { }
    }

    public interface IEventSystemHandler { }
    public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface ISelectHandler : IEventSystemHandler { void OnSelect(BaseEventData eventData); }

    public class BaseEventData
    {
        public BaseEventData(EventSystem eventSystem) { }
    }

    public class PointerEventData : BaseEventData
    {
        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }
    }

    public class EventSystem : UIBehaviour
    {
        static readonly List<EventSystem> systems = new List<EventSystem>();
        GameObject selected;

        public static EventSystem current { get { systems.RemoveAll(s => s == null); return systems.Count > 0 ? systems[0] : null; } }

        protected override void OnEnable() { base.OnEnable(); systems.Add(this); }
        protected override void OnDisable() { systems.Remove(this); base.OnDisable(); }

        public void SetSelectedGameObject(GameObject selected)
        {
            if (selected == this.selected) return;
            this.selected = selected;
            // Unlike Unity, the object losing selection gets no deselect event here; only the
            // handlers on the new selection are told.
            Execute<ISelectHandler>(selected, h => h.OnSelect(new BaseEventData(this)));
        }

        // Host hook: the pointer moved onto target.
        internal void SendPointerEnter(GameObject target)
            => Execute<IPointerEnterHandler>(target, h => h.OnPointerEnter(new PointerEventData(this)));

        static void Execute<T>(GameObject target, Action<T> send) where T : class
        {
            if (!target) return;
            foreach (Component component in target.GetComponents<Component>())
            {
                if (!(component is T handler)) continue;
                if (component is Behaviour behaviour && !behaviour.isActiveAndEnabled) continue;
                send(handler);
            }
        }
    }
}
