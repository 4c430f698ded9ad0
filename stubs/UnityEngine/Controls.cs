// Stand-in for UnityEngine.Events, the uGUI Button and the engine's renderers: a click is the
// host's or test's onClick.Invoke(); renderers only keep whether they are enabled.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    public class UnityEvent
    {
        private readonly List<UnityAction> _calls = new List<UnityAction>();
        public void AddListener(UnityAction call) => _calls.Add(call);
        public void RemoveListener(UnityAction call) => _calls.Remove(call);
        public void RemoveAllListeners() => _calls.Clear();
        public void Invoke() { foreach (var c in _calls.ToArray()) c(); }
    }

    public class UnityEvent<T0>
    {
        private readonly List<UnityAction<T0>> _calls = new List<UnityAction<T0>>();
        public void AddListener(UnityAction<T0> call) => _calls.Add(call);
        public void RemoveListener(UnityAction<T0> call) => _calls.Remove(call);
        public void RemoveAllListeners() => _calls.Clear();
        public void Invoke(T0 arg) { foreach (var c in _calls.ToArray()) c(arg); }
    }
}

namespace UnityEngine.UI
{
    public class Selectable : UIBehaviour
    {
        public Graphic targetGraphic { get; set; }
        public bool interactable { get; set; } = true;
    }

    /// <summary>
    /// interactable is only stored here; uGUI's Button also handles pointer and submit events
    /// itself and ignores them while it is not interactable.
    /// </summary>
    public class Button : Selectable
    {
        public class ButtonClickedEvent : Events.UnityEvent { }
        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
    }
}

namespace UnityEngine
{
    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Material sharedMaterial { get; set; }
    }

    public class MeshRenderer : Renderer { }
    public class SkinnedMeshRenderer : Renderer
    {
        public bool updateWhenOffscreen { get; set; }
    }
}
