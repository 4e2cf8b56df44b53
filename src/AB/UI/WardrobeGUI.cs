/*
 * Drives a horizontally scrolling wardrobe of avatar figures, one per stored outfit, laid out
 * along x and sorted newest first by outfit timestamp. Single-touch or mouse drags move a target x
 * (_scrollXTarget) that Update eases the camera toward; on release it snaps to the tapped or
 * nearest avatar, and a coroutine then makes that avatar active. ChangeActiveAvatar decides which
 * avatars near the active one get animated figures, reused from a small pool when possible, and
 * which show downloaded thumbnails instead. The create, delete, share, profile-select and edit
 * flows each take an interface lock from AvatarGUI and release it in their request callbacks or
 * popup handlers. SetupWardrobe must run before CreateAvatarSelection, because it sizes the pool
 * and loads the share button texts.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;

using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

using LEGO.AB.Model;
using LEGO.AB.Storage;
using LEGO.Base;
using LEGO.Base.Assets;

using Avatar = LEGO.AB.Model.Avatar;

namespace LEGO.AB.UI
{
	public class WardrobeGUI : MonoBehaviour
	{
		/// <summary>
		/// A pooled animated figure together with the avatar it came from; FetchFromPool copies
		/// joint info from fromAvatar when it hands the figure to another avatar.
		/// </summary>
		public class AvatarCacheEntry
		{
			public GameObject AnimGO;
			public Avatar fromAvatar;
		}

		/// <summary>
		/// The arguments are swapped to sort in descending timestamp order, so the newest outfit is
		/// at index 0, which PositionAvatars places leftmost.
		/// </summary>
		public class AvatarCompare : IComparer<Avatar>
		{
			public int Compare(Avatar a1, Avatar a2)
			{
				return a2.Outfit.TimeStamp.CompareTo(a1.Outfit.TimeStamp);
			}
		}

		/// <summary>
		/// Panel keys passed to PopupGUI.ShowPopUpPanel; each one selects which popup is shown.
		/// </summary>
		public static string INTERNET_LOSS_WARDROBE_OUTFIT = "InternetLossPanel_WardrobeOutfit";
		public static string INTERNET_LOSS_NEW_AVATAR = "InternetLossPanel_NewAvatar";
		public static string INTERNET_LOSS_SET_PROFILE_AVATAR = "InternetLossPanel_SetActiveAvatar";
		public static string INTERNET_LOSS_DELETE_AVATAR = "InternetLossPanel_DeleteAvatar";
		public static string INTERNET_LOSS_FINISHED_EDIT = "InternetLossPanel_FinishedEdit";

		public static string MAX_AVATARS = "MaxAvatarsPanel";
		public static string DELETE_AVATAR = "DeleteAvatarPanel";
		public static string SHARE_AVATAR = "ShareAvatarPanel";

		/// <summary>
		/// When false, CreatePoolGO always returns false, so figures that go off camera are
		/// destroyed instead of kept.
		/// </summary>
		public static bool EnablePooling = true;
		/// <summary>
		/// Sized in SetupWardrobe; a null slot is free, and FetchFromPool nulls a slot again when
		/// it takes the figure out.
		/// </summary>
		private AvatarCacheEntry[] _animatedAvatarPool;

		public const string EDIT_AVATAR_PENCIL_BUTTON = "Edit Avatar Pencil Button";
		public const string EDIT_AVATAR_FRAME_BUTTON = "Edit Avatar Frame";
		/// <summary>
		/// Seconds to wait after a change before showing renderers or taking a thumbnail snapshot.
		/// </summary>
		private const float DELAY_ON_CHANGE_AVATAR = 0.4f;

		public ItemGUI ItemGUI;
		public AvatarBuilderGUI AvatarGUI;
		public ABPopupGUI PopupGUI;
		public AvatarCamera AvatarCamera;
		/// <summary>
		/// Checked by CreateNewRandomOutfit and EditAvatar; at the limit they show the MAX_AVATARS
		/// popup instead.
		/// </summary>
		public int AvatarCountLimit;
		/// <summary>
		/// Gap added between avatars; each slot is DefaultBoundsSize.x + AvatarXOffset wide, both
		/// in layout and in drag scaling.
		/// </summary>
		public float AvatarXOffset;
		/// <summary>
		/// Scales both the drag-to-scroll distance and the per-frame camera lerp rate in Update.
		/// </summary>
		public float SmoothFactor = 4.0f;
		public float PostDeleteAvatarTweenDuration;
		public RectTransform WardrobeScrollAreaRect;
		public RectTransform WardrobeFullRect;
		public RectTransform AvatarMasterHook;

		public GameObject AvatarPickerPrefab;
		public GameObject OutfitBackgroundPrefab;
		public GameObject UserAvatarPrefab;
		public GameObject ActiveOutfitParticles;
		public GameObject AvatarPoolParent;

		public Material OutfitPlaneInactiveMat;
		public Material[] OutfitPlaneActiveMats;

		public Texture2D OutfitBackgroundTex;

		/// <summary>
		/// Set to 1 in SetupWardrobe; it caps the animated avatar count, sizes the pool and is the
		/// modulus in SetStencilTag, so it must be nonzero when that runs.
		/// </summary>
		public static int PrefferedViewableAnimatedAvatars;
		/// <summary>
		/// Filled once, the first time the active avatar's outfit finishes loading in
		/// ChangeActiveAvatar, and only while it is still empty.
		/// </summary>
		public static string StoredRenderedOutfitXml;

		public Sprite EnabledShareButtonSprite;
		public Sprite DisabledShareButtonSprite;

		/// <summary>
		/// Avatars close to the active one that get animated figures; replaced by
		/// ChangeActiveAvatar and SlideAvatarCameraToTarget.
		/// </summary>
		private List<Avatar> _animatedAvatars;
		private List<Avatar> _allAvatars = new List<Avatar>();
		/// <summary>
		/// Up to nine avatars around the active one; EditAvatar keeps these visible and passes them
		/// to the camera transition.
		/// </summary>
		public List<Avatar> SideAvatars { get; set; }
		/// <summary>
		/// Release handler returned by LockAndHandler when a drag starts; invoked when the drag
		/// ends.
		/// </summary>
		private System.Action _wardrobeDragLock;

		/// <summary>
		/// The active avatar's outfit captured in OnFinishEditAvatar; OnFailUpdateAvatar reads it
		/// later to rebuild or restore.
		/// </summary>
		private OutfitDraft _preEditOutfit;
		/// <summary>
		/// Avatar whose picker was under the pointer when the drag began; a drag that barely moves
		/// counts as a tap on it.
		/// </summary>
		private Avatar _hitAvatar;
		/// <summary>
		/// Avatar waiting for delete confirmation; while set, a second delete press on the same
		/// avatar opens no new popup.
		/// </summary>
		private Avatar _saveDeleteAvatar;

		/// <summary>
		/// Vector3.zero means no mouse drag is in progress; Update and IsDraggingWardrobe use it as
		/// that marker.
		/// </summary>
		private Vector3 _prevPointerPosition;
		/// <summary>
		/// Stencil index handed out by SetStencilTag, cycling modulo
		/// PrefferedViewableAnimatedAvatars.
		/// </summary>
		private int _maskNumber;
		private int _viewableAnimatedAvatars;
		/// <summary>
		/// Multiplier on drag distance: 1 on tablets, 0.4 on other devices.
		/// </summary>
		private float _inputScale;
		private float _scrollXTarget;
		/// <summary>
		/// Total pointer travel in pixels during one drag; under 0.15 it is treated as a tap.
		/// </summary>
		private float _accumDelta;
		/// <summary>
		/// Finger id of the touch driving the current drag, or -1 when no touch drag is active.
		/// </summary>
		private int _touchId = -1;

		/// <summary>
		/// Set just before code changes a toggle, so OnActiveToggleValueChanged skips the callback
		/// that change fires, exactly once.
		/// </summary>
		private bool _ignoreToggleHit;
		private bool _setActive;
		/// <summary>
		/// True while SlideAvatarCameraToTarget runs; profile toggles and EditAvatar are ignored
		/// meanwhile.
		/// </summary>
		private bool _wardrobeAutoSliding;

		public static bool IsUserAPlayAccount;
		public static bool EnableTutorial;


		public Font OverrideFont;
		public AnimationCurve PostDeleteAvatarTweenCurve;

		private string _shareAvatarText;
		private string _sharedAvatarText;

		/// <summary>
		/// Must be called before the wardrobe is built. Besides the device input scale, it fixes
		/// the preferred animated count and creates the figure pool from it.
		/// </summary>
		public void SetupWardrobe()
		{

			if (AvatarBuilderGUI.Device == AvatarBuilderGUI.DeviceType.TABLET) {
				_inputScale = 1.0f;
			} else {
				_inputScale = 0.4f;
			}

			PrefferedViewableAnimatedAvatars = 1;
	
			// With the preferred count of 1, Clamp(1 * 2, 2, 10) gives a pool of 2 slots.
			_animatedAvatarPool = new AvatarCacheEntry[Mathf.Clamp(PrefferedViewableAnimatedAvatars * 2, 2, 10)];
			_shareAvatarText = AvatarBuilder.Instance.LocalizationManger.GetLocalizedString("GUI/ShareAvatarOutftitBackgroundButton");
			_sharedAvatarText = AvatarBuilder.Instance.LocalizationManger.GetLocalizedString("GUI/SharedAvatarOutftitBackgroundButton");
		}

		/// <summary>
		/// Builds one avatar per supported Universal outfit. It relies on one outfit matching
		/// TargetUserOutfit, which makes that avatar both Active and Profile, because the camera is
		/// then centred on Avatar.Profile.
		/// </summary>
		public void CreateAvatarSelection()
		{


			foreach (OutfitDraft outfit in OutfitStorage.GetAllTypedOutfits(AvatarType.Universal)) {
				if (outfit.UnsupportedOutfit) {
					continue;
				}

				Avatar newAvatar = CreateNewAvatar(outfit);

				if (outfit == OutfitProcedures.TargetUserOutfit) {
					Avatar.Active = newAvatar;
					Avatar.Profile = newAvatar;
					EventManager.Instance?.TriggerEvent(new OnSetProfileURLEvent());
				}
			}

			// The viewable count must be refreshed before ChangeActiveAvatar, because FindAvatars
			// uses it.
			RefreshViewableAvatarCount();

			// New avatars are appended unsorted, so the list is sorted before layout puts index 0
			// at x = 0.
			_allAvatars.Sort(new AvatarCompare());
			PositionAvatars(Vector3.zero);

			// The camera is moved directly instead of eased, and _scrollXTarget is set to the same
			// x so Update's lerp does not pull it elsewhere.
			Vector3 pos = AvatarBuilder.AvatarUnityCamera.transform.position;
			pos.x = Avatar.Profile.transform.position.x;
			AvatarBuilder.AvatarUnityCamera.transform.position = pos;
			_scrollXTarget = pos.x;

			// Enables Update, which starts reading input and easing the camera.
			enabled = true;
			ChangeActiveAvatar(Avatar.Profile);
		}

		/// <summary>
		/// Builds a host object under AvatarMasterHook holding the figure instance as child 0, then
		/// a picker plane and then the outfit background. Other code relies on this layout:
		/// avatar.transform.parent is the host, and a picker hit resolves to its parent's child 0.
		/// The avatar is appended unsorted, so callers must sort afterwards.
		/// </summary>
		private Avatar CreateNewAvatar(OutfitDraft outfit)
		{
			GameObject hostGO = new GameObject(outfit.FigureType.ToString());
			GameObject userAvatarInstance = Instantiate(UserAvatarPrefab);
			Avatar a = SetupAvatarComponent(userAvatarInstance, outfit);

			hostGO.transform.parent = AvatarMasterHook;
			userAvatarInstance.transform.parent = hostGO.transform;
			// Turned 180 degrees about y so the figure faces the camera.
			hostGO.transform.Rotate(Vector3.up * 180);

			Vector3 modelScale = OutfitDraft.DefaultBoundsSize;
			// The picker is made a near-flat plane the size of an outfit's bounds, for the
			// AvatarPicker raycast in OnBeginDragWardrobe.
			modelScale.z = 0.001f;

			GameObject picker = Instantiate(AvatarPickerPrefab);
			picker.transform.parent = hostGO.transform;
			picker.transform.localPosition = Vector3.up * 0.45f;
			picker.transform.localScale = modelScale;

			SetupOutftBackground(a);

			_allAvatars.Add(a);
			return a;
		}

		/// <summary>
		/// Minifigure outfits get a MinifigureAvatar; every other figure type gets a
		/// MinidollAvatar. The torso field is read from the same instance.
		/// </summary>
		private Avatar SetupAvatarComponent(GameObject hostGO, OutfitDraft outfit)
		{
			Avatar a;

			if (outfit.FigureType == AvatarType.Minifigure) {
				a = hostGO.AddComponent<MinifigureAvatar>();
			} else {
				a = hostGO.AddComponent<MinidollAvatar>();
			}
			a.TorsoField = hostGO.GetComponent<ConnectionField>();
			a.Outfit = outfit;

			return a;
		}

		/// <summary>
		/// Gives the avatar at index i the target relative + i * (width + AvatarXOffset); with
		/// width 1 and offset 0.5 that is x = 0, 1.5, 3. With onlySmoothAvatarPosition set, only
		/// targets change, so MoveAvatarsRoutine can tween hosts to them. With setCameraPos set,
		/// the camera jumps straight to _scrollXTarget.
		/// </summary>
		private void PositionAvatars(Vector3 relative, bool setCameraPos = true, bool onlySmoothAvatarPosition = false)
		{
			int count = 0;
			foreach (Avatar avatar in _allAvatars) {
				avatar.TargetPosition = relative + Vector3.right * (count * (OutfitDraft.DefaultBoundsSize.x + AvatarXOffset));
				if (!onlySmoothAvatarPosition) {
					avatar.transform.parent.position = avatar.TargetPosition;
				}
				count++;
			}

			if (setCameraPos) {
				Vector3 camPos = AvatarCamera.transform.position;
				camPos.x = _scrollXTarget;
				AvatarCamera.transform.position = camPos;
			}
		}

		/// <summary>
		/// Collects avatars outward from the active index, alternating right and left: +1, -1, +2,
		/// -2. When a side runs out, it flips to the other side. For 5 avatars with the active one
		/// at index 2 and count 5, it picks 3, 1, 4, then 0. For 3 avatars with the active one at
		/// index 2 and count 3, it picks 1, then 0. The HashSet drops repeats, so the result can be
		/// shorter than count. Without includeActiveAvatar, the active index is still the centre.
		/// </summary>
		private List<Avatar> FindAvatars(int count, bool includeActiveAvatar = true)
		{
			HashSet<Avatar> avatars = new HashSet<Avatar>();

			int index = _allAvatars.IndexOf(Avatar.Active);
			if (includeActiveAvatar) {
				avatars.Add(Avatar.Active);
			}

			if (count > 1) {
				int dir = 1;
				int turn = 1;
				for (int i = 1; i < count; i++) {
					int testNext = index + (turn * dir);
					if (testNext < 0 || testNext > _allAvatars.Count - 1) {
						dir *= -1;
						turn += i % 2 == 0 ? 1 : 0;
					}
					int next = Mathf.Clamp(index + (turn * dir), 0, _allAvatars.Count - 1);
					avatars.Add(_allAvatars[next]);
					dir *= -1;
					turn += i % 2 == 0 ? 1 : 0;
				}
			}

			return new List<Avatar>(avatars);
		}

		/// <summary>
		/// Runs in three passes. Avatars outside the animated set lose their figure (pooled or
		/// destroyed), get the inactive plane and show a thumbnail, downloaded first if needed.
		/// Animated avatars that already have a figure get a stencil and, for the new active one,
		/// controls. Then all animated outfits are scheduled to load, and the callback builds any
		/// missing figures.
		/// </summary>
		public void ChangeActiveAvatar(Avatar newActiveAvatar)
		{
			// destroy offscreen gameobjects, hide active outfit thumbnails, setup outfit thumbnails, hide renderers etc.
			RequestOperator.Instance.StopDownloads(1, 2);

			// ordered by proximity to the active avatar
			_animatedAvatars = FindAvatars(_viewableAnimatedAvatars, true);
			// The nine-avatar side list is recomputed here so it follows every change of active
			// avatar.
			SideAvatars = FindAvatars(9, true);

			foreach (Avatar avatar in _allAvatars) {
				if (_animatedAvatars.Contains(avatar))
					continue;

				// not on camera.. destroy animated game object if we had set it previously.
				if (avatar.AnimatedGO != null) {
					// When the pool is disabled or full, the figure is destroyed at once instead.
					if (!CreatePoolGO(avatar)) {
						DestroyImmediate(avatar.AnimatedGO);
					}
					avatar.AnimatedGO = null;
				}

				// not on camera, show avatars outfit thumbnail
				GameObject background = avatar.transform.parent.Find("OutfitBackground(Clone)/OutfitPlane").gameObject;
				background.GetComponent<MeshRenderer>().material = OutfitPlaneInactiveMat;

				// download it if we dont already have one.
				if (avatar.Outfit.Thumbnail == null || !avatar.Outfit.Thumbnail.IsComplete()) {
					SetOutfitProgressIndicatorState(avatar, true);

					StartNewOutfitThumbnailDownload(avatar,
						delegate (EntityStatus status, Entity entity) {
							if (status == EntityStatus.Complete) {
								// Set toggle active just incase this was an avatar just inserted as a new custom avatar.
								SetAvatarActiveToggleState(avatar, avatar == Avatar.Profile);
								avatar.transform.Find("OutfitThumbnail").gameObject.SetActive(true);
								// The spinner is cleared only if the avatar is still not animated
								// when the thumbnail arrives; otherwise PostChangeAvatarRoutine
								// clears it.
								if (!_animatedAvatars.Contains(avatar) && avatar.AnimatedGO == null) {
									SetOutfitProgressIndicatorState(avatar, false);
								}
							}
						}, 3, false);
				} else {
					// If we re-entering the wardrobe from the item GUI, the toggle must be re-enabled.
					SetAvatarActiveToggleState(avatar, avatar == Avatar.Profile);
					SetOutfitProgressIndicatorState(avatar, false);
					avatar.transform.Find("OutfitThumbnail").gameObject.SetActive(true);			
					SetActiveAvatarOutfitThumbnailSprite(avatar);
				}
			}

			foreach (Avatar avatar in _allAvatars) {
				if (!_animatedAvatars.Contains(avatar))
					continue;

				if (avatar.AnimatedGO != null) {
					if (avatar == newActiveAvatar) {
						SetAvatarControlsState(true, newActiveAvatar);
					}
					SetStencilTag(avatar);
				} else {
					// The avatar has no figure yet, so a spinner shows until the scheduled load
					// completes.
					if (!avatar.Outfit.IsComplete()) {
						SetOutfitProgressIndicatorState(avatar, true);
					}
				}
			}

			List<OutfitDraft> animatedAvatarDrafts = _animatedAvatars.Select(d => d.Outfit).ToList();

			// Create Animated Avatars (or set visible if already exists)
			RequestOperator.Instance.ScheduleMany(animatedAvatarDrafts,
				delegate (EntityStatus status, Entity entity) {

					if (status == EntityStatus.Complete) {
						// Matches by outfit identity. The Contains check skips entities whose
						// avatar is no longer in the animated set, because a later call replaced
						// the list and the lookup then yields null.
						Avatar animAvatar = _animatedAvatars.SingleOrDefault(d => d.Outfit == entity);
				
						if (_animatedAvatars.Contains(animAvatar)) {
							animAvatar.LoadOutfit(false);
							// A figure is built only if missing, so a repeated completion does not
							// create a second one; a pooled figure of the same type is tried
							// first.
							if (animAvatar.AnimatedGO == null) {
								if (!FetchFromPool(animAvatar)) {
									animAvatar.CreateAnimatedGO(false);
								}
								SetStencilTag(animAvatar);
								StartCoroutine(PostChangeAvatarRoutine(animAvatar));
							}

							if (animAvatar == newActiveAvatar) {
								if (EventManager.Instance != null){
									EventManager.Instance.TriggerEvent(new MoveWorldSpaceCanvasTutorialEvent(Avatar.Active));
									EventManager.Instance.TriggerEvent(new ToggleTutorialCanvasEvent(true));
								}
								if (string.IsNullOrEmpty(StoredRenderedOutfitXml)) {
									StoredRenderedOutfitXml = animAvatar.GenerateOutfitXmlFromItemHierarchy();
								}
								SetAvatarControlsState(true, animAvatar);
							}
							SetAvatarActiveToggleState(animAvatar, animAvatar == Avatar.Profile);
						}
					}
					else if (entity.IsFailed()) {
						// A failed outfit load locks the interface and shows the connection-loss
						// popup, which receives the release handler.
						System.Action interfaceLockHandler = AvatarGUI.LockAndHandler(false);
						PopupGUI.ShowPopUpPanel(INTERNET_LOSS_WARDROBE_OUTFIT, false, interfaceLockHandler, null, null);
					}
				}, 
				2);


			// Raises the active avatar's outfit to priority 1, ahead of the others scheduled at 2.
			RequestOperator.Instance.SetPriority(newActiveAvatar.Outfit, 1);
		}

		/// <summary>
		/// Ignored while the interface is locked or a drag is in progress. The new avatar is placed
		/// one slot left of the current first avatar, and the camera target is moved there. Upload
		/// success rebuilds the selection and snapshots a thumbnail. Upload failure shows a popup
		/// whose handler removes the avatar again.
		/// </summary>
		public void CreateNewRandomOutfit(string stringType)
		{
			if (!AvatarBuilderGUI.InterfaceLock && !IsDraggingWardrobe()) {

				// Hide while camera'ing
				if (EventManager.Instance != null) EventManager.Instance.TriggerEvent(new ToggleTutorialCanvasEvent(false));
				AvatarBuilder.Instance.Main.OnTrackCustom("Add new", stringType);
				System.Action interfaceLockHandler = AvatarGUI.LockAndHandler(false);
				// At the limit, the lock taken above is handed to the MAX_AVATARS popup instead.
				if (_allAvatars.Count < AvatarCountLimit) {
					StopAvatarSlideSelectionRoutine();

					RequestOperator.Instance.StopDownloads(1, 2);
					AvatarBuilder.Instance.AvatarAudio.PlayUISound("new_outfit");
					// Called before Active is reassigned, so it hides the controls of the
					// previously active avatar.
					SetAvatarControlsState(false);

					AvatarType figType = Utils.TryParseEnum<AvatarType>(stringType);
					OutfitDraft outfit = OutfitStorage.GenerateNewRandomOutfit(figType);

					Avatar avatar = CreateNewAvatar(outfit);

					// _allAvatars.First() is read before the new avatar is sorted in, so the
					// position is relative to the old leftmost avatar.
					Vector3 pos = _allAvatars.First().transform.parent.position + (Vector3.left * (OutfitDraft.DefaultBoundsSize.x + AvatarXOffset));
					avatar.transform.parent.position = pos;
					avatar.TargetPosition = pos;

					_scrollXTarget = pos.x;

					Avatar.Active = avatar;
					_allAvatars.Sort(new AvatarCompare());
					SetOutfitProgressIndicatorState(Avatar.Active, true);

					OutfitProcedures.UploadNewRandomOutfit(outfit,
						delegate (EntityStatus status, Entity entity) {
							if (status == EntityStatus.Complete) {
								RefreshViewableAvatarCount();
								ChangeActiveAvatar(Avatar.Active);
								StartCoroutine(PostNewAvatarRoutine(Avatar.Active, interfaceLockHandler));
								if (EventManager.Instance != null) EventManager.Instance.TriggerEvent(new ChangeStateEvent<ABTutorial.TutorialState>(ABTutorial.TutorialState.ArrowPencil));
							} else {
								PopupGUI.ShowPopUpPanel(INTERNET_LOSS_NEW_AVATAR, true, interfaceLockHandler, delegate () {
									// The failed avatar's host is destroyed and removed, then
									// OnCeaseDragWardrobe snaps selection to the nearest remaining
									// avatar.
									Destroy(Avatar.Active.transform.parent.gameObject);
									_allAvatars.Remove(Avatar.Active);
									OnCeaseDragWardrobe();
									interfaceLockHandler?.Invoke();

								});
							}
						});
				} else {
					PopupGUI.ShowPopUpPanel(MAX_AVATARS, true, interfaceLockHandler);
				}
			}
		}

		/// <summary>
		/// Waits until ChangeActiveAvatar's load callback has built the figure. It plays "wave" for
		/// Minidoll figures and "dance" otherwise, waits 0.41 s, and stores a snapshot as an
		/// already complete thumbnail so no download is started for it. The creation lock is
		/// released only at the end.
		/// </summary>
		private IEnumerator PostNewAvatarRoutine(Avatar avatar, System.Action interfaceLockHandler)
		{
			while (avatar.AnimatedGO == null) { //Wait just incase we are currently deserializing
				yield return null;
			}

			string animName = avatar.AvatarType == AvatarType.Minidoll ? "wave" : "dance";
			avatar.SkinnedAnimationPlayer.PlayCustomAnimation(animName);
			yield return null; // Removes jump

			yield return Utils.WaitCO(DELAY_ON_CHANGE_AVATAR + 0.01f); // Wait for animation to play and removes jump			
			Texture2D snapshot = AvatarBuilder.SnapshotCamera.TakeSnapshot(avatar.AnimatedGO);

			OutfitDraft newDraft  = avatar.Outfit;
			newDraft.Thumbnail = new TextureAsset(new AssetArgs() {baseUrl = avatar.Outfit.ImagePath}, snapshot) {EntityStatus = EntityStatus.Complete};
			SetActiveAvatarOutfitThumbnailSprite(avatar);

			interfaceLockHandler?.Invoke();

			// Restore tutorial message after camera'ing
			if (EventManager.Instance != null) EventManager.Instance.TriggerEvent(new ToggleTutorialCanvasEvent(true));
		}

		/// <summary>
		/// Renderers stay hidden for a frame and, when an EventManager exists, for another 0.4 s
		/// while the puff-cloud event plays. The new figure then appears in place of the thumbnail
		/// without flicker. Without an EventManager, renderers show after one frame.
		/// </summary>
		private IEnumerator PostChangeAvatarRoutine(Avatar avatar)
		{
			avatar.HideAnimatedGORenderers(); // Removes texture flicker


			yield return null; //Wait just in case we are currently deserializing

			avatar.transform.Find("OutfitThumbnail").gameObject.SetActive(false);
			SetOutfitProgressIndicatorState(avatar, false);

			if (EventManager.Instance != null) {
				EventManager.Instance.TriggerEvent(new MakePuffyCloudEvent(avatar));
				yield return Utils.WaitCO(DELAY_ON_CHANGE_AVATAR);
			}

			avatar.ShowAnimatedGORenderers();

		}

		/// <summary>
		/// Takes |avatar x - _scrollXTarget| (written as max minus min) and keeps the first avatar
		/// with the smallest distance, since the comparison is strict. It then snaps _scrollXTarget
		/// to that avatar's x.
		/// </summary>
		private Avatar TargetClosestAvatarToCamera()
		{
			Avatar targetAvatar = null;
			float bestDist = float.PositiveInfinity;
			foreach (Avatar avatar in _allAvatars) {
				float dist = Mathf.Max(avatar.transform.position.x, _scrollXTarget) -
								Mathf.Min(_scrollXTarget, avatar.transform.position.x);
				if (dist < bestDist) {
					bestDist = dist;
					targetAvatar = avatar;
				}
			}

			_scrollXTarget = targetAvatar.transform.position.x;
			return targetAvatar;
		}

		public void ReSetSideAvatars()
		{
			SideAvatars = FindAvatars(9);
		}


// Pooling
		private void ClearOutPool()
		{
			for (int i = 0; i < _animatedAvatarPool.Length; i++) {
				if (_animatedAvatarPool[i] != null) {
					DestroyImmediate(_animatedAvatarPool[i].AnimGO);
					_animatedAvatarPool[i] = null;
				}
			}
		}

		/// <summary>
		/// Moves an avatar's figure into the first free slot. Before that it strips secondary
		/// items, stops its Animation, removes the SkinnedAnimationPlayer and turns off autoplay.
		/// It returns false when pooling is off or every slot is taken.
		/// </summary>
		private bool CreatePoolGO(Avatar avatar)
		{
			if (EnablePooling) {
				for (int i = 0; i < _animatedAvatarPool.Length; i++) {
					if (_animatedAvatarPool[i] == null) {

						GameObject oldGo = avatar.AnimatedGO;
						avatar.RemoveSecondaryItems(true);

						_animatedAvatarPool[i] = new AvatarCacheEntry() {AnimGO = oldGo, fromAvatar = avatar};
						avatar.AnimatedGO = null;
						oldGo.GetComponent<Animation>().Stop();
						DestroyImmediate(oldGo.GetComponent<SkinnedAnimationPlayer>());
						oldGo.GetComponent<Animation>().playAutomatically = false;

						// The false argument keeps local coordinates under the pool parent instead
						// of the world position.
						oldGo.transform.SetParent(AvatarPoolParent.transform, false); // No longer visible to avatar camera
						return true;
					}
				}
			}
			return false;
		}

		/// <summary>
		/// Gives the avatar the first pooled figure of its type and frees that slot. It copies
		/// joint info from the figure's former avatar and repopulates the rig. It returns false
		/// when none match.
		/// </summary>
		private bool FetchFromPool(Avatar targetAvatar)
		{
			for (int i = 0; i < _animatedAvatarPool.Length; i++) {
				AvatarCacheEntry entry = _animatedAvatarPool[i];
				if (entry != null) {
					// The type is inferred from the object name: a name ending in "Minidoll"
					// counts as Minidoll, and anything else as Minifigure.
					AvatarType pooledType = entry.AnimGO.name.EndsWith("Minidoll") ? AvatarType.Minidoll : AvatarType.Minifigure;
					if (pooledType == targetAvatar.AvatarType) {
						targetAvatar.AnimatedGO = entry.AnimGO;
						targetAvatar.CopyJointInfo(entry.fromAvatar);
						targetAvatar.SetupAndPopulateRig(targetAvatar.AnimatedGO, string.Empty, targetAvatar.AvatarType.ToString(), false, null);
						_animatedAvatarPool[i] = null;
						return true;
					}
				}
			}
			return false;
		}

		/// <summary>
		/// Advances the mask index and uses it for both the plane's active material and the
		/// figure's stencil. With PrefferedViewableAnimatedAvatars = 1, (0 + 1) % 1 = 0, so every
		/// animated avatar uses material 0. OutfitPlaneActiveMats needs an entry for each index.
		/// </summary>
		public void SetStencilTag(Avatar avatar)
		{
			_maskNumber = (_maskNumber + 1) % PrefferedViewableAnimatedAvatars;
			GameObject background = avatar.transform.parent.Find("OutfitBackground(Clone)/OutfitPlane").gameObject;
			background.GetComponent<MeshRenderer>().material = OutfitPlaneActiveMats[_maskNumber];
			
			avatar.StencilTag = _maskNumber;
			avatar.ChangeRenderersStencilMat(avatar.AnimatedGO);
		}

		private void SetActiveAvatarOutfitThumbnailSprite(Avatar avatar)
		{
			RawImage image = avatar.transform.Find("OutfitThumbnail/Image").GetComponent<RawImage>();
			// A missing thumbnail sets the texture to null, which clears the image.
			image.texture = avatar.Outfit.Thumbnail?.Texture;
		}

		// Download the outfit thumbnail for a single avatar (used to update selected outfits)
		public void StartNewOutfitThumbnailDownload(Avatar avatar, OnEntityResult callback = null, int priority = 3, bool force = true)
		{
			avatar.Outfit.CreateThumbnail(force);
			RequestOperator.Instance.ScheduleSingle(
				avatar.Outfit.Thumbnail,
				delegate (EntityStatus status, Entity entity) {
					if (status == EntityStatus.Complete) {
						SetActiveAvatarOutfitThumbnailSprite(avatar);
					}
					callback?.Invoke(status, avatar.Outfit.Thumbnail);
				},
				priority);
		}

		/// <summary>
		/// Starts a drag only when the interface is unlocked and the press is inside the scroll
		/// area. It then holds a lock until the drag ends. A raycast of 100 units against the
		/// AvatarPicker layer finds the pressed avatar: the picker's parent is the host, whose
		/// child 0 is the figure. It returns true so Update records the finger.
		/// </summary>
		private bool OnBeginDragWardrobe(Vector3 beginPos)
		{
			if (!AvatarBuilderGUI.InterfaceLock && RectTransformUtility.RectangleContainsScreenPoint(WardrobeScrollAreaRect, beginPos)) {
				_wardrobeDragLock = AvatarGUI.LockAndHandler(false);
				Ray ray = AvatarCamera.GetComponent<Camera>().ScreenPointToRay(beginPos);
				RaycastHit hit;
				int avatarPickerLayer = LayerMask.NameToLayer("AvatarPicker");
				if (Physics.Raycast(ray, out hit, 100f, 1 << avatarPickerLayer)) {
					_hitAvatar = hit.transform.parent.GetChild(0).GetComponent<Avatar>();
				}
				_prevPointerPosition = beginPos;
				
				return true;
			}
			return false;
		}

		/// <summary>
		/// Converts horizontal pointer motion into camera target motion, opposite to the drag. With
		/// a screen width of 1000, a 100 px drag left, SmoothFactor 4, width 1, offset 0.5 and
		/// input scale 0.4: 0.1 * 4 * 1.5 * 0.4 = 0.24 units right. The target is clamped to one
		/// bounds width beyond the first and last hosts.
		/// </summary>
		private void OnDragWardrobe(Vector3 nextPos)
		{
			if (_allAvatars.Count > 0) {
				Vector3 delta = nextPos - _prevPointerPosition;
				_prevPointerPosition = nextPos;
				
				float objBoundsWidth = OutfitDraft.DefaultBoundsSize.x;
				float distFactor = ((-delta.x / Screen.width) * SmoothFactor) * (objBoundsWidth + AvatarXOffset) * _inputScale;
				// Uses full 2D pixel travel, so vertical motion also stops a press from counting
				// as a tap.
				_accumDelta += delta.magnitude;
				
				// half of an avatar width smaller than the first -> set _scrollXTarget equal to the first avatar's x position
				// half of an avatar width bigger than the last -> set _scrollXTarget equal to the last avatar's x position
				float lowClamp = _allAvatars.First().transform.parent.position.x - objBoundsWidth;
				float upClamp = _allAvatars.Last().transform.parent.position.x + objBoundsWidth;
				_scrollXTarget = Mathf.Clamp(_scrollXTarget + distFactor, lowClamp, upClamp);
			}
		}

		/// <summary>
		/// Ends a drag and releases its lock. A tap on another avatar slides the camera to it. A
		/// tap on the active avatar with a figure opens editing. Any other release snaps to the
		/// closest avatar. PostDeleteAvatar and the failed-creation popup also call it to
		/// re-select.
		/// </summary>
		private void OnCeaseDragWardrobe()
		{
			if (EventManager.Instance != null) EventManager.Instance.TriggerEvent(new ToggleTutorialCanvasEvent(false));

			_prevPointerPosition = Vector3.zero;
			_wardrobeDragLock?.Invoke();

			if (_accumDelta < 0.15f && _hitAvatar != null) {
				if (_hitAvatar != Avatar.Active) {
					_scrollXTarget = _hitAvatar.transform.position.x;
					StopAvatarSlideSelectionRoutine();
					// Started by name so StopAvatarSlideSelectionRoutine can stop it with
					// StopCoroutine(string).
					StartCoroutine("SlideAvatarCameraToTarget", _hitAvatar);
				} else {
					if (_hitAvatar.AnimatedGO != null) {
						TriggerEditAvatar(_hitAvatar, EDIT_AVATAR_FRAME_BUTTON);
					}
				}
			} else {
				Avatar closestAvatar = TargetClosestAvatarToCamera();
				StopAvatarSlideSelectionRoutine();
				StartCoroutine("SlideAvatarCameraToTarget", closestAvatar);
			}

			// Cleared so the next drag starts fresh for both the tap test and the hit avatar.
			_accumDelta = 0;
			_hitAvatar = null;
		}

		/// <summary>
		/// Routes input to the drag handlers, then eases the camera toward _scrollXTarget. The lerp
		/// factor is (deltaTime + 0.0025) * SmoothFactor; at 60 fps and SmoothFactor 4, that covers
		/// about 7.7% of the remaining gap per frame.
		/// </summary>
		private void Update()
		{
			if (Input.touchSupported) {
				if (_touchId < 0) {
					// A drag can begin only with exactly one finger down, on a press that is not
					// over UI.
					if (Input.touchCount == 1) {
						Touch touch = Input.touches[0];
						// Ignore UI click
						if (touch.phase == TouchPhase.Began && !AvatarCamera.IsPointerOverUIObject(touch.position)) { 
							if (OnBeginDragWardrobe(new Vector3(touch.position.x, touch.position.y))) {
								_touchId = touch.fingerId;
							}
						}
					}
				} else {
					// If the tracked finger no longer appears among the touches, the default
					// Canceled phase ends the drag.
					Touch touch = new Touch { phase = TouchPhase.Canceled };
					foreach (Touch t in Input.touches) {
						if (t.fingerId == _touchId) { touch = t; break; }
					}
					switch (touch.phase) {
						case TouchPhase.Moved:
							OnDragWardrobe(new Vector3(touch.position.x, touch.position.y));
							break;

						case TouchPhase.Canceled:
						case TouchPhase.Ended:
							OnCeaseDragWardrobe();
							_touchId = -1;
							break;

						default:
							break;
					}
				}
			} else {
				Vector3 mousePos = Input.mousePosition;
				if (Input.GetMouseButtonDown(0) && !EventSystem.current.IsPointerOverGameObject()) {
					// The zero check stops a second begin while a mouse drag is already in
					// progress.
					if (_prevPointerPosition == Vector3.zero) {
						OnBeginDragWardrobe(mousePos);
					}
				} else if (Input.GetMouseButton(0)) {
					if (_prevPointerPosition != Vector3.zero) {
						OnDragWardrobe(mousePos);
					}
				} else if (Input.GetMouseButtonUp(0)) {
					if (_prevPointerPosition != Vector3.zero) {
						OnCeaseDragWardrobe();
					}
				}
			}

			Vector3 newCamPos = AvatarCamera.transform.position;
			newCamPos.x = Mathf.Lerp(newCamPos.x, _scrollXTarget, (Time.deltaTime + 0.0025f) * SmoothFactor);
			AvatarCamera.transform.position = newCamPos;
		}

		private bool IsDraggingWardrobe()
		{
			// True while a touch is tracked or a mouse drag holds a nonzero previous position.
			return _touchId >= 0 || _prevPointerPosition != Vector3.zero;
		}

		private void RefreshViewableAvatarCount()
		{
			// Clamp(1, 1, count) gives 1 when any avatar exists and 0 for an empty list.
			_viewableAnimatedAvatars = Mathf.Clamp(PrefferedViewableAnimatedAvatars, 1, _allAvatars.Count);
		}

		/// <summary>
		/// Shows the profile toggle and sets it. _ignoreToggleHit is set only when the value really
		/// changes, since only a change fires onValueChanged. An unsaved outfit gets the flashing
		/// component, added once; a saved outfit has it removed.
		/// </summary>
		private void SetAvatarActiveToggleState(Avatar avatar, bool targetOnState)
		{
			Transform buttonsContainer = avatar.transform.parent.Find("OutfitBackground(Clone)/OutfitButtons");
			Transform toggleTransform = buttonsContainer.Find("SetActiveOutfitToggle");
			toggleTransform.gameObject.SetActive(true);
			Toggle toggle = toggleTransform.GetComponent<Toggle>();
			if (toggle.isOn != targetOnState) {
				_ignoreToggleHit = true;
				toggle.isOn = targetOnState;
			}
			
			// If we need to, apply the flashing red tint script.
			FlashRedOutfitActiveToggle outfitUnsavedToggle = toggleTransform.gameObject.GetComponent<FlashRedOutfitActiveToggle>();
			if (!avatar.Outfit.IsSaved) {
				if (outfitUnsavedToggle == null) {
					toggleTransform.gameObject.AddComponent<FlashRedOutfitActiveToggle>();
				}
			} else if (outfitUnsavedToggle != null) {
				Destroy(outfitUnsavedToggle);
			}
		}

		/// <summary>
		/// The toggle never keeps a user-made state: a switch to on is reverted at once, and a
		/// switch to off is switched back. The real state is set later by
		/// SetAvatarActiveToggleState from the request result. An unsaved outfit is uploaded first;
		/// a saved one becomes the profile through SelectProfileOutfit.
		/// </summary>
		private void OnActiveToggleValueChanged(Toggle toggle, Avatar avatar)
		{
			if (!_ignoreToggleHit) {
				if (toggle.isOn) { // Switched To ON
					AvatarBuilder.Instance.AvatarAudio.PlayUISound("click");
					_ignoreToggleHit = true;
					// Reverting fires this handler again; it sees the flag, clears it and returns.
					toggle.isOn = false; //Reset the toggle state
					if (!AvatarBuilderGUI.InterfaceLock && !_wardrobeAutoSliding) {
						System.Action interfaceLockHandler = AvatarGUI.LockAndHandler(false);
						SetAvatarActiveToggleState(avatar, false);
						if (!avatar.Outfit.IsSaved) {
							OutfitProcedures.UploadOutfit(avatar.Outfit, 
								delegate (EntityStatus status, Entity entity) {
									if (status == EntityStatus.Complete) {
										avatar.Outfit.IsSaved = true;
										SetAvatarActiveToggleState(avatar, false);
										avatar.Outfit.Thumbnail.Args.baseUrl = avatar.Outfit.ImagePath;
										interfaceLockHandler?.Invoke();
									} else {
										SetAvatarActiveToggleState(avatar, false);
										PopupGUI.ShowPopUpPanel(INTERNET_LOSS_FINISHED_EDIT, true, interfaceLockHandler);
									}
								});
						} else {
							AvatarBuilder.Instance.Main.OnTrackCustom("Selected Standard Avatar", avatar.Outfit.FigureType.ToString());
							OutfitProcedures.SelectProfileOutfit(avatar.Outfit,
								delegate (EntityStatus status, Entity entity) {
									if (status == EntityStatus.Complete) {
										AvatarBuilder.Instance.AvatarAudio.PlayUISound("celebrate");
										// The old profile's toggle is cleared before Profile is
										// reassigned, so both toggles are never on together.
										SetAvatarActiveToggleState(Avatar.Profile, false);
										GameObject go = Instantiate(ActiveOutfitParticles);
										go.transform.position = avatar.transform.parent.Find("OutfitBackground(Clone)/OutfitButtons/SetActiveOutfitToggle").position;
										// Translate defaults to the object's own space, so the
										// particles move 0.1 units along their own back axis.
										go.transform.Translate(Vector3.back * 0.1f);

										Avatar.Profile = avatar;
										EventManager.Instance?.TriggerEvent(new OnSetProfileURLEvent());
										SetAvatarActiveToggleState(avatar, true);
										interfaceLockHandler?.Invoke();
									} else {
										PopupGUI.ShowPopUpPanel(INTERNET_LOSS_SET_PROFILE_AVATAR, true, interfaceLockHandler);
										SetAvatarActiveToggleState(avatar, false);

									}
								});
						}
					}
				} else { // Switched To OFF
					_ignoreToggleHit = true;
					toggle.isOn = true;
				}
			} else {
				_ignoreToggleHit = false;
			}
		}

		/// <summary>
		/// Sets the new Active avatar and its animated set immediately, so controls react during
		/// the slide. It waits until the camera is within 0.15 units of the target and then runs
		/// the full ChangeActiveAvatar.
		/// </summary>
		private IEnumerator SlideAvatarCameraToTarget(Avatar avatar)
		{
			SetAvatarControlsState(false);
			AvatarBuilder.Instance.AvatarAudio.PlayUISound("rollover");
			Avatar.Active = avatar;
			_animatedAvatars = FindAvatars(_viewableAnimatedAvatars);
			_wardrobeAutoSliding = true;
			// Controls are shown during the slide only if the avatar already has a figure.
			SetAvatarControlsState(Avatar.Active.AnimatedGO != null, Avatar.Active);

			while (Mathf.Abs(_scrollXTarget - AvatarCamera.transform.position.x) > 0.15f) {
				yield return null;
			}

			ChangeActiveAvatar(avatar);
			_wardrobeAutoSliding = false;
		}

		/// <summary>
		/// Defaults to the active avatar. With deleteIndicatorState true, button visibility is left
		/// alone and only the delete image and red indicator change. Delete is offered only when
		/// the active outfit is a custom user outfit and more than one avatar exists; share is
		/// hidden for play accounts.
		/// </summary>
		private void SetAvatarControlsState(bool state, Avatar avatar = null, bool deleteIndicatorState = false)
		{
			if (avatar == null) {
				avatar = Avatar.Active;
			}

			// Hide all controls and have the delete button disabled.
			Transform buttonsContainer = avatar.transform.parent.Find("OutfitBackground(Clone)/OutfitButtons");
			Button deleteOutfitButton = buttonsContainer.Find("DeleteOutfitButton").GetComponent<Button>();
			Image deleteImage = deleteOutfitButton.GetComponent<Image>();
			Button shareOutfitButton = buttonsContainer.Find("ShareAvatarButton").GetComponent<Button>();
			if (!deleteIndicatorState) {
				Button editOutfitButton = buttonsContainer.Find("EditOutfitButton").GetComponent<Button>();
				shareOutfitButton.gameObject.SetActive(!IsUserAPlayAccount && state);
				editOutfitButton.gameObject.SetActive(state);
				if (state) {
					deleteOutfitButton.gameObject.SetActive(Avatar.Active.Outfit.IsCustomUserOutfit && _allAvatars.Count > 1);
				} else {
					deleteOutfitButton.gameObject.SetActive(false);
				}
			}
			deleteImage.enabled = state;

			// Toggle state about to be deleted highlight.
			deleteOutfitButton.transform.Find("DeleteOutfitButtonIndicator").gameObject.SetActive(deleteIndicatorState);
		}

		private void SetOutfitProgressIndicatorState(Avatar avatar, bool state)
		{
			// Checks the current state first, so SetActive is called only on a real change.
			if (avatar.transform.Find("OutfitLoadingIndicator").gameObject.activeSelf != state) {
				avatar.transform.Find("OutfitLoadingIndicator").gameObject.SetActive(state);
			}
		}

		/// <summary>
		/// Returns a deferred LINQ query: the list reference is taken now, but the Active check and
		/// each outfit's item drafts are read when the result is enumerated.
		/// </summary>
		public IEnumerable<ItemDraft> GetAnimatedAvatarsItemDrafts(bool excludeActiveAvatarDrafts = false)
		{
			if (excludeActiveAvatarDrafts) {
				return _animatedAvatars.Where(e => e != Avatar.Active).SelectMany(d => d.Outfit.GetItemDrafts());
			}
			else {
				return _animatedAvatars.SelectMany(d => d.Outfit.GetItemDrafts());
			}
		}

		public void SetAllAvatarsActive(bool state)
		{
			foreach (Avatar avatar in _allAvatars) {
				avatar.transform.parent.gameObject.SetActive(state);
			}
		}

		public void StopAvatarSlideSelectionRoutine()
		{
			_wardrobeAutoSliding = false;
			// Stops the name-started slide coroutine; it only finds coroutines started with the
			// string overload.
			StopCoroutine("SlideAvatarCameraToTarget");
		}

		/// <summary>
		/// Ignored during a slide. Custom outfits can always be edited; others only below the
		/// limit, since finishing such an edit adds an avatar (see OnFinishEditAvatar). An unsaved
		/// outfit just releases the lock. Otherwise it stores the session XML, hides avatars
		/// outside the side list, resets every other outfit, hides the buttons, starts the item GUI
		/// and deactivates the wardrobe.
		/// </summary>
		public void EditAvatar(Avatar avatar)
		{
			if (!_wardrobeAutoSliding) {
				System.Action interfaceLockHandler = AvatarGUI.LockAndHandler(false);
				if (avatar.Outfit.IsCustomUserOutfit || _allAvatars.Count < AvatarCountLimit) {
					if (avatar.Outfit.IsSaved) {
						AvatarBuilder.Instance.Main.OnTrackNavigation("Avatarbuilder:customize");
						StopAvatarSlideSelectionRoutine();
						RequestOperator.Instance.StopDownloads();
						AvatarBuilderGUI.StoredSessionOutfitXml = Avatar.Active.GenerateOutfitXmlFromItemHierarchy();

						// Stop all animation.
						foreach (Avatar av in _allAvatars) {
							if (!SideAvatars.Contains(av)) {
								av.transform.parent.gameObject.SetActive(false);
							}

							// Reset all un-edited outfits
							if (av != Avatar.Active) {
								av.Outfit.Reset();
							}
						}

						// Hide buttons.
						avatar.transform.parent.Find("OutfitBackground(Clone)/OutfitButtons").gameObject.SetActive(false);
						StartCoroutine(StartItemGUI(avatar, interfaceLockHandler));
						// Disables Update and empties the pool; pooled figures do not survive
						// entering item editing.
						ToggleActive(false);
					} else {
						interfaceLockHandler?.Invoke();
					}
				} else {
					PopupGUI.ShowPopUpPanel(MAX_AVATARS, true, interfaceLockHandler);
				}
			}
		}

		/// <summary>
		/// Blocks wardrobe raycasts, then waits for the camera transition and the item window
		/// animation in that order. It then destroys every other figure, deactivates every other
		/// host, enables the camera, releases the lock and signals the item-editing state.
		/// </summary>
		private IEnumerator StartItemGUI(Avatar avatar, System.Action interfaceLock)
		{
			// Disable all rollover behaviours and wait for animation to play.
			WardrobeFullRect.GetComponent<CanvasGroup>().blocksRaycasts = false;
			yield return StartCoroutine(AvatarCamera.StartItemGUI(SideAvatars, avatar.transform.parent.Find("OutfitBackground(Clone)")));
			ItemGUI.ToggleActive(true);
			yield return StartCoroutine(ItemGUI.ShowItemGUIWindows());
			// Reveal AR mask back.
			if (EventManager.Instance != null) EventManager.Instance.TriggerEvent(new TogglePSRevealMaskEvent(false));

			// Get rid of all animated gameobjects except target avatar.
			foreach (Avatar uaAvatar in _animatedAvatars) {
				if (Avatar.Active != uaAvatar && uaAvatar.AnimatedGO != null) {
					Destroy(uaAvatar.AnimatedGO);
				}
			}

			foreach (Avatar uaAvatar in _allAvatars) {
				// Destroy animated avatar in case it exist
				if (_animatedAvatars.Contains(uaAvatar) && Avatar.Active != uaAvatar && Avatar.Active != uaAvatar) {
					Destroy(uaAvatar.AnimatedGO);
				}

				// Turnoff the gameobject unless its the target avatar.
				if (Avatar.Active != uaAvatar) {
					uaAvatar.transform.parent.gameObject.SetActive(false);
				}
			}

			AvatarCamera.enabled = true;
			interfaceLock?.Invoke();
			EventManager.Instance?.TriggerEvent(new ToggleTutorialCanvasEvent(true));

			//Trigger editing state.
			EventManager.Instance?.TriggerEvent(new ChangeStateEvent<AvatarBuilder.AvatarBuilderState>(AvatarBuilder.AvatarBuilderState.ITEM_EDITTING));
		}

		public void DeleteAvatarButtonHandler(Avatar avatar)
		{
			// A null avatar, or a repeat press on the avatar already awaiting confirmation, opens
			// nothing.
			if (avatar != null && _saveDeleteAvatar != avatar) {
				_saveDeleteAvatar = avatar;
				System.Action interfaceLockHandler = AvatarGUI.LockAndHandler(false);
				Transform popup = PopupGUI.ShowPopUpPanel(DELETE_AVATAR, true, interfaceLockHandler, delegate () {
					_saveDeleteAvatar = null;	// Cancel hit
					interfaceLockHandler?.Invoke();
				}, delegate () {
					ConfirmDeleteAvatarButtonHandler(interfaceLockHandler);
				});
				// The popup image is built from the outfit's thumbnail texture, so that thumbnail
				// must already exist.
				popup.Find("OutfitImage").GetComponent<Image>().sprite = Utils.CreateSpriteFromTexture(avatar.Outfit.Thumbnail.Texture);
			}
		}

		/// <summary>
		/// Turns the camera light off while a random pose of the avatar is snapshotted over
		/// OutfitBackgroundTex, then restores it and destroys the pose object. The returned texture
		/// belongs to the caller, which must destroy it.
		/// </summary>
		public Texture2D SetShareAvatarPopupImage(Avatar avatar, Transform imageTransform)
		{
			GameObject avatarLight = AvatarCamera.transform.Find("Light").gameObject;
			avatarLight.gameObject.SetActive(false);
			GameObject poseObject = AvatarBuilder.PoseGenerator.CreateRandomAvatarPose(avatar);
			Texture2D result = AvatarBuilder.SnapshotCamera.TakeSnapshot(poseObject, "LEGOLifeShareAvatar", false, OutfitBackgroundTex);
			avatarLight.SetActive(true);
			DestroyImmediate(poseObject);

			imageTransform.GetComponent<RawImage>().texture = result;
			return result;
		}

		/// <summary>
		/// Opens the share popup with a fresh posed image. The third delegate re-rolls the pose and
		/// destroys the previous texture. Confirming sends the active outfit's XML, extended with
		/// the pose generator's current pose, expression and frame. Controls are restored on either
		/// result.
		/// </summary>
		public void ShareAvatar(Avatar avatar)
		{
			System.Action interfaceLockHandler = AvatarGUI.LockAndHandler(false);
			Texture2D imageResult = null;

			Transform popup = PopupGUI.ShowPopUpPanel(SHARE_AVATAR, true, interfaceLockHandler, null,
				delegate {
					AvatarBuilder.Instance.Main.OnTrackCustom("Share Avatar", string.Empty);
					SetAvatarControlsState(false, avatar, true);

					AvatarPoseGenerator.AvatarPose pose = AvatarBuilder.PoseGenerator.targetPose;
					string exp = AvatarBuilder.PoseGenerator.targetExpression;
					int frameNr = AvatarBuilder.PoseGenerator.frameNr;

					string outfitXml = Avatar.Active.Outfit.AugmentOutfitXmlWithPoseData(pose, exp, frameNr);
					OutfitProcedures.ShareAvatar(outfitXml,
						delegate (EntityStatus status, Entity entity) {
							if (status == EntityStatus.Complete) {
								OnAvatarShared(avatar, true);
								AvatarBuilder.Instance.Main.OnABSharedAvatar();
								// The preview texture is destroyed only after a successful share;
								// on failure it stays referenced by the popup.
								Destroy(imageResult);
								interfaceLockHandler?.Invoke();
							} else {
								PopupGUI.ShowPopUpPanel(INTERNET_LOSS_WARDROBE_OUTFIT, true, interfaceLockHandler);
							}
							SetAvatarControlsState(true);
						});
				},
				delegate (UnityEngine.Object imageTransform) {
					AvatarBuilder.Instance.AvatarAudio.PlayUISound("click");
					if (imageResult != null) {
						Destroy(imageResult);
					}
					imageResult = SetShareAvatarPopupImage(avatar, imageTransform as Transform);
				});
			imageResult = SetShareAvatarPopupImage(avatar, popup.Find("SharedAvatarImage"));
		}

		public void SetAllAvatarsShared(bool state)
		{
			_allAvatars.ForEach(d => OnAvatarShared(d, state));
		}

		/// <summary>
		/// Records the shared flag. A shared avatar's button is disabled and switches to the
		/// "shared" text and disabled sprite; the reverse restores them.
		/// </summary>
		public void OnAvatarShared(Avatar avatar, bool shared)
		{
			avatar.Shared = shared;
			Button but = avatar.transform.parent.Find("OutfitBackground(Clone)/OutfitButtons/ShareAvatarButton").GetComponent<Button>();
			but.interactable = !shared;
			but.transform.Find("ShareAvatarText").GetComponent<Text>().text = shared ? _sharedAvatarText : _shareAvatarText;
			but.GetComponent<Image>().sprite = shared ? DisabledShareButtonSprite : EnabledShareButtonSprite;
		}

		/// <summary>
		/// Index and next avatar are computed before removal, and GetNextAvatar works from Active.
		/// An unsaved outfit is removed locally at once. A saved one is deleted through the server
		/// with the next avatar's outfit; on success, a deleted profile passes to the next avatar.
		/// On failure the popup handler restores controls and reruns ChangeActiveAvatar.
		/// </summary>
		public void ConfirmDeleteAvatarButtonHandler(System.Action interfaceLock)
		{
			AvatarBuilder.Instance.Main.OnTrackCustom("Delete Avatar");
			int idx = _allAvatars.IndexOf(_saveDeleteAvatar);
			Avatar nextAvatar = GetNextAvatar();
			SetAvatarControlsState(false, _saveDeleteAvatar, true);
			if (!_saveDeleteAvatar.Outfit.IsSaved) {
				Destroy(_saveDeleteAvatar.transform.parent.gameObject);
				_allAvatars.Remove(_saveDeleteAvatar);
				Avatar.Active = nextAvatar;
				_allAvatars.Sort(new AvatarCompare());
				RefreshViewableAvatarCount();
				_saveDeleteAvatar = null;
				PostDeleteAvatar(idx, nextAvatar, interfaceLock);
			} else {
				RequestOperator.Instance.StopDownloads(1, 2);
				OutfitProcedures.GuardedDeleteOutfit(nextAvatar.Outfit, _saveDeleteAvatar.Outfit,
					delegate (EntityStatus status, Entity entity) {
						if (status == EntityStatus.Complete) {
							// Incase we deleted the initial Profile GO.
							if (Avatar.Profile == _saveDeleteAvatar) {
								Avatar.Profile = nextAvatar;
								EventManager.Instance?.TriggerEvent(new OnSetProfileURLEvent());
								SetAvatarActiveToggleState(nextAvatar, true);
							}
							_allAvatars.Remove(_saveDeleteAvatar);
							Destroy(_saveDeleteAvatar.transform.parent.gameObject);
							Avatar.Active = nextAvatar;
							_allAvatars.Sort(new AvatarCompare());
							RefreshViewableAvatarCount();
							PostDeleteAvatar(idx, nextAvatar, interfaceLock);
						} else {
							PopupGUI.ShowPopUpPanel(INTERNET_LOSS_DELETE_AVATAR, true, interfaceLock, delegate {
								SetAvatarControlsState(true);
								ChangeActiveAvatar(Avatar.Active);
								interfaceLock?.Invoke();
							});
						}
						// The pending avatar is cleared after either result, so its delete button
						// works again.
						_saveDeleteAvatar = null;
					});
			}
		}

		/// <summary>
		/// Records each host's start position, then over PostDeleteAvatarTweenDuration moves it
		/// toward its TargetPosition along the curve. With a duration of 0.5, after 0.25 s the
		/// curve is sampled at 0.5. The loop ends after the frame sampled at 1, then rebuilds the
		/// selection and releases the lock.
		/// </summary>
		private IEnumerator MoveAvatarsRoutine(System.Action interfaceLock)
		{
			Dictionary<Avatar, Vector3> startPoints = new Dictionary<Avatar, Vector3>();
			foreach (Avatar avatar in _allAvatars) {
				startPoints[avatar] = avatar.transform.parent.position;
			}

			float elapsedS = 0;
			float elapsed = 0;
			while (elapsed < 1.0f) {
				elapsed = Mathf.Clamp01(elapsedS / PostDeleteAvatarTweenDuration);
				float sample = PostDeleteAvatarTweenCurve.Evaluate(elapsed);
				foreach (Avatar avatar in _allAvatars) {
					avatar.transform.parent.position = Vector3.Lerp(startPoints[avatar], avatar.TargetPosition, sample);
				}
				elapsedS += Time.deltaTime;
				yield return null;
			}

			//Update Side Avatars etc.
			ChangeActiveAvatar(Avatar.Active); 

			interfaceLock?.Invoke();
		}

		/// <summary>
		/// idx is the removed avatar's index before removal. At 0, or equal to the new count (it
		/// was last), the camera simply snaps to the new end. For 4 avatars with index 1 removed,
		/// the count is 3, so the middle branch relays targets from the current first host and
		/// tweens the gap closed toward the next avatar.
		/// </summary>
		private void PostDeleteAvatar(int idx, Avatar nextAvatar, System.Action interfaceLockHandler)
		{
			if (idx == 0) {
				_scrollXTarget = _allAvatars.First().transform.parent.position.x;
				_hitAvatar = null;
				OnCeaseDragWardrobe(); // Update avatar selection
				interfaceLockHandler?.Invoke();
			} else if (idx == _allAvatars.Count) {
				_scrollXTarget = _allAvatars.Last().transform.parent.position.x;
				_hitAvatar = null;
				OnCeaseDragWardrobe(); // Update avatar selection
				interfaceLockHandler?.Invoke();
			} else {
				PositionAvatars(_allAvatars.First().transform.parent.position, false, true);
				_scrollXTarget = nextAvatar.TargetPosition.x;
				StartCoroutine(MoveAvatarsRoutine(interfaceLockHandler));
			}
		}

		/// <summary>
		/// Re-shows the thumbnail only for moved avatars that are not animated, have no figure and
		/// already have a complete thumbnail.
		/// </summary>
		public void HandlePostMoveSideAvatars(IEnumerable<Avatar> movedAvatars)
		{
			foreach (Avatar avatar in movedAvatars) {
				if (_animatedAvatars.Contains(avatar)) continue;
				if (avatar.AnimatedGO == null && avatar.Outfit.Thumbnail.IsComplete()) {
					SetActiveAvatarOutfitThumbnailSprite(avatar);
					avatar.transform.Find("OutfitThumbnail").gameObject.SetActive(true);
				}
			}
		}

		/// <summary>
		/// Places the background at the avatar's x and z with y fixed at 0.38, then parents it to
		/// the host. Button listeners capture this avatar, so each background drives only its own
		/// avatar. The share text, optional font override and enabled sprite are set up front.
		/// </summary>
		private void SetupOutftBackground(Avatar avatar)
		{
			GameObject background = Instantiate(OutfitBackgroundPrefab);
			Vector3 pos = avatar.transform.position;
			pos.y = 0.38f;
			background.transform.position = pos;
			background.transform.parent = avatar.transform.parent;

			Transform bt = background.transform.Find("OutfitButtons");
			Toggle toggle = bt.transform.Find("SetActiveOutfitToggle").GetComponent<Toggle>();
			toggle.onValueChanged.AddListener(delegate (bool value) {
				OnActiveToggleValueChanged(toggle, avatar);
			});

			Button deleteBut = bt.transform.Find("DeleteOutfitButton").GetComponent<Button>();
			deleteBut.onClick.AddListener(delegate () {
				DeleteAvatarButtonHandler(avatar);
			});

			Button shareBut = bt.transform.Find("ShareAvatarButton").GetComponent<Button>();
			shareBut.onClick.AddListener(() => {
				ShareAvatar(avatar);
			});

			Button editOutfitButton = bt.transform.Find("EditOutfitButton").GetComponent<Button>();
			editOutfitButton.onClick.AddListener(() => {
				TriggerEditAvatar(avatar, EDIT_AVATAR_PENCIL_BUTTON);
			});

			shareBut.transform.Find("ShareAvatarText").GetComponent<Text>().text = _shareAvatarText;
			if(OverrideFont) {
				shareBut.transform.Find("ShareAvatarText").GetComponent<Text>().font = OverrideFont;
			}
			shareBut.GetComponent<Image>().sprite = EnabledShareButtonSprite;
		}

		public void ToggleActive(bool value)
		{
			// Deactivation also clears the toggle skip flag and empties the pool.
			enabled = value;
			_ignoreToggleHit = false;
			if (!value) {
				ClearOutPool();
			}
		}

		/// <summary>
		/// Captures the pre-edit outfit and whether it was the profile, then runs UpdateOutfit with
		/// onOutfitUpdated followed by the caller's callback as one multicast delegate. For a
		/// non-custom outfit, the result handler rebuilds an avatar for the reset original outfit,
		/// so the wardrobe keeps it alongside the edited one. The active avatar is re-sorted, laid
		/// out, renamed and given a snapshot thumbnail whatever the status.
		/// </summary>
		public void OnFinishEditAvatar(OnEntityResult callback)
		{
			_preEditOutfit = Avatar.Active.Outfit;
			_setActive = Avatar.Active == Avatar.Profile;
			bool customUserOutfit = _preEditOutfit.IsCustomUserOutfit;
			OnEntityResult onOutfitUpdated =
						(status, entity) => {
							Avatar newAvatar = Avatar.Active;
							
							if (!customUserOutfit){
								// Create A New Avatar.
								Avatar rubAvatar = CreateNewAvatar(_preEditOutfit);
								rubAvatar.transform.parent.Find("OutfitBackground(Clone)/OutfitButtons").gameObject.SetActive(true);
								SetAvatarActiveToggleState(rubAvatar, false);
								RefreshViewableAvatarCount();
								_preEditOutfit.Reset();
							}

							if (_setActive && status == EntityStatus.Complete) {
								EventManager.Instance?.TriggerEvent(new OnSetProfileURLEvent());
							}

							_allAvatars.Sort(new AvatarCompare());
							PositionAvatars(newAvatar.transform.parent.position);
							newAvatar.transform.parent.gameObject.name = newAvatar.Outfit.Name;

							Texture2D snapshot = AvatarBuilder.SnapshotCamera.TakeSnapshot(newAvatar.AnimatedGO);
							newAvatar.Outfit.Thumbnail = new TextureAsset(new AssetArgs() {baseUrl = newAvatar.Outfit.ImagePath}, snapshot) {EntityStatus = EntityStatus.Complete};

							SetActiveAvatarOutfitThumbnailSprite(newAvatar);
						};
			OutfitProcedures.UpdateOutfit(
					onOutfitUpdated + callback, 
					customUserOutfit, 
					_setActive);
		}

		/// <summary>
		/// When the pre-edit outfit is custom, an avatar is rebuilt for it; if the edited avatar
		/// was the profile, the profile moves to that rebuilt avatar. Otherwise the profile, if it
		/// was this avatar, returns to the avatar holding the pre-edit outfit. Either way the
		/// active outfit is marked unsaved and gets a local snapshot thumbnail.
		/// </summary>
		public void OnFailUpdateAvatar()
		{
			Avatar newAvatar = Avatar.Active;
			if (_preEditOutfit.IsCustomUserOutfit) // Create A New Avatar.
			{
				Avatar rubAvatar = CreateNewAvatar(_preEditOutfit);
				rubAvatar.transform.parent.Find("OutfitBackground(Clone)/OutfitButtons").gameObject.SetActive(true);
				RefreshViewableAvatarCount();
				_allAvatars.Sort(new AvatarCompare());
				PositionAvatars(newAvatar.transform.parent.position);
				newAvatar.transform.parent.gameObject.name = newAvatar.Outfit.Name;
				_preEditOutfit.Reset();
				if (_setActive) {
					SetAvatarActiveToggleState(rubAvatar, true);
					Avatar.Profile = rubAvatar;
				}
			} else if (_setActive) {
				Avatar preEditAvatar = _allAvatars.SingleOrDefault(d => d.Outfit == _preEditOutfit);
				SetAvatarActiveToggleState(preEditAvatar, true);
				Avatar.Profile = preEditAvatar;
			}

			Avatar.Active.Outfit.IsSaved = false;
			SetAvatarActiveToggleState(newAvatar, false);
			Texture2D snapshot = AvatarBuilder.SnapshotCamera.TakeSnapshot(newAvatar.AnimatedGO);
			newAvatar.Outfit.Thumbnail = new TextureAsset(new AssetArgs(), snapshot) {EntityStatus = EntityStatus.Complete};
			SetActiveAvatarOutfitThumbnailSprite(newAvatar);
		}

		/// <summary>
		/// Records the action name, starts editing and advances the tutorial even when EditAvatar
		/// ignores the request.
		/// </summary>
		public void TriggerEditAvatar(Avatar avatar, string onTrackActionName)
		{
			AvatarBuilder.Instance.Main.OnTrackCustom(onTrackActionName);
			EditAvatar(avatar);
			if (EventManager.Instance != null) EventManager.Instance.TriggerEvent(new ChangeStateEvent<ABTutorial.TutorialState>(ABTutorial.TutorialState.ArrowHeadAcc));
		}

		/// <summary>
		/// Returns the right neighbour of the active avatar, or the left one when it is last: for 3
		/// avatars with the active one at index 2, it returns index 1. A neighbour must exist,
		/// which the delete button's two-avatar rule provides.
		/// </summary>
		public Avatar GetNextAvatar()
		{
			int idx = _allAvatars.IndexOf(Avatar.Active);
			int next = idx + 1;
			if (next >= 0 && next < _allAvatars.Count) {
				return _allAvatars[next];
			} else {
				return _allAvatars[idx - 1];
			}
		}

		/// <summary>
		/// Clears toggles, controls and thumbnails on every avatar and destroys each figure
		/// immediately.
		/// </summary>
		public void DestroyAnimatedAvatars()
		{
			foreach (Avatar avatar in _allAvatars) {
				SetAvatarActiveToggleState(avatar, false);
				SetAvatarControlsState(false, avatar);
				avatar.transform.Find("OutfitThumbnail").gameObject.SetActive(false);
				DestroyImmediate(avatar.AnimatedGO);
			}
		}

		/// <summary>
		/// Destroying each host removes the figure, picker and background with it; the list is then
		/// emptied.
		/// </summary>
		public void DestroyAllAvatars()
		{
			foreach (Avatar avatar in _allAvatars) {
				Destroy(avatar.transform.parent.gameObject);
			}
			_allAvatars.Clear();
		}

		/// <summary>
		/// Returns the buttons container under the avatar's background, using the same path as the
		/// instance methods.
		/// </summary>
		public static Transform GetAvatarPos(Avatar a)
		{
			return a.transform.parent.Find("OutfitBackground(Clone)/OutfitButtons"); 
		}
	}
}
