// Stand-in for Unity's UI (UnityEngine.UI), its events (UnityEngine.Events) and TextMesh Pro (TMPro):
// toggles and buttons with listener lists, and text components that keep their text.
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public delegate void UnityAction<T0>(T0 arg0);

    /// <summary>Listeners added at run time, called in order by Invoke.</summary>
    public partial class UnityEvent
    {
        private readonly List<UnityAction> m_Listeners = new List<UnityAction>();

        public void AddListener(UnityAction call) => m_Listeners.Add(call);

        public void RemoveAllListeners() => m_Listeners.Clear();

        public void Invoke()
        {
            foreach (UnityAction listener in m_Listeners.ToArray())
            {
                listener();
            }
        }
    }

    public partial class UnityEvent<T0>
    {
        private readonly List<UnityAction<T0>> m_Listeners = new List<UnityAction<T0>>();

        public void AddListener(UnityAction<T0> call) => m_Listeners.Add(call);

        public void Invoke(T0 arg0)
        {
            foreach (UnityAction<T0> listener in m_Listeners.ToArray())
            {
                listener(arg0);
            }
        }
    }
}

namespace UnityEngine.UI
{
    /// <summary>
    /// A toggle. Its event belongs to the component: a copy made by Instantiate starts with its own
    /// empty event, as run-time listeners are not copied in Unity.
    /// </summary>
    public partial class Toggle : Behaviour
    {
        private ToggleEvent m_OnValueChanged;
        private int m_EventOwner;
        private bool m_IsOn;

        public partial class ToggleEvent : UnityEvent<bool>
        {
        }

        public ToggleEvent onValueChanged
        {
            get
            {
                if (m_OnValueChanged == null || m_EventOwner != GetInstanceID())
                {
                    m_OnValueChanged = new ToggleEvent();
                    m_EventOwner = GetInstanceID();
                }
                return m_OnValueChanged;
            }
            set
            {
                m_OnValueChanged = value;
                m_EventOwner = GetInstanceID();
            }
        }

        /// <summary>Setting a new value tells onValueChanged.</summary>
        public bool isOn
        {
            get => m_IsOn;
            set
            {
                if (m_IsOn == value)
                {
                    return;
                }
                m_IsOn = value;
                onValueChanged.Invoke(value);
            }
        }

        public void SetIsOnWithoutNotify(bool value)
        {
            m_IsOn = value;
        }
    }

    /// <summary>A button; its onClick belongs to the component as Toggle's event does.</summary>
    public partial class Button : Behaviour
    {
        private ButtonClickedEvent m_OnClick;
        private int m_EventOwner;

        public partial class ButtonClickedEvent : UnityEvent
        {
        }

        public ButtonClickedEvent onClick
        {
            get
            {
                if (m_OnClick == null || m_EventOwner != GetInstanceID())
                {
                    m_OnClick = new ButtonClickedEvent();
                    m_EventOwner = GetInstanceID();
                }
                return m_OnClick;
            }
            set
            {
                m_OnClick = value;
                m_EventOwner = GetInstanceID();
            }
        }
    }

    public partial class LayoutGroup : Behaviour
    {
    }
}

namespace TMPro
{
    public partial class TMP_Text : UnityEngine.Behaviour
    {
        public string text { get; set; } = "";
    }
}
