// Stand-in for the engine's uGUI controls (UnityEngine.UI Selectable, Button, Toggle, Slider,
// ScrollRect). They keep their state and fire their events: a Button's onClick on a pointer click
// (queued by the start, see EnginePlayer.QueueClickOn) while it and its canvas groups are
// interactable; a Toggle flips on a click, and turning one on turns the others of its ToggleGroup
// off; a Slider's value follows the pointer across its rect; Toggle and Slider fire onValueChanged when
// their value changes. The visual state goes through DoStateTransition; nothing is drawn.
using System;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [Serializable]
    public struct SpriteState
    {
        public Sprite pressedSprite { get; set; }
        public Sprite disabledSprite { get; set; }
    }

    public class Selectable : UIBehaviour, IPointerDownHandler, IPointerUpHandler
    {
        protected enum SelectionState { Normal, Highlighted, Pressed, Selected, Disabled }

        bool interactableFlag = true, pressed;

        public SpriteState spriteState { get; set; }

        public bool interactable
        {
            get => interactableFlag;
            set { if (interactableFlag == value) return; interactableFlag = value; Transition(false); }
        }

        // Interactable itself and under every canvas group above it.
        internal bool IsInteractable()
        {
            if (!interactableFlag) return false;
            foreach (CanvasGroup g in GetComponentsInParent<CanvasGroup>())
                if (!g.interactable) return false;
            return true;
        }

        protected override void OnEnable() => Transition(true);
        protected override void OnDisable() { pressed = false; }

        protected SelectionState currentSelectionState => !IsInteractable() ? SelectionState.Disabled : pressed ? SelectionState.Pressed : SelectionState.Normal;
        void Transition(bool instant) { if (isActiveAndEnabled) DoStateTransition(currentSelectionState, instant); }

        protected virtual void DoStateTransition(SelectionState state, bool instant) { }

        public virtual void OnPointerDown(PointerEventData eventData) { pressed = IsInteractable(); Transition(false); }
        public virtual void OnPointerUp(PointerEventData eventData) { pressed = false; Transition(false); }
    }

    public class Button : Selectable, IPointerClickHandler
    {
        [Serializable] public class ButtonClickedEvent : UnityEvent { }

        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (isActiveAndEnabled && IsInteractable()) onClick.Invoke();
        }
    }

    public class Toggle : Selectable, IPointerClickHandler
    {
        [Serializable] public class ToggleEvent : UnityEvent<bool> { }

        bool on;
        ToggleGroup inGroup;

        public ToggleEvent onValueChanged { get; set; } = new ToggleEvent();

        public ToggleGroup group
        {
            get => inGroup;
            set { inGroup?.toggles.Remove(this); inGroup = value; inGroup?.toggles.Add(this); }
        }

        public bool isOn
        {
            get => on;
            set
            {
                if (on == value) return;
                on = value;
                if (on && inGroup != null)
                    foreach (Toggle other in inGroup.toggles.ToArray()) if (other != this) other.isOn = false;
                onValueChanged.Invoke(on);
            }
        }

        public void Set(bool value) => isOn = value;

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (isActiveAndEnabled && IsInteractable()) isOn = !isOn;
        }
    }

    public class ToggleGroup : UIBehaviour
    {
        internal readonly System.Collections.Generic.List<Toggle> toggles = new System.Collections.Generic.List<Toggle>();
    }

    // Pressing or dragging sets the value from where the pointer is across the slider's rect, left
    // end 0, right end maxValue.
    public class Slider : Selectable, IDragHandler
    {
        [Serializable] public class SliderEvent : UnityEvent<float> { }

        float current, max = 1f;

        public override void OnPointerDown(PointerEventData eventData)
        {
            base.OnPointerDown(eventData);
            OnDrag(eventData);
        }

        public void OnDrag(PointerEventData eventData)
        {
            if (!isActiveAndEnabled || !IsInteractable() || !(transform is RectTransform rt)) return;
            Rect r = rt.rect;
            value = Mathf.Clamp01((rt.InverseTransformPoint(eventData.position).x - r.x) / r.width) * max;
        }

        // Where on the screen the pointer sets this value.
        internal Vector2 PointAt(float v)
        {
            var rt = (RectTransform)transform;
            Rect r = rt.rect;
            return rt.TransformPoint(new Vector3(r.x + r.width * (max > 0f ? v / max : 0f), r.y + r.height / 2f, 0f));
        }

        public SliderEvent onValueChanged { get; set; } = new SliderEvent();
        public float maxValue { get => max; set { max = value; this.value = current; } }

        // Kept within 0..maxValue; a change fires onValueChanged.
        public float value
        {
            get => current;
            set
            {
                float v = Mathf.Clamp(value, 0f, max);
                if (v == current) return;
                current = v;
                onValueChanged.Invoke(v);
            }
        }
    }

    public class ScrollRect : UIBehaviour
    {
        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }
        public float verticalNormalizedPosition { get; set; }
        public float horizontalNormalizedPosition { get; set; }

        // Nothing scrolls by itself, so there is no movement to stop.
        public void StopMovement() { }
    }
}
