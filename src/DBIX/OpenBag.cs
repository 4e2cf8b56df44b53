/*
 * Plays the bag-opening scene for a given bag number. ShowBag saves and overrides the step
 * camera's projection, field of view and light, puts the number texture on a copied bag material
 * and starts listening for touch ends. A touch released in the MAIN zone starts a coroutine that
 * plays the opening animation, swaps the bag for its effect and, after a pause, calls Done. Done
 * restores the camera, reports the bag and raises OpenBagFinishedEvent, then HideBag stops
 * listening. ResetCameraSettings restores the saved settings at most once per ShowBag.
 */
using LEGO.DBIX.UI;
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

namespace LEGO.DBIX
{
	public class OpenBag : MonoBehaviour
	{
		public delegate void OpenBagFinished();
		public event OpenBagFinished OpenBagFinishedEvent = default;

		[SerializeField]
		private OpenBagData openBagData = default;

		[SerializeField]
		private float cameraFOV = 60.0f;

		[SerializeField]
		private float lightIntensity = 0.5f;

		[SerializeField]
		private Material originalMaterial = default;

		[SerializeField]
		private bool ortographicCamera = default;

		private float originalCameraFOV = default;
		private float originalCameraLightIntensity = default;
		private bool originalOrtographicSetting = default;

		private Animator bagOpenAnimator = default;
		private Coroutine explodeBagCoroutine = default;

		/// <summary>
		/// True from ShowBag until the next Update, so a touch that ends in the same frame the bag
		/// appears does not open it.
		/// </summary>
		private bool ignoreTouchOneFrame = default;
		private bool resetCamera = default;

		private int bagNumber = 0;

		private Light cameraLight = default;

		private int BagOutTrigger = Animator.StringToHash("BagOpeningOut");

		private void Awake()
		{
			bagOpenAnimator = openBagData.bagOpenInstance.GetComponentInChildren<Animator>();
			openBagData.bagOpenInstance.SetActive(false);
			openBagData.bagOpenFXInstance.SetActive(false);

			cameraLight = openBagData.bagCameraLink.stepCamera.GetComponentInChildren<Light>(true);
		}

		public void ShowBag(int bagNumber)
		{
			originalCameraFOV = openBagData.bagCameraLink.stepCamera.fieldOfView;
			originalCameraLightIntensity = cameraLight.intensity;
			originalOrtographicSetting = openBagData.bagCameraLink.stepCamera.orthographic;

			openBagData.bagCameraLink.stepCamera.orthographic = ortographicCamera;
			cameraLight.intensity = lightIntensity;
			openBagData.bagCameraLink.stepCamera.fieldOfView = cameraFOV;
			resetCamera = true;

			// A fresh material for each show leaves the shared original untouched; renderQueue + 1
			// puts the bag one slot after the original's queue.
			Material material = new Material(originalMaterial.shader);
			material.CopyPropertiesFromMaterial(originalMaterial);

			material.mainTexture = openBagData.bagNumberGeneratorLink.bagNumberGenerator.GenerateNumber(bagNumber);
				
			material.renderQueue += 1;
			openBagData.bagRenderer.material = material;
			this.bagNumber = bagNumber;
			gameObject.SetActive(true);

			openBagData.bagOpenInstance.SetActive(true);
			explodeBagCoroutine = null;

			InputManager.Instance.AnyTouchExitRecognized += AnyTouchExit;
			ignoreTouchOneFrame = true;

			openBagData.colorBagContents.ColorBricks((uint)bagNumber);
		}

		public void ResetCameraSettings()
		{
			if (resetCamera)
			{
				resetCamera = false;
				openBagData.bagCameraLink.stepCamera.orthographic = originalOrtographicSetting;
				cameraLight.intensity = originalCameraLightIntensity;
				openBagData.bagCameraLink.stepCamera.fieldOfView = originalCameraFOV;
			}
		}

		private void Update()
		{
			ignoreTouchOneFrame = false;
		}

		private void Done()
		{
			ResetCameraSettings();

			// Progress is reported only when someone listens for the finish event; HideBag runs
			// either way.
			if (OpenBagFinishedEvent != null)
			{
				DbixApplication.Instance.BiProgressTracker.BagOpened(bagNumber);
				OpenBagFinishedEvent();
			}
			HideBag();
		}

		public void HideBag()
		{
			explodeBagCoroutine = null;
			openBagData.bagOpenInstance.SetActive(false);
			openBagData.bagOpenFXInstance.SetActive(false);
			gameObject.SetActive(false);

			InputManager.Instance.AnyTouchExitRecognized -= AnyTouchExit;
		}

		private void AnyTouchExit(InputManager.Zone zone, UnityEngine.Vector2 position)
		{
			// Touch ends in other zones, including NONE, are ignored.
			if (!zone.HasFlag(InputManager.Zone.MAIN)) return;

			// The null coroutine check stops a second touch from restarting the sequence; once the
			// coroutine clears that field, the inactive bag instance blocks restarts instead.
			if (!ignoreTouchOneFrame && isActiveAndEnabled &&
				openBagData.bagOpenInstance.activeInHierarchy && explodeBagCoroutine == null)
			{
				//Start coroutine to explode bag
				explodeBagCoroutine = StartCoroutine(ExplodeBagCoroutine());
			}
		}

		private IEnumerator ExplodeBagCoroutine()
		{
			DbixApplication.Instance.AudioManager.PlayBagTapSound();
			bagOpenAnimator.SetTrigger(BagOutTrigger);

			// Gives the BagOpeningOut trigger 0.4 seconds before the bag is hidden and the effect
			// shown; one more second passes before Done.
			yield return new WaitForSeconds(0.4f);

			openBagData.bagOpenFXInstance.SetActive(true);
			explodeBagCoroutine = null;
			openBagData.bagOpenInstance.SetActive(false);

			//wait
			yield return new WaitForSeconds(1.0f);

			//done
			Done();
		}
	}
}
