/*
 * Drives a camera that orbits the active avatar in the wardrobe and animates the switch between
 * the wardrobe view and an item-editing view. Init must run first: it picks the device-specific
 * item-view position, whose z becomes the orbit radius, captures the wardrobe and item GUI screen
 * rects, and turns Update off. StartItemGUI stores the outfit plane, moves side avatars away and
 * tweens the three cameras' pixel rects, the camera position and the plane toward the item view.
 * ReturnToWardrobeRoutine reverses that: it first swings the camera back to the default orbit
 * angle along a Bezier path, then restores the avatars, plane and canvas alpha and raises a
 * wardrobe state event. Drag input, from Update or from outside callers, goes through
 * CalculateNewPosition, which turns horizontal pixels into orbit degrees and places the camera
 * with CalculatePosition.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.EventSystems;
using LEGO.AB.UI;
using LEGO.Base;
using LEGO.AB.Model;

namespace LEGO.AB
{

	public class AvatarCamera : MonoBehaviour
	{
	    public AvatarBuilderGUI avatarGUI;
		public WardrobeGUI wardrobeGUI;
		public float defaultAngleXZ;
		// changed to float so it's the same type as the other float 0_0
		public float defaultAngleXY;
		/// <summary>
		/// Shapes the orbit swing back to the default angle in ReturnToWardrobeRoutine; tweenCurve
		/// shapes the view transitions.
		/// </summary>
		public AnimationCurve animCurve;
		/// <summary>
		/// Orbit angle in degrees around the active avatar, measured from the +z axis toward +x;
		/// CalculateNewPosition keeps it within (-360, 360).
		/// </summary>
		public float currentAngleXZ;

		public static bool Routining { get; private set; }

		public Camera worldspaceViewCamera;
		public Camera mainCamera;
		public Camera outfitBackgroundCamera;

		/// <summary>
		/// Finger id of the touch currently driving the orbit; -1 means no finger is tracked.
		/// </summary>
		public int cameraTouchId = -1;
		/// <summary>
		/// Vector2.zero doubles as the "no drag in progress" marker, so a drag that begins exactly
		/// at screen pixel (0,0) is ignored.
		/// </summary>
		private Vector2 lastRecordedInputPosition = Vector2.zero;

		public float tweenDuration = 1.5f;
		public float avatarMoveDuration = 0.35f;
		public float avatarMoveInDuration = 0.35f;
		public float durationPerRadian = 0.4f;
		public float alphaChangeDuration = 0.25f;
		public AnimationCurve tweenCurve;

		/// <summary>
		/// Orbit radius for every CalculatePosition call, taken from the z of the device-specific
		/// item-view position.
		/// </summary>
		private float inboundZoomDist;
		private Vector3 targetItemUIPosition;
		public Vector3 targetItemUIPositionTablet;
		public Vector3 targetItemUIPositionPhone;
		private Vector3 startCameraPos;

		/// <summary>
		/// Side avatar mapped to (resting position, pushed-aside position) of its parent transform;
		/// filled by RecordActiveAvatars and read by both avatar tweens.
		/// </summary>
		private Dictionary<Avatar, KeyValuePair<Vector3, Vector3>> movedAvatars;

		/// <summary>
		/// Callback from avatarGUI.LockAndHandler, invoked when the drag ends.
		/// </summary>
		private Action draggingLock;

		private Transform planeTransform;
		private Vector3 startOutfitPlaneScale;
		private Vector3 startOutfitPlanePos;
		public GameObject outfitString;

		public RectTransform wardrobeRectT;
		public RectTransform itemGUIRectT;

		public Rect wardrobePixelRect;
		public Rect itemGUIPixelRect;

		private Vector3 startCameraPosition;

		public void Init()
		{
			currentAngleXZ = defaultAngleXZ;

			// The z of the chosen vector becomes the orbit radius below; its x is overwritten
			// later to match the camera.
			targetItemUIPosition = AvatarBuilderGUI.Device == AvatarBuilderGUI.DeviceType.PHONE ? targetItemUIPositionPhone : targetItemUIPositionTablet;
			inboundZoomDist = targetItemUIPosition.z;

			wardrobePixelRect = Utils.GetScreenRect(wardrobeRectT);
			mainCamera.pixelRect = wardrobePixelRect;
			worldspaceViewCamera.pixelRect = wardrobePixelRect;
			outfitBackgroundCamera.pixelRect = wardrobePixelRect;

			itemGUIPixelRect = Utils.GetScreenRect(itemGUIRectT);

			// Drag handling then runs only if something re-enables the component or calls
			// CalculateNewPosition directly.
			enabled = false; // disable default Update function, camera movement is handled externally

		}

		public bool IsInItemMode()
		{
			// StartItemGUI hides outfitString and ReturnToWardrobeRoutine shows it again, so its
			// inactive state marks item mode.
			return !outfitString.activeSelf;
		}

		public IEnumerator ReturnToWardrobeRoutine()
		{

			float elapsed = 0f;
			float elapsedRange = 0f;

			lastRecordedInputPosition = Vector2.zero;

			//if camera angle is defferent
			if (currentAngleXZ != defaultAngleXZ)
			{

				// calc the shortest diff between current and target
				float deltaAngle = Mathf.Abs(Mathf.DeltaAngle(defaultAngleXZ, currentAngleXZ));
				// calc trajectory
				List<Vector3> controlPoints = new List<Vector3>();
				controlPoints.Add(transform.position);
				// The control points start at the camera's current position and then follow the
				// arc at the orbit radius toward the default angle.
				CreateInterimXZPoints(defaultAngleXZ, transform.position.y, ref controlPoints);

				var trajectory = new List<Vector3>(
					Interpolate.NewBezier(
					Interpolate.Ease(Interpolate.EaseType.Linear),
					controlPoints.ToArray(), 1f));

				Vector3 focusPos = Avatar.Active.transform.position;
				focusPos.y = transform.position.y;

				// set based on arc length
				float modDuration = durationPerRadian * (deltaAngle * Mathf.Deg2Rad);
				while (elapsedRange < 1f)
				{
					elapsedRange = Mathf.Clamp01(elapsed / modDuration);
					// evaluate the animation curve
					var elapsedCurved = animCurve.Evaluate(elapsedRange);

					// The curve value picks a sampled point rather than interpolating between
					// samples; with 101 samples and a curved value of 0.5 the index is 50.
					transform.position = trajectory[Mathf.RoundToInt(elapsedCurved * (trajectory.Count - 1))];
					transform.LookAt(focusPos);

					elapsed += Time.deltaTime;
					yield return null;
				}
				// make sure currentangle is in the correct range
				currentAngleXZ = defaultAngleXZ;
				//reset elapsed count and start routine, the default angle is reached
				elapsed = 0f;
				// The counters are reset so the wardrobe transition below runs its full
				// tweenDuration.
				elapsedRange = 0f;
			}
			AvatarBuilder.Instance.AvatarAudio.PlayUISound("swoosh");
			// planeTransform is assigned only by StartItemGUI, so this routine must follow a call
			// to StartItemGUI.
			MeshRenderer planeMeshRenderer = planeTransform.Find("OutfitPlane").GetComponent<MeshRenderer>();
			//parent outfitBackgroundCamera to this camera again
			outfitBackgroundCamera.transform.SetParent(transform);
			//save current plane start pos
			Vector3 currentPlaneStartPos = planeTransform.position;
			Vector3 currentPlaneStartScale = planeTransform.localScale;

			bool startedAlphaChange = false;

			// The side avatars slide back in parallel with this transition.
			StartCoroutine(MoveInAvatars());

			while (elapsedRange < 1f)
			{
				elapsedRange = Mathf.Clamp01(elapsed / tweenDuration);
				float elapsedCurved = tweenCurve.Evaluate(elapsedRange);

				var lerpRectX = Mathf.Lerp(itemGUIPixelRect.x, wardrobePixelRect.x, elapsedCurved);
				var lerpRectY = Mathf.Lerp(itemGUIPixelRect.y, wardrobePixelRect.y, elapsedCurved);
				var lerpRectW = Mathf.Lerp(itemGUIPixelRect.width, wardrobePixelRect.width, elapsedCurved);
				var lerpRectH = Mathf.Lerp(itemGUIPixelRect.height, wardrobePixelRect.height, elapsedCurved);

				var currentTargetRect = new Rect(lerpRectX, lerpRectY, lerpRectW, lerpRectH);

				mainCamera.pixelRect = currentTargetRect;
				outfitBackgroundCamera.pixelRect = currentTargetRect;
				worldspaceViewCamera.pixelRect = currentTargetRect;

				// This lerps from the camera's current position each frame, so it closes in on
				// startCameraPos and lands there once elapsedCurved reaches 1.
				transform.position = Vector3.Lerp(transform.position, startCameraPos, elapsedCurved);

				// Doubling the curve value makes the plane reach its wardrobe position when the
				// curve is only halfway.
				planeTransform.position = Vector3.Lerp(currentPlaneStartPos, startOutfitPlanePos, Mathf.Clamp01(elapsedCurved * 2));
				planeTransform.localScale = Vector3.Lerp(currentPlaneStartScale, startOutfitPlaneScale, elapsedCurved);

				planeMeshRenderer.material.mainTextureScale = new Vector2(Mathf.Lerp(4.5f, 1f, elapsedCurved), 1);

				// The canvas fade-in starts once, after 60% of the tween time has passed.
				if (!startedAlphaChange && elapsedRange > 0.6f)
				{
					startedAlphaChange = true;
					StartCoroutine(ChangeCanvasAlpha());
				}

				elapsed += Time.deltaTime;

				yield return null;
			}

			outfitString.SetActive(true);
			SetOutfitBackgroundClipStates(true);
			planeTransform.Find("OutfitPlaneFrame").GetComponent<MeshRenderer>().enabled = true;
			Avatar.Active.transform.parent.Find("OutfitBackground(Clone)/OutfitButtons").gameObject.SetActive(true);

			var eventManager = EventManager.Instance;
			// Without an event manager the routine stops after the visual restore and no wardrobe
			// state change is raised.
			if (eventManager == null) yield break;
			eventManager.TriggerEvent(new ChangeStateEvent<AvatarBuilder.AvatarBuilderState>(AvatarBuilder.AvatarBuilderState.WARDROBE));
		}

		/// <summary>
		/// Precondition: focusedAvatars has at least one entry, and entry 0 is the avatar kept in
		/// view.
		/// </summary>
		public IEnumerator StartItemGUI(List<Avatar> focusedAvatars, Transform planeTransform)
		{
			this.planeTransform = planeTransform;
			RecordActiveAvatars(focusedAvatars);

			float elapsed = 0f;
			float elapsedRange = 0f;

			StartCoroutine(MoveAvatarsAside());

			AvatarBuilder.Instance.AvatarAudio.PlayUISound("edit_outfit");
			outfitString.SetActive(false);
			SetOutfitBackgroundClipStates(false);
			planeTransform.Find("OutfitPlaneFrame").GetComponent<MeshRenderer>().enabled = false;

			startCameraPos = transform.position;
			startOutfitPlanePos = planeTransform.position;
			// Only y and z of the device preset are used; x follows the camera so the move stays
			// straight in depth.
			targetItemUIPosition.x = transform.position.x;
			// The camera is moved to the target for a moment so the projections below are taken
			// from the item-view pose, then it is put back.
			transform.position = targetItemUIPosition;

			//Calculate absolute screem pos
			MeshRenderer planeMeshRenderer = planeTransform.Find("OutfitPlane").GetComponent<MeshRenderer>();

			Vector3 dir = planeTransform.position - mainCamera.transform.position;
			Vector3 projection = Vector3.Project(dir, mainCamera.transform.forward);
			// World point at the viewport centre, at the plane's depth along the camera's forward
			// axis; the plane is tweened to it.
			Vector3 outfitPlaneCameraCenterScreen = mainCamera.ViewportToWorldPoint(new Vector3(0.5f, 0.5f, projection.magnitude));

			//calc aspect
			float aspect = itemGUIPixelRect.width / itemGUIPixelRect.height;
			// Frustum height at that depth: with a 60 degree field of view and depth 10, tan(30°)
			// * 10 * 2 ≈ 11.55, and an aspect of 1.5 gives a width of about 17.3.
			float h = Mathf.Tan(mainCamera.fieldOfView * Mathf.Deg2Rad * 0.5f) * projection.magnitude * 2;

			Vector3 targetScale = new Vector3(h * aspect, h, 1);

			transform.position = startCameraPos;
			startOutfitPlaneScale = planeTransform.localScale;

			elapsed = 0f;
			elapsedRange = 0f;

			while (elapsedRange < 1f)
			{
				elapsedRange = Mathf.Clamp01(elapsed / tweenDuration);
				float elapsedCurved = tweenCurve.Evaluate(elapsedRange);

				// Lerp between screen pixelrects
				var lerpRectX = Mathf.Lerp(wardrobePixelRect.x, itemGUIPixelRect.x, elapsedCurved);
				var lerpRectY = Mathf.Lerp(wardrobePixelRect.y, itemGUIPixelRect.y, elapsedCurved);
				var lerpRectW = Mathf.Lerp(wardrobePixelRect.width, itemGUIPixelRect.width, elapsedCurved);
				var lerpRectH = Mathf.Lerp(wardrobePixelRect.height, itemGUIPixelRect.height, elapsedCurved);

				var currentTargetRect = new Rect(lerpRectX, lerpRectY, lerpRectW, lerpRectH);

				mainCamera.pixelRect = currentTargetRect;
				outfitBackgroundCamera.pixelRect = currentTargetRect;
				worldspaceViewCamera.pixelRect = currentTargetRect;

				transform.position = Vector3.Lerp(startCameraPos, targetItemUIPosition, elapsedCurved);

				// The texture is tiled 4.5 times horizontally in item view; the return routine
				// tweens it back to 1.
				planeMeshRenderer.material.mainTextureScale = new Vector2(Mathf.Lerp(1, 4.5f, elapsedCurved), 1);

				// Move and scale plane
				planeTransform.position = Vector3.Lerp(startOutfitPlanePos, outfitPlaneCameraCenterScreen, elapsedCurved);
				planeTransform.localScale = Vector3.Lerp(startOutfitPlaneScale, targetScale, elapsedCurved);

				elapsed += Time.deltaTime;
				yield return null;
			}
			// The background camera is detached so it stays in place while the main camera orbits;
			// ReturnToWardrobeRoutine re-parents it.
			outfitBackgroundCamera.transform.SetParent(null);
		}

		/// <summary>
		/// Calls GetComponent on every access.
		/// </summary>
		public Camera Camera { get { return GetComponent<Camera>(); } }

		public void RepositionAuxiliaryCameras()
		{
			Vector3 outBgCamPos = outfitBackgroundCamera.transform.position;
			// Only x follows the active avatar; y and z stay where they are.
			outBgCamPos.x = Avatar.Active.transform.position.x;
			outfitBackgroundCamera.transform.position = outBgCamPos;
		}

		private void CreateInterimXZPoints(float targetXZ, float startY, ref List<Vector3> controlPoints)
		{
			// Largest angle one segment may cover; a larger swing is split into equal notches.
			var spanAngle = AvatarBuilder.Instance.AppSettings.GetPrefAsFloat("AvatarCamera/InterimSpanAngle");

			float delAngle = Mathf.DeltaAngle(currentAngleXZ, targetXZ);

			Vector3 faceCenter = Avatar.Active.transform.position;
			faceCenter.y = startY;

			if (Mathf.Abs(delAngle) > spanAngle)
			{
				//subdivide
				int notches = Mathf.CeilToInt(Mathf.Abs(delAngle) / spanAngle);
				// Example: a delta of 100 with a span of 30 gives 4 notches of 25, adding points
				// at current+0, 25, 50, 75 and 100.
				float notchSpan = delAngle / notches;
				for (int a = 0; a <= notches; a++)
				{
					controlPoints.Add(CalculatePosition(currentAngleXZ + (a * notchSpan), inboundZoomDist, faceCenter));
				}
			}
			else
			{
				//just 1 line
				controlPoints.Add(CalculatePosition(targetXZ, inboundZoomDist, faceCenter));
			}
		}

		IEnumerator MoveInAvatars()
		{

			float elapsed = 0f;
			float elapsedRange = 0f;

			// Side avatars are re-enabled before they slide back from their pushed-aside
			// positions.
			wardrobeGUI.SetAllAvatarsActive(true);

			while (elapsedRange < 1f)
			{
				elapsedRange = Mathf.Clamp01(elapsed / avatarMoveInDuration);
				float elapsedCurved = this.tweenCurve.Evaluate(elapsedRange);

				foreach (var kp in movedAvatars)
				{
					// Reverse of MoveAvatarsAside: lerps from the aside position (Value) back to
					// the resting one (Key).
					kp.Key.transform.parent.position = Vector3.Lerp(kp.Value.Value, kp.Value.Key, elapsedCurved);
				}

				yield return null;
				elapsed += Time.deltaTime;
			}
		}

		IEnumerator ChangeCanvasAlpha()
		{
			float elapsed = 0f;
			float elapsedAlphaRange = 0f;
			while (elapsedAlphaRange < 1f)
			{
				elapsedAlphaRange = Mathf.Clamp01(elapsed / alphaChangeDuration);
				// Fades the canvas in linearly from 0 to 1 over alphaChangeDuration.
				avatarGUI.ChangeCanvasAlpha(elapsedAlphaRange);
				yield return null;
				elapsed += Time.deltaTime;
			}
		}

		private void SetOutfitBackgroundClipStates(bool state)
		{
			Avatar.Active.transform.parent.Find("OutfitBackground(Clone)/OutfitPlaneFrame/Clips").gameObject.SetActive(state);

		}

		/// <summary>
		/// Reads planeTransform, so it needs a prior StartItemGUI; it moves the stored start and
		/// target positions onto the current avatar's and plane's x.
		/// </summary>
		public void ReSetStartRoutineParameters()
		{
			Vector3 aPos = Avatar.Active.transform.position;
			startCameraPos = new Vector3(aPos.x, startCameraPos.y, startCameraPos.z);
			targetItemUIPosition = new Vector3(aPos.x, targetItemUIPosition.y, targetItemUIPosition.z);
			startOutfitPlanePos = new Vector3(planeTransform.position.x, startOutfitPlanePos.y, startOutfitPlanePos.z);
		}

		public void RecordActiveAvatars(List<Avatar> focusedAvatars)
		{
			// Entry 0 is the main avatar and is never moved; the loop starts at 1 and skips any
			// later entry equal to it.
			Avatar mainAvatar = focusedAvatars[0];
			movedAvatars = new Dictionary<Avatar, KeyValuePair<Vector3, Vector3>>();
			for (int a = 1; a < focusedAvatars.Count; a++)
			{
				Avatar sideAvatar = focusedAvatars[a];
				if (mainAvatar != sideAvatar)
				{
					Vector3 initPos = sideAvatar.transform.parent.position;
					// Each side avatar is pushed 10 units away along x on its own side of the main
					// one; an avatar to the left (negative x difference) moves to initPos.x - 10,
					// and a difference of exactly zero leaves it in place.
					Vector3 targetPos = initPos + (Vector3.right * Mathf.Sign((sideAvatar.transform.position - mainAvatar.transform.position).x) * 10);
					movedAvatars[sideAvatar] = new KeyValuePair<Vector3, Vector3>(initPos, targetPos);
					// The parent is placed at the target at once, and MoveAvatarsAside then tweens
					// it from the recorded start.
					sideAvatar.transform.parent.position = targetPos;
				}
			}
		}

		IEnumerator MoveAvatarsAside()
		{
			float elapsed = 0f;
			float elapsedRange = 0f;
			float elapsedAlphaRange = 0f;

			while (elapsedRange < 1f)
			{
				elapsedRange = Mathf.Clamp01(elapsed / avatarMoveDuration);
				elapsedAlphaRange = Mathf.Clamp01(elapsed / alphaChangeDuration);
				float elapsedCurved = this.tweenCurve.Evaluate(elapsedRange);

				foreach (var kp in movedAvatars)
				{
					kp.Key.transform.parent.position = Vector3.Lerp(kp.Value.Key, kp.Value.Value, elapsedCurved);
				}

				// Fades the canvas out, 1 to 0, over alphaChangeDuration while the avatars move.
				avatarGUI.ChangeCanvasAlpha(Mathf.Abs(1f - elapsedAlphaRange));

				yield return null;
				elapsed += Time.deltaTime;
			}

			// Runs after the move finishes, with all the moved avatars.
			wardrobeGUI.HandlePostMoveSideAvatars(movedAvatars.Keys);
		}

		/* Returns false if no UI object at this location, else true. */
		public static bool IsPointerOverUIObject(Vector2 pos)
		{
			PointerEventData eventDataCurrentPosition = new PointerEventData(EventSystem.current);

			eventDataCurrentPosition.position = pos;

			List<RaycastResult> results = new List<RaycastResult>();
			EventSystem.current.RaycastAll(eventDataCurrentPosition, results);
			// True when any raycaster in the current EventSystem hits something at that screen
			// position.
			return results.Count > 0;
		}

		void Update()
		{
			if (Input.touchSupported)
			{
				int touchCt = Input.touchCount;
				// No finger tracked yet: only a single new touch that is off the UI and not
				// blocked by InterfaceLock starts a drag.
				if (cameraTouchId < 0)
				{
					if (touchCt == 1)
					{
						Touch t = Input.touches[0];
						//if interface input is not blocked and touch isn't over ui: allow interaction 
						if (!AvatarBuilderGUI.InterfaceLock && t.phase == TouchPhase.Began && !IsPointerOverUIObject(t.position))
						{
							draggingLock = avatarGUI.LockAndHandler();
							cameraTouchId = t.fingerId;
							lastRecordedInputPosition = t.position;
						}
					}
				}
				else
				{
					// If the tracked finger is gone from Input.touches, this default makes the
					// code below end the drag.
					Touch t = new Touch { phase = TouchPhase.Canceled };
					foreach (Touch touch in Input.touches)
					{
						if (touch.fingerId == cameraTouchId) { t = touch; break; }
					}
					switch (t.phase)
					{
						case TouchPhase.Moved:
							// A move arriving while the marker is zero is ignored.
							if (lastRecordedInputPosition == Vector2.zero) break;
							CalculateNewPosition(t.position - lastRecordedInputPosition);
							lastRecordedInputPosition = t.position;
							break;
						case TouchPhase.Ended:
						case TouchPhase.Canceled:
							if (draggingLock != null) draggingLock();
							lastRecordedInputPosition = Vector2.zero;
							cameraTouchId = -1;
							break;
						default: break;
					}
				}
			}
			else
			{
				// On desktop, the press takes the lock and records where it started; held moves
				// then rotate by the pixel delta since the last frame.
				if (!AvatarBuilderGUI.InterfaceLock && Input.GetMouseButtonDown(0) && !EventSystem.current.IsPointerOverGameObject())
				{
					draggingLock = avatarGUI.LockAndHandler();
					lastRecordedInputPosition = Utils.InputToScreen(Input.mousePosition);

				}
				else if (Input.GetMouseButton(0) && lastRecordedInputPosition != Vector2.zero)
				{
					Vector2 curPos = Utils.InputToScreen(Input.mousePosition);
					Vector2 delta = curPos - lastRecordedInputPosition;
					CalculateNewPosition(delta);
					lastRecordedInputPosition = curPos;
				}
				// Release frees the lock only if a drag was actually recorded.
				if (Input.GetMouseButtonUp(0) && lastRecordedInputPosition != Vector2.zero)
				{
					if (draggingLock != null) draggingLock();
					lastRecordedInputPosition = Vector2.zero;
				}
			}
		}

		/* External call to handle delta input of a drag across the screen. */
		public void CalculateNewPosition(Vector2 delta)
		{
			// The full screen width equals one turn: a 100 px drag on a 1000 px screen adds 36
			// degrees.
			currentAngleXZ += 360f * (delta.x / Screen.width); // width of the screen covers 360 degrees distance
			// The C# remainder keeps the sign, so the angle stays within (-360, 360).
			currentAngleXZ %= 360f; // keep the angle in the available range

			SetCameraTransformation();
		}

		/* Explicitly set the camera transform.
		 */
		public void SetCameraTransformation()
		{
			Vector3 focusPos = Avatar.Active.transform.position;
			// The camera keeps its own height and looks at the avatar level with it.
			focusPos.y = this.transform.position.y;

			transform.position = CalculatePosition(currentAngleXZ, inboundZoomDist, focusPos);
			transform.LookAt(focusPos);
		}

		public Vector3 CalculatePosition(float angleXZ, float zoomDistance, Vector3 center)
		{
			// Offset in the XZ plane only: an angle of 0 puts the point at +z by zoomDistance, and
			// 90 with a distance of 5 gives (5, 0, 0) plus center.
			return new Vector3(
				Mathf.Sin(angleXZ * Mathf.Deg2Rad) * zoomDistance,
				0f,
				Mathf.Cos(angleXZ * Mathf.Deg2Rad) * zoomDistance
			) + center;
		}
	}
}
