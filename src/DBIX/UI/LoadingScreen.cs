/*
 * A full-screen loading UI entered through ShowLogoScreen, ShowLoadingScreen or
 * ShowPreloadingAnimation. ShowLoadingScreen runs a plain load driven by an entity's Progress.
 * ShowPreloadingAnimation flies a path image to the screen centre while the background fades in.
 * Update turns progress into ten animator steps, gated by preloadingDone and finishedLoading. The
 * screen can leave through the kickout, triggered by a collider hit or by HideKickOffAnimation,
 * which fades the logo and hides everything. It can also leave through
 * ShowBackFromLoadingCoroutine, which flies the image back, or through the back button, which
 * stops downloads and exits.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using LEGO.Base;
using UnityEngine;
using UnityEngine.UI;

namespace LEGO.DBIX.UI
{
	public class LoadingScreen : MonoBehaviour
	{
		[SerializeField] Image startingBackgroundImage;
		[SerializeField] RawImage loadingBackgroundImage;
		[SerializeField] Image productImage;
		[SerializeField] DBIXImageController cypCollider;

		[Space]
		[SerializeField] AnimationCurve loadingAnimationCurve;
		[SerializeField] AnimationCurve colorAnimationCurve;
		[SerializeField] Image loadPathImage;
		[SerializeField] float floatLoadImageTime = 0.7f;

		[SerializeField] GameObject progressSlider;
		/// <summary>
		/// Progress bar y positions: the first is the default, and the second is used for the
		/// single show that follows ShowPreloadingAnimation.
		/// </summary>
		[SerializeField] float loadingProgressBarLLPos = -625f;
		[SerializeField] float loadingProgressBarPos = -673f;

		[SerializeField] List<Image> emptyBricksImages = new List<Image>();
		[SerializeField] List<Image> filledBricksImages = new List<Image>();

		[SerializeField] Animator[] loadingAnimators;
		[SerializeField] Animator loadingProgressAnimator;

		[SerializeField] Button backButton;

		bool runningPreloadAnimation;
		/// <summary>
		/// The y position that the next ShowLoadingScreen applies to the progress bar before
		/// resetting it to the default.
		/// </summary>
		float loadingVerticalPos;

		[SerializeField] CanvasHelper canvasHelper;
		
		public delegate void WaitAfterLoadingHandler();
		public event WaitAfterLoadingHandler WaitAfterLoadingEvent;
		
		public delegate void BackButtonPressedHandler();
		public event BackButtonPressedHandler BackButtonPressedEvent;
		
		Entity _entity = null;

		int kickOutAnimationID = Animator.StringToHash("Kickout");
		int endKickOutAnimationID = Animator.StringToHash("EndLoadingIdle");
		int loadingProgress = Animator.StringToHash("LoadingProgress");
		int resetLoadingProgress = Animator.StringToHash("ResetLoadingProgress");
		int slideInLoading = Animator.StringToHash("SlideInLoading");

		Color loadingBackgroundColor;
		Vector2 loadImageStartPosition;
		Vector2 loadImageTargetPosition;
		/// <summary>
		/// True while a collider hit may still start the kickout; in that state CloseLoadingScreen
		/// waits instead of hiding.
		/// </summary>
		bool canShowKickOffScrceenAnimation;

		/// <summary>
		/// Update's memory between frames: the last progress accepted, the last step shown, and
		/// whether a stuck animation is already playing.
		/// </summary>
		float lastProgress;
		int lastStep;
		bool playingStuck;
		bool finishedLoading;
		bool preloadingDone;

		void Awake()
		{
			loadingVerticalPos = loadingProgressBarLLPos;

			// Clearing first leaves BackButtonPressed as the only listener.
			backButton.onClick.RemoveAllListeners();
			backButton.onClick.AddListener(BackButtonPressed);

			if (canvasHelper != null)
			{
				canvasHelper.ApplySafeArea();
			}
		}

		void OnDestroy()
		{
			// BiLoadedWaitingEvent is static, so the subscription must be dropped or it would keep
			// calling into this destroyed object.
			BiPlayer.BiLoadedWaitingEvent -= FinishedLoading;
		}

		private void Collider_TriggerHitEvent()
		{
			for (int i = 0; i < loadingAnimators.Length; i++)
			{
				loadingAnimators[i].SetTrigger(kickOutAnimationID);
			}


			StartCoroutine(FinishedLoadingCoroutine());
			// From here on, CloseLoadingScreen hides the screen directly instead of waiting for
			// another kickout.
			canShowKickOffScrceenAnimation = false;
		}

		public void HideBackButton()
		{
			backButton.gameObject.SetActive(false);
		}

		public void BackButtonInteractable(bool interactable = true)
		{
			backButton.interactable = interactable;
		}

		public void SetLoadingBackgroundImage(Texture2D texture)
		{
			loadingBackgroundImage.texture = texture;
		}

		public void SetLoadingBricksColors(Color emptyColor, Color fillColor)
		{
			for (int i = 0; i < emptyBricksImages.Count; i++)
			{
				emptyBricksImages[i].color = emptyColor;
			}

			for (int i = 0; i < filledBricksImages.Count; i++)
			{
				filledBricksImages[i].color = fillColor;
			}
		}

		public System.Collections.IEnumerator ShowPreloadingAnimation(Sprite pathSprite, Vector2 imageSize, Vector2 startPosition)
		{
			runningPreloadAnimation = true;
			// Makes the ShowLoadingScreen call below place the bar at the lower position; that
			// call resets it to the default afterwards.
			loadingVerticalPos = loadingProgressBarPos;

			ShowLoadingScreen(null, false, false, false);

			// Undoes what ShowLoadingScreen just set up, so a collider hit cannot start the
			// kickout during the preload.
			canShowKickOffScrceenAnimation = false;
			cypCollider.CollisionEvent -= Collider_TriggerHitEvent;

			loadPathImage.gameObject.SetActive(true);
			progressSlider.gameObject.SetActive(true);
			Canvas.ForceUpdateCanvases();

			productImage.gameObject.SetActive(false);

			Color startColor = new Color(1, 1, 1, 0);
			Color targetColor = new Color(1, 1, 1, 1);
			
			loadingBackgroundImage.gameObject.SetActive(true);
			startingBackgroundImage.gameObject.SetActive(false);
			loadingBackgroundImage.color = startColor;

			loadPathImage.transform.parent.transform.GetComponent<RectTransform>().anchoredPosition = Vector2.zero;
			loadPathImage.sprite = pathSprite;
			RectTransform loadPathImageRect = loadPathImage.GetComponent<RectTransform>();
			// Absolute values turn a negative width or height into a usable size.
			loadPathImageRect.sizeDelta = new Vector2(Mathf.Abs(imageSize.x), Mathf.Abs(imageSize.y));
			loadPathImage.preserveAspect = true;

			loadImageStartPosition = startPosition;
			// The screen centre raised by 100 pixels, for example (540, 1060) on a 1080x1920
			// screen.
			loadImageTargetPosition = new Vector2(Screen.width * 0.5f, Screen.height * 0.5f + 100f);

			// This is set after ShowLoadingScreen has set it to true, so Update stays idle until
			// PreloadingDone is called.
			preloadingDone = false;
			
			for (int i = 0; i < loadingAnimators.Length; i++)
			{
				loadingAnimators[i].SetTrigger(slideInLoading);
			}
			
			float timer = 0;
			while (timer < floatLoadImageTime)
			{
				timer += Time.deltaTime;
				loadPathImageRect.position =
					Vector2.Lerp(loadImageStartPosition, loadImageTargetPosition, loadingAnimationCurve.Evaluate(timer / floatLoadImageTime));
				loadingBackgroundImage.color = Color.Lerp(startColor, targetColor, colorAnimationCurve.Evaluate(timer / floatLoadImageTime));
				yield return null;
			}

			// The coroutine ends only after PreloadingDone is called or ShowLoadingScreen sets the
			// flag again.
			while (!preloadingDone)
			{
				yield return null;
			}

			runningPreloadAnimation = false;
		}

		public void PreloadingDone()
		{
			preloadingDone = true;
		}

		public System.Collections.IEnumerator ShowBackFromLoadingCoroutine(Vector2 targetPosition, Action action)
		{
			// All input stays locked until the flight back and the close are done.
			InputManager.Instance.SetLockedZones(InputManager.Zone.ALL);

			// Halts coroutines started on this component, such as a running kickout fade, so they
			// cannot hide the screen mid-flight.
			StopAllCoroutines();

			loadPathImage.gameObject.SetActive(true);
			startingBackgroundImage.gameObject.SetActive(false);

			RectTransform loadPathImageRect = loadPathImage.GetComponent<RectTransform>();

			Color startColor = new Color(loadingBackgroundImage.color.r, loadingBackgroundImage.color.g, loadingBackgroundImage.color.b, 1);

			Color targetColor = new Color(loadingBackgroundImage.color.r, loadingBackgroundImage.color.g, loadingBackgroundImage.color.b, 0);
			loadingBackgroundImage.color = startColor;

			progressSlider.gameObject.SetActive(false);

			var startPosition = loadPathImageRect.position;

			float timer = 0;
			while (timer < floatLoadImageTime)
			{
				timer += Time.deltaTime;
				loadPathImageRect.position =
					Vector2.Lerp(startPosition, targetPosition, loadingAnimationCurve.Evaluate(timer / floatLoadImageTime));
				loadingBackgroundImage.color = Color.Lerp(startColor, targetColor, colorAnimationCurve.Evaluate(timer / floatLoadImageTime));
				yield return null;
			}

			action?.Invoke();
			// Not forced, so if the kickout is still possible this raises WaitAfterLoadingEvent
			// rather than hiding.
			CloseLoadingScreen();

			InputManager.Instance.SetLockedZones(InputManager.Zone.NONE);
		}

		public void ShowLogoScreen(){
			gameObject.SetActive(true);
			startingBackgroundImage.gameObject.SetActive(true);
			productImage.gameObject.SetActive(true);
		}

		public void ShowLoadingScreen(Entity entity, bool showAppLogo, bool showBackButton = false, bool resetAnimation = true)
		{
			// A plain load does not wait for preloading; ShowPreloadingAnimation sets this back to
			// false afterwards.
			preloadingDone = true;

			backButton.gameObject.SetActive(showBackButton);
			backButton.interactable = true;

			gameObject.SetActive(true);

			runningPreloadAnimation = false;
			loadingProgressAnimator.gameObject.SetActive(true);
			
			startingBackgroundImage.gameObject.SetActive(showAppLogo);
			productImage.gameObject.SetActive(showAppLogo);
			if (resetAnimation)
			{
				loadingProgressAnimator.SetTrigger(resetLoadingProgress);
			}

			SetLoadingEntity(entity);
			
			canShowKickOffScrceenAnimation = true;
			// Removing before adding keeps a single handler across repeated shows.
			cypCollider.CollisionEvent -= Collider_TriggerHitEvent;
			cypCollider.CollisionEvent += Collider_TriggerHitEvent;

			lastProgress = 0;
			playingStuck = false;
			lastStep = 0;
			
			BiPlayer.BiLoadedWaitingEvent -= FinishedLoading;
			BiPlayer.BiLoadedWaitingEvent += FinishedLoading;
			finishedLoading = false;

			Vector2 tempPos = progressSlider.GetComponent<RectTransform>().anchoredPosition;
			// Uses the position chosen by ShowPreloadingAnimation, if any, and then falls back to
			// the default for the next show.
			progressSlider.GetComponent<RectTransform>().anchoredPosition = new Vector2(tempPos.x, loadingVerticalPos);

			progressSlider.SetActive(true);

			loadingVerticalPos = loadingProgressBarLLPos;
		}

		public void HideKickOffAnimation()
		{
			// StartCoroutine needs an active object, so nothing happens while the screen is
			// hidden.
			if (isActiveAndEnabled)
			{
				for (int i = 0; i < loadingAnimators.Length; i++)
				{
					loadingAnimators[i].SetTrigger(endKickOutAnimationID);
				}

				StartCoroutine(FinishedLoadingCoroutine());
			}
		}

		public void CloseLoadingScreen(bool force = false)
		{
			_entity = null;
			backButton.gameObject.SetActive(false);
			// While the kickout is still possible, the screen stays up. Listeners are told loading
			// has ended, and Update drives the bar to full, leaving the kickout to hide the
			// screen.
			if (!force && canShowKickOffScrceenAnimation)
			{
				WaitAfterLoadingEvent?.Invoke();
				finishedLoading = true;
			}
			else
			{
				gameObject.SetActive(false);
				loadingProgressAnimator.gameObject.SetActive(false);
				progressSlider.gameObject.SetActive(false);
				loadPathImage.gameObject.SetActive(false);
				loadingBackgroundImage.gameObject.SetActive(false);
			}
			//Restore it's alpha channel in case it faded before.
			startingBackgroundImage.color = new Color(startingBackgroundImage.color.r, startingBackgroundImage.color.g, startingBackgroundImage.color.b, 1);
		}

		void FinishedLoading()
		{
			// Called through the static BiPlayer event, this forces Update's progress to 1.
			finishedLoading = true;
			backButton.gameObject.SetActive(false);
		}

		System.Collections.IEnumerator FinishedLoadingCoroutine()
		{
			HideBackButton();

			InputManager.Instance.SetLockedZones(InputManager.Zone.ALL);

			float timer = 0;
			Color startColor = new Color(startingBackgroundImage.color.r, startingBackgroundImage.color.g, startingBackgroundImage.color.b, 1);

			Color targetColor = new Color(startingBackgroundImage.color.r, startingBackgroundImage.color.g, startingBackgroundImage.color.b, 0);
			while (timer < floatLoadImageTime)
			{
				timer += Time.deltaTime;
				startingBackgroundImage.color = Color.Lerp(startColor, targetColor, colorAnimationCurve.Evaluate(timer / floatLoadImageTime));
				yield return null;
			}

			progressSlider.SetActive(false);
			loadPathImage.gameObject.SetActive(false);
			loadingBackgroundImage.gameObject.SetActive(false);

			gameObject.SetActive(false);
			// Alpha is set back to 1 once the screen is hidden, so the next show starts opaque.
			startingBackgroundImage.color = startColor;
			loadingProgressAnimator.gameObject.SetActive(false);
			InputManager.Instance.SetLockedZones(InputManager.Zone.NONE);
		}

		public void SetLoadingEntity(Entity entity)
		{
			_entity = entity;
		}

		void Update()
		{
			if (loadingProgressAnimator != null && loadingProgressAnimator.gameObject.activeInHierarchy &&
				!runningPreloadAnimation && preloadingDone)
			{
				// A finished load counts as 1, and a missing entity counts as 0.
				float progress = finishedLoading ? 1 : _entity == null ? 0 : _entity.Progress();

				float step = Utils.Remap(progress, 0, 1, 1, 10);
				// Truncated and clamped to the range 1 to 10, so 5.5 gives 5 and 10.0 gives 10.
				int s = Mathf.Clamp((int) step, 1, 10);

				// Falling progress is ignored, and lastProgress moves only when a new step is
				// reached.
				if (progress >= lastProgress)
				{
					// A pending reset trigger is cleared once progress is being shown.
					if (loadingProgressAnimator.GetBool(resetLoadingProgress))
					{
						loadingProgressAnimator.ResetTrigger(resetLoadingProgress);
					}

					if (s > lastStep)
					{
						// Jumps the animation to a normalised time equal to the progress.
						loadingProgressAnimator.Play(loadingProgress, 0, progress);
						lastProgress = progress;
						playingStuck = false;
					}
					else if(!playingStuck && s != 10){
						loadingProgressAnimator.SetTrigger("LoadingStuck" + s);
						playingStuck = true;
					}

					lastStep = s;

				}
			}
		}

		void BackButtonPressed()
		{
			BackButtonPressedEvent?.Invoke();
			RequestOperator.Instance.StopDownloads();
			// Forced, so the screen hides at once without waiting for the kickout.
			CloseLoadingScreen(true);
			DbixApplication.Instance.ExitToParentApp();
		}
	}
}
