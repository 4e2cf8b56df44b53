/*
 * Raises HoldEvent once a pointer stays down longer than triggerTime seconds (5 by default).
 * Releasing earlier cancels the hold. Because pressed is cleared when the event fires, it fires
 * only once per press.
 */
using UnityEngine;
using UnityEngine.EventSystems;

namespace LEGO.DBIX.UI
{
	public class HoldButton : MonoBehaviour, IPointerDownHandler, IPointerUpHandler
	{
		[SerializeField]
		private float triggerTime = 5f;

		private float timer;

		private bool pressed;

		public event HoldHandler HoldEvent;

		public delegate void HoldHandler();

		public void OnPointerDown(PointerEventData eventData)
		{
			timer = 0f;
			pressed = true;
		}

		public void OnPointerUp(PointerEventData eventData)
		{
			pressed = false;
		}

		private void Update()
		{
			if (pressed)
			{
				timer += Time.deltaTime;
				if (timer > triggerTime)
				{
					HoldEvent?.Invoke();
					pressed = false;
				}
			}
		}
	}
}
