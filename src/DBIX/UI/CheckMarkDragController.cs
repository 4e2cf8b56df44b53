using System;
using UnityEngine;
using UnityEngine.EventSystems;

namespace LEGO.DBIX.UI
{
    /// <summary>
    /// Lets a path card's checkmark be dragged to the trash can to reset its progress. Only in
    /// drag mode, and while dragging is allowed, do presses and drags on it raise the events.
    /// </summary>
    public class CheckMarkDragController : MonoBehaviour, IPointerDownHandler, IPointerUpHandler, IDragHandler
    {
        public event Action<CheckMarkDragController, PointerEventData> CheckMarkClickDownEvent;
        public event Action<CheckMarkDragController> CheckMarkClickUpEvent;
        public event Action<PointerEventData> CheckMarkDragEvent;

        private bool _dragAllowed = true;
        private bool _pressed;

        /// <summary>
        /// True while the checkmark is over the trash can.
        /// </summary>
        public bool InTrashCan { get; private set; }

        public void DragMode(bool on)
        {
            enabled = on;
        }

        public void ToggleDrag(bool allow)
        {
            _dragAllowed = allow;
        }

        bool Active => _dragAllowed && enabled;

        public void OnPointerDown(PointerEventData eventData)
        {
            if (!Active)
                return;
            _pressed = true;
            CheckMarkClickDownEvent?.Invoke(this, eventData);
        }

        public void OnDrag(PointerEventData eventData)
        {
            if (Active && _pressed)
                CheckMarkDragEvent?.Invoke(eventData);
        }

        public void OnPointerUp(PointerEventData eventData)
        {
            if (!_pressed)
                return;
            _pressed = false;
            CheckMarkClickUpEvent?.Invoke(this);
        }

        private void OnTriggerEnter2D(Collider2D other)
        {
            if (other.GetComponent<TrashcanController>() != null)
                InTrashCan = true;
        }

        private void OnTriggerExit2D(Collider2D other)
        {
            if (other.GetComponent<TrashcanController>() != null)
                InTrashCan = false;
        }
    }
}
