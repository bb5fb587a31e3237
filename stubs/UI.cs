// Stand-in for Unity's UI (UnityEngine.UI, UnityEngine.Events, UnityEngine.EventSystems) and TextMesh Pro's text; layout is the renderer's and does nothing.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;

namespace UnityEngine.Events {
    public class UnityAction {
        private readonly Action action;
        private UnityAction(Action action) { this.action = action; }
        public static implicit operator UnityAction(Action action) => new(action);
        public void Invoke() => action();
    }

    public class UnityAction<T> {
        private readonly Action<T> action;
        private UnityAction(Action<T> action) { this.action = action; }
        public static implicit operator UnityAction<T>(Action<T> action) => new(action);
        public void Invoke(T arg) => action(arg);
    }

    /// <summary>
    /// Persistent calls are the method names the game set up; they are copied with the object,
    /// runtime listeners are not.
    /// </summary>
    public class UnityEventBase {
        internal List<string> persistentCalls = new();

        public int GetPersistentEventCount() => persistentCalls.Count;
        public string GetPersistentMethodName(int index) => persistentCalls[index];
    }

    public class UnityEvent : UnityEventBase {
        [NonSerialized] private List<UnityAction> listeners = new();

        public void AddListener(UnityAction call) => listeners.Add(call);
        /// <summary>
        /// Only runtime listeners run here; the persistent calls are just names, while Unity's
        /// Invoke calls them as well.
        /// </summary>
        public void Invoke() { foreach (var call in listeners.ToList()) call.Invoke(); }
    }

    public class UnityEvent<T> : UnityEventBase {
        [NonSerialized] private List<UnityAction<T>> listeners = new();

        public void AddListener(UnityAction<T> call) => listeners.Add(call);
        public void Invoke(T arg) { foreach (var call in listeners.ToList()) call.Invoke(arg); }
    }
}

namespace UnityEngine.EventSystems {
    public class BaseEventData { }

    public enum EventTriggerType { PointerEnter, Select }

    public class EventTrigger : MonoBehaviour {
        public List<Entry> triggers = new();

        public class TriggerEvent : UnityEvent<BaseEventData> { }

        public class Entry {
            public EventTriggerType eventID;
            public TriggerEvent callback = new();
        }
    }
}

namespace UnityEngine.UI {
    public struct Navigation {
        public Selectable selectOnUp;
        public Selectable selectOnDown;
    }

    public class Selectable : MonoBehaviour {
        public bool interactable = true;
        public Navigation navigation;
    }

    public class Button : Selectable {
        public ButtonClickedEvent onClick = new();

        public class ButtonClickedEvent : UnityEvent { }
    }

    public class Slider : Selectable {
        public float minValue;
        public float maxValue = 1f;
        public bool wholeNumbers;
        private float current;

        /// <summary>
        /// Setting value clamps and rounds as Unity does but raises no change event, since this
        /// stub has none; Unity's setter invokes onValueChanged when the value changes.
        /// </summary>
        public float value { get => current; set => SetValueWithoutNotify(value); }

        public void SetValueWithoutNotify(float input) {
            input = Math.Clamp(input, minValue, maxValue);
            current = wholeNumbers ? MathF.Round(input) : input;
        }
    }

    public static class LayoutRebuilder {
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot) { }
    }
}

namespace TMPro {
    public class TMP_Text : UnityEngine.MonoBehaviour {
        public string text = "";
        public bool underline;
    }
}
