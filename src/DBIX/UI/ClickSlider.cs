/*
 * Turns pointer down, pointer up and drag on this UI element into three parameterless events, so
 * listeners learn of grabbing, dragging and releasing without receiving the event data. Each event
 * fires only when something is subscribed.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace LEGO.DBIX.UI
{
    public class ClickSlider : MonoBehaviour, IPointerDownHandler, IPointerUpHandler, IDragHandler
    {
        public delegate void ClickOnHandler();

        public event ClickOnHandler ClickOnEvent;

        public delegate void ClickOffHandler();

        public event ClickOffHandler ClickOffEvent;

        public delegate void DragHandler();

        public event DragHandler DragEvent;

        public void OnPointerDown(PointerEventData eventData)
        {
            ClickOnEvent?.Invoke();
        }

        public void OnPointerUp(PointerEventData eventData)
        {
            ClickOffEvent?.Invoke();
        }

        public void OnDrag(PointerEventData eventData)
        {
            DragEvent?.Invoke();
        }
    }
}
