/*
 * Shows one brick of a build step as a 3D preview that can be orbited, with an "Nx" count label.
 * Setup zeroes the local transforms of Pivot and BrickParent, sizes a disabled collider from the
 * brick bounds and writes the label. Initialize then records the Pivot's world rotation as the
 * rest pose. Pressing a non-sticker brick subscribes Rotate to the fullscreen swipe gesture, and
 * releasing unsubscribes it. ResetRotation returns the Pivot to the rest pose.
 */
using System.Collections;
using System.Collections.Generic;
using LEGO.Base;
using LEGO.DBIX.Model;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;

namespace LEGO.DBIX.UI.EOP
{
	public class StepBrickEop : MonoBehaviour, IPointerDownHandler, IPointerUpHandler
	{
		public StepBrick StepBrick { get; private set; }
		public TextMeshPro CounterText;

		public Transform Pivot;
		public Transform BrickParent;
		public BoxCollider boxCollider;
		/// <summary>
		/// The collider is made this factor larger than the brick bounds, so a bounds size of 2
		/// gives 2.2.
		/// </summary>
		[SerializeField] float colliderMultiplier = 1.1f;
		Quaternion initialRotation;
		Coroutine rotationCoroutine;
		/// <summary>
		/// Degrees of turn per unit of swipe delta: a delta of 0.02 turns the Pivot 1 degree.
		/// </summary>
		float orbitSensitivity = 50;
		EopCamera eopCamera;
		Onboarding onboarding;

		public EopStickerLayer eopStickerLayer { get; set; }

		public void Setup(StepBrick brick, EopCamera camera, Onboarding onboarding, int brickCounter)
		{
			Pivot.localPosition = Vector3.zero;
			Pivot.localRotation = Quaternion.identity;

			BrickParent.localPosition = Vector3.zero;
			BrickParent.localRotation = Quaternion.identity;

			StepBrick = brick;
			eopCamera = camera;
			this.onboarding = onboarding;
			SetCollider();
			SetText(brickCounter);
		}

		void SetCollider()
		{
			StepBrick.CalculateBounds();
			boxCollider.size = StepBrick.BrickBounds.size * colliderMultiplier;
			boxCollider.enabled = false;
		}

		void SetText(int count)
		{
			CounterText.text = $"{count}x";
			CounterText.ForceMeshUpdate();
			CounterText.transform.rotation = Quaternion.identity;
		}

		public void Initialize()
		{
			StepBrick.CalculateBounds();

			// This is captured after Setup has placed the Pivot, and ResetRotation returns to this
			// world rotation.
			initialRotation = Pivot.rotation;
		}

		public void CleanUp()
		{
			Pivot.transform.localScale = Vector3.one;
			BrickParent.transform.localScale = Vector3.one;
		}
		
		void RegisterGestures(bool register)
		{
			// Subscribes only when onboarding allows both drag directions. Removing before adding
			// keeps a single subscription if pointer-down repeats.
			if (register && onboarding.DragHorizontallyAllowed() && onboarding.DragVerticallyAllowed())
			{
				InputManager.Instance.FullscreenSwipeGestureRecognized -= Rotate;
				InputManager.Instance.FullscreenSwipeGestureRecognized += Rotate;
			}
			else
			{
				InputManager.Instance.FullscreenSwipeGestureRecognized -= Rotate;
			}
		}

		public void Rotate(InputManager.Zone zone, Vector3 delta)
		{
			if (!zone.HasFlag(InputManager.Zone.EOP))
				return;

			//rotation
			var current = Pivot.rotation;
			
			//horizontal:
			Pivot.Rotate(Vector3.up, -delta.x * orbitSensitivity);
			// Each axis is applied separately and undone on its own if the Pivot's up would be 90
			// degrees or more from the camera's up. The brick can tilt but never turn over.
			float angle = Vector3.Angle(eopCamera.transform.up, Pivot.up);
			
			if (angle >= 90)
			{
				//Stop pivoting: don't turn it over.
				Pivot.rotation = current;
			}
			else
				current = Pivot.rotation;
			
			//vertical:
			Pivot.Rotate(Vector3.right, delta.y * orbitSensitivity);
			angle = Vector3.Angle(eopCamera.transform.up, Pivot.up);
			
			if (angle >= 90)
			{
				//Stop pivoting: don't turn it over.
				Pivot.rotation = current;
			}
		}

		public void ResetRotation(bool animated = false)
		{
			float duration = animated ? 0.4f : 0;

			if (gameObject.activeInHierarchy)
			{
				// While a reset is already running, further calls do nothing until it finishes.
				if (rotationCoroutine == null)
					rotationCoroutine = StartCoroutine(ResetAnimated(duration));
			}
			else
			{
				// Coroutines cannot start on an inactive object, so the rest pose is set directly.
				Pivot.rotation = initialRotation;
			}
		}

		public void SetStickerLayer(bool on)
		{
			if (eopStickerLayer != null)
			{
				eopStickerLayer.gameObject.SetActive(on);
			}
		}

		public void SetCounter(bool on)
		{
			CounterText.gameObject.SetActive(on);
		}

		public void SetVisible(bool visible)
		{
			SetCounter(visible);
			gameObject.SetActive(visible);
		}

		IEnumerator ResetAnimated(float duration)
		{
			float progress = 0;
			float lastProgress = 0;

			// This is the rotation still needed to get from the current pose to the rest pose, and
			// it is split into per-frame slices below.
			var relative = initialRotation * Quaternion.Inverse(Pivot.rotation);

			while (progress != 1)
			{
				yield return null;
				// With a duration of 0 (not animated), the division gives positive infinity, which
				// is clamped to 1, so the whole turn happens on the first frame.
				progress += Time.deltaTime / duration;
				progress = Mathf.Clamp01(progress);

				relative.ToAngleAxis(out float angle, out Vector3 axis);
				// Each frame applies, in world space, only the fraction gained since the previous
				// frame. The fractions add up to 1, so the Pivot ends exactly at initialRotation.
				Pivot.Rotate(axis, angle * (progress - lastProgress), Space.World);

				lastProgress = progress;
			}

			rotationCoroutine = null;
		}

		public void OnPointerDown(PointerEventData eventData)
		{
			if (!StepBrick.Brick.IsStickerBrick())
				RegisterGestures(true);
		}

		public void OnPointerUp(PointerEventData eventData)
		{
			if (!StepBrick.Brick.IsStickerBrick())
				RegisterGestures(false);
		}

		void OnDisable()
		{
			RegisterGestures(false);
			// Deactivation stops the reset coroutine before it can clear this field itself. A
			// field left non-null would block every later ResetRotation.
			rotationCoroutine = null;
		}

		// Draw bounds
		void OnDrawGizmos()
		{
			if (StepBrick != null)
			{
				StepBrick.CalculateBounds();
				Color color = Gizmos.color;
				Gizmos.color = Color.red;
				Gizmos.DrawWireCube(StepBrick.BrickBounds.center, StepBrick.BrickBounds.size);
				Gizmos.color = color;
			}
		}
	}
}
