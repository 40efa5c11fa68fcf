/*
 * Stand-in for Unity's uGUI (UnityEngine.Events.UnityEvent, UnityEngine.UI.Button and LayoutGroup)
 * and for TextMesh Pro's TMP_Text and TMP_InputField, as the menu button injector uses them. Nothing
 * is drawn: a button only keeps its click listeners, and the host invokes them when a player clicks.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public class UnityEvent
    {
        private List<UnityAction> _listeners = new List<UnityAction>();
        public void AddListener(UnityAction call) => _listeners.Add(call);
        public void Invoke() { foreach (UnityAction call in _listeners.ToArray()) call(); }
        internal UnityEvent CopyListeners() { var copy = (UnityEvent)MemberwiseClone(); copy._listeners = new List<UnityAction>(_listeners); return copy; }
    }
}

namespace UnityEngine.UI
{
    public class Button : MonoBehaviour
    {
        public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();

        internal override Component CloneComponent()
        {
            var copy = (Button)base.CloneComponent();
            copy.onClick = (ButtonClickedEvent)onClick.CopyListeners();
            return copy;
        }
    }

    /// <summary>Present on a parent when a layout component orders its children.</summary>
    public class LayoutGroup : MonoBehaviour { }
}

namespace TMPro
{
    public class TMP_Text : MonoBehaviour
    {
        public string text { get; set; } = "";
    }

    public class TMP_InputField : MonoBehaviour { }
}
