/*
 * Runs the item-editing drawer of the avatar builder. Setup picks the phone or tablet set of
 * panels, and ShowItemGUIWindows builds the shared panels map of start and end positions that the
 * later slide, fade and snap routines read, so it must run before them. Opening a category toggle
 * slides the drawer fully open and calls OnChangedItemType, which picks a connection field and
 * hands it to OnChangeField. OnChangeField downloads every valid draft and adds a preview item and
 * a belt toggle for each one. Clicking a belt toggle runs a collision test, and PlaceItem then
 * equips, swaps or flashes the blocking items. activeFieldType being Undefined means no category
 * is open.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using LEGO.AB.Model;
using LEGO.Base;
using LEGO.AB.Storage;

namespace LEGO.AB.UI
{
    public class ItemGUI : MonoBehaviour
    {
        /// <summary>
        /// Popup keys passed to popupGUI.ShowPopUpPanel: the first when a random outfit fails to
        /// load, the second when a draft download for the open category fails.
        /// </summary>
        public static readonly string INTERNET_LOSS_RANDOMIZING = "InternetLossPanel_Randomizing";
        public static readonly string INTERNET_LOSS_ITEM_CATEGORY = "InternetLossPanel_ItemCategory";

        public AvatarBuilderGUI avatarGUI;

        public AvatarCamera avatarCamera;

        public WardrobeGUI wardrobeGUI;

        public ABPopupGUI popupGUI;

        public List<Toggle> beltToggles;

        public Sprite connectionFieldSpriteOn;

        public Sprite connectionFieldSpriteOff;

        public Material CollidingItemMaterial;

        public GameObject collisionTestParent;

        public GameObject beltItemPrefab;

        public GameObject itemLoadingIndicatorPrefab;

        public GameObject connectionFieldButtonsParent;

        public GameObject connectionFieldButtonPrefab;

        public Texture2D connectionFieldTexNormal;

        public Texture2D connectionFieldTexActive;

        public float panelSlideDuration;

        public float panelFadeDuration;

        public RectTransform itemGUIRootRectT;

        public RectTransform randomizeButtonT;

        public RectTransform[] AllSkintonesToggleGroups;

        public RectTransform itemGUIRectT_Tablet;

        public RectTransform itemGUICategoriesContentRectT_Tablet;

        public RectTransform itemGUIItemListContentRectT_Tablet;

        public RectTransform itemGUIRectT_Phone;

        public RectTransform itemGUICategoriesContentRectT_Phone;

        public RectTransform itemGUIItemListContentRectT_Phone;

        public RectTransform skinColorLocatorStart;

        public RectTransform skinColorLocatorEnd;

        public RectTransform randomizeLocatorTabletMinidollStart;

        public RectTransform randomizeLocatorTabletMinidollEnd;

        public RectTransform randomizeLocatorTabletMinifigureStart;

        public RectTransform randomizeLocatorTabletMinifigureEnd;

        public RectTransform randomizeLocatorPhoneMinidollStart;

        public RectTransform randomizeLocatorPhoneMinidollEnd;

        public RectTransform itemGUITabletStart;

        public RectTransform itemGUITabletEnd;

        public RectTransform itemGUITabletExpanded;

        public RectTransform itemGUIPhoneStart;

        public RectTransform itemGUIPhoneEnd;

        public RectTransform itemGUIPhoneExpanded;

        [Space]

        [SerializeField]
        private ScrollRect itemsPhoneScrollRect;
        [SerializeField]
        private ScrollRect itemsTabletScrollRect;

        /// <summary>
        /// Drafts of activeFieldType that are valid for selectedField in the current session;
        /// OnChangeField replaces the list each time a field is chosen.
        /// </summary>
        private List<ItemDraft> allTypedDrafts = new List<ItemDraft>();

        /// <summary>
        /// Maps each animated panel to its (start, end) world positions. It is null until
        /// ShowItemGUIWindows builds it, so the hide, move-aside and full-open routines need that
        /// call first. FullOpenItemPanels and HalfCloseItemPanels rewrite entries in place.
        /// </summary>
        private Dictionary<RectTransform, KeyValuePair<Vector3, Vector3>> panels;

        private Dictionary<BaseItem.ItemType, Texture2D> itemTypeImages;

        /// <summary>
        /// Item types for which the active avatar has at least one connection field, rebuilt by
        /// FindAvaialbleItemTypes.
        /// </summary>
        private List<BaseItem.ItemType> itemTypeSelection;

        /// <summary>
        /// Connection fields of the open category, set by OnChangedItemType; null until a category
        /// has been opened, hence the null check when a session is cleared.
        /// </summary>
        private List<ConnectionField> fieldSelection;

        /// <summary>
        /// One entry per downloaded draft, each holding a preview BaseItem under
        /// collisionTestParent; the preview GameObjects are destroyed whenever the session is
        /// purged.
        /// </summary>
        private HashSet<CollisionItem> collisionTestItems;

        /// <summary>
        /// These three point at either the phone or the tablet variant, chosen once in Setup.
        /// </summary>
        private RectTransform activeItemGUIRectT;

        private RectTransform activeItemGUICategoriesContentRectT;

        private RectTransform activeItemGUIItemListContentRectT;

        /// <summary>
        /// Skintone toggle group matching the active figure type, found in ToggleActive; stays null
        /// if no group name matches.
        /// </summary>
        private RectTransform _activeSkintoneToggleGroupT;

        /// <summary>
        /// Target positions for the item panel when fully expanded and when resting half-closed,
        /// chosen per device in Setup.
        /// </summary>
        private RectTransform itemGUIExpandedPositionRectT;

        private RectTransform itemGUIEndPositionRectT;

        /// <summary>
        /// Randomize button (start, end) pair saved when the drawer fully opens, so that
        /// HalfCloseItemPanels can slide it back and restore its panels entry.
        /// </summary>
        private KeyValuePair<Vector3, Vector3> savedRandomizePositions;

        private BaseItem.ItemType activeFieldType;

        private ConnectionField selectedField;

        private GameObject activeLoadingIndicator;

        private GameObject itemLoadingIndicator;

        /// <summary>
        /// Raised while code sets skintone toggles itself, so ChangeSkinColorButtonHandler ignores
        /// the callbacks those changes produce instead of treating them as user picks.
        /// </summary>
        private bool ignoreSkinColorToggle;

        /// <summary>
        /// Keeps FlashEquipItemsRoutine from running twice at once; the hide and move-aside
        /// routines clear it.
        /// </summary>
        private bool flashingItem;

        private void Awake()
        {
            // Replaces any list assigned in the inspector, so belt toggles only ever come from
            // OnChangeField.
            beltToggles = new List<Toggle>();
            collisionTestItems = new HashSet<CollisionItem>();
            itemTypeSelection = new List<BaseItem.ItemType>();
        }

        public void Setup(AvatarBuilderGUI.DeviceType deviceType)
        {
            // On phones, each skintone group loses 25 units of height and the randomize button
            // loses 15, both scaled by ScreenScale.y; with a scale of 2 that is 50 and 30 units.
            if (deviceType == AvatarBuilderGUI.DeviceType.PHONE)
            {
                foreach (RectTransform rt in this.AllSkintonesToggleGroups)
                {
                    Vector2 sizeDelta = rt.sizeDelta;
                    sizeDelta.y -= 25.0f * avatarGUI.ScreenScale.y;
                    rt.sizeDelta = sizeDelta;
                }
                Vector2 rectSizeDelta = randomizeButtonT.sizeDelta;
                rectSizeDelta.y -= 15.0f * avatarGUI.ScreenScale.y;
                randomizeButtonT.sizeDelta = rectSizeDelta;
                // The unused device panel is hidden, and all later code works only through the
                // active* fields set here.
                itemGUIRectT_Tablet.gameObject.SetActive(false);
                activeItemGUIRectT = itemGUIRectT_Phone;
                activeItemGUICategoriesContentRectT = itemGUICategoriesContentRectT_Phone;
                activeItemGUIItemListContentRectT = itemGUIItemListContentRectT_Phone;
                itemGUIExpandedPositionRectT = itemGUIPhoneExpanded;
                itemGUIEndPositionRectT = itemGUIPhoneEnd;
            }
            else
            {
                itemGUIRectT_Phone.gameObject.SetActive(false);
                activeItemGUIRectT = itemGUIRectT_Tablet;
                activeItemGUICategoriesContentRectT = itemGUICategoriesContentRectT_Tablet;
                activeItemGUIItemListContentRectT = itemGUIItemListContentRectT_Tablet;
                itemGUIExpandedPositionRectT = itemGUITabletExpanded;
                itemGUIEndPositionRectT = itemGUITabletEnd;
            }
            // A value of 0 puts the phone list at its horizontal start and the tablet list at its
            // top.
            ResetItemScrollRectNormalizedPositions(0.0f);
        }

        public void FindAvaialbleItemTypes()
        {
            // A category is shown only when three things hold: the avatar has a field for it,
            // storage holds drafts of that type, and at least one draft for this avatar type
            // reports Supported.
            itemTypeSelection.Clear();
            foreach (BaseItem.ItemType type in BaseItem.AllItemTypes)
            {
                List<ConnectionField> fields = Avatar.Active.GetConnectionsForItemType(type);
                if (fields.Count > 0)
                    itemTypeSelection.Add(type);
            }
            foreach (Transform tc in activeItemGUICategoriesContentRectT)
            {
                // Each category child must be named exactly after an ItemType value, because its
                // name is parsed back to the enum.
                BaseItem.ItemType matchedType = Utils.TryParseEnum<BaseItem.ItemType>(tc.gameObject.name);
                bool isAvailable = itemTypeSelection.Contains(matchedType) &&
                    ItemStorage.GetCountForDraftType(matchedType) > 0 &&
                    ItemStorage.GetAllDraftsWithType(matchedType, Avatar.Active.AvatarType, true)
                    .Any(d => d.Supported);
                tc.gameObject.SetActive(isAvailable);
            }
        }

        /// <summary>
        /// Resets all category state: no open type, no field, downloads stopped and session objects
        /// destroyed. It also stops every coroutine started by this behaviour, including running
        /// slides and flashes.
        /// </summary>
        public void Clear(bool clearSelection = true)
        {
            activeFieldType = BaseItem.ItemType.Undefined;
            selectedField = null;
            itemTypeSelection.Clear();
            DestroyItemLoadingIndicator();
            ClearItemCategorySession();
            StopAllCoroutines();
            // Switches off any category toggle still on, so reopening starts with none selected.
            foreach (Transform t in activeItemGUICategoriesContentRectT)
            {
                Toggle toggle = t.GetComponent<Toggle>();
                if (toggle.isOn)
                {
                    toggle.Set(false);
                }
            }
            // Objects passed to Destroy above are only removed at the end of the frame, so this
            // unload may not yet see them as unused.
            Resources.UnloadUnusedAssets();
        }

        /// <summary>
        /// Stop and clear data created during the current item category GUI view, ex. for pointerexit on a Button
        /// and immediate destruction of the button and therefor the IPointerExitHandler
        /// </summary>
        private void ClearItemCategorySession()
        {
            // Stops pending downloads so their callbacks no longer add belt items to a session
            // that is being torn down.
            RequestOperator.Instance.StopDownloads();
            DestroyAllFieldButtons(); // to loose event tiggers, copy of the code in OnChanged...
            if (fieldSelection != null)
                fieldSelection.Clear();
            foreach (CollisionItem ci in collisionTestItems)
                Destroy(ci.bi.gameObject);
            collisionTestItems.Clear();
            allTypedDrafts.Clear();
            foreach (Toggle t in beltToggles)
                Destroy(t.gameObject);
            beltToggles.Clear();
        }

        /// <summary>
        /// Fades the whole item GUI out over panelFadeDuration along the camera tween curve, then
        /// snaps every panel in panels back to its start position. With a duration of 0.4 and 0.2
        /// seconds elapsed, elapsedRange is 0.5 and alpha is 1 minus curve(0.5). The loop ends on
        /// the frame where elapsedRange reaches 1, so the last alpha uses curve(1). Alpha stays at
        /// that final value until ShowItemGUIWindows or MoveAsideItemGUIWindows sets it back to 1.
        /// </summary>
        public IEnumerator HideItemGUIWindows()
        {
            float elapsed = 0.0f;
            float elapsedRange = 0.0f;
            while (elapsedRange < 1.0f)
            {
                elapsedRange = Mathf.Clamp01(elapsed / panelFadeDuration);
                float elapsedCurved = avatarCamera.tweenCurve.Evaluate(elapsedRange);
                // Abs keeps alpha non-negative if the curve overshoots 1.
                float fade = Mathf.Abs(1.0f - elapsedCurved);
                CanvasGroup cg = itemGUIRootRectT.GetComponent<CanvasGroup>();
                cg.alpha = fade;

                elapsed += Time.deltaTime;
                yield return null;
            }
            foreach (KeyValuePair<RectTransform, KeyValuePair<Vector3, Vector3>> panelPair in panels)
                panelPair.Key.position = panelPair.Value.Key;
            flashingItem = false;
        }

        /// <summary>
        /// Instant form of the hide: it restores full alpha and snaps the panels to their start
        /// positions without fading.
        /// </summary>
        public void MoveAsideItemGUIWindows()
        {
            CanvasGroup cg = itemGUIRootRectT.GetComponent<CanvasGroup>();
            cg.alpha = 1.0f;

            foreach (KeyValuePair<RectTransform, KeyValuePair<Vector3, Vector3>> panelPair in panels)
                panelPair.Key.position = panelPair.Value.Key;
            flashingItem = false;
        }

        public void ToggleActive(bool value)
        {
            if (value)
            {
                FindAvaialbleItemTypes();
                // find skintone toggle and toggle it
                Avatar activeAvatar = Avatar.Active;
                // A group matches when the second '_'-separated part of its name equals the figure
                // type name, such as X_Minidoll for Minidoll. SingleOrDefault throws if more than
                // one group matches, and a name without '_' throws on the index.
                _activeSkintoneToggleGroupT = AllSkintonesToggleGroups.SingleOrDefault(
                    d => d.gameObject.name.Split('_')[1].Equals(activeAvatar.Outfit.FigureType.ToString()));
                if (_activeSkintoneToggleGroupT != null)
                {
                    foreach (Transform t in _activeSkintoneToggleGroupT)
                    {
                        // A toggle is switched on only when its name ends with the current skin
                        // material number; the flag is raised around each assignment so the skin
                        // handler skips it.
                        ignoreSkinColorToggle = true;
                        t.GetComponent<Toggle>().isOn = t.gameObject.name.EndsWith(activeAvatar.CurrentSkinMat.ToString());
                        ignoreSkinColorToggle = false;
                    }
                }
            }
            else
            {
                Clear();
            }
            // Enabling or disabling the behaviour follows the requested state after the set-up or
            // clear-down has run.
            enabled = value;
        }

        /// <summary>
        /// Fills the (allTyped) CollisionItems list with CollisionItems, by creating ItemDrafts and Items from them and checking colisions
        /// </summary>
        private void OnChangeField(ConnectionField cf)
        {
            // Rebuilds the belt for one connection field. It purges the previous previews and
            // toggles, filters drafts of activeFieldType to those valid for cf, and schedules
            // their downloads. Each completed draft becomes a preview item connected to the field
            // and a belt toggle. The callbacks read selectedField when they run, not the cf
            // argument.
            selectedField = cf;

            // purge old session data
            foreach (CollisionItem ci in collisionTestItems)
                Destroy(ci.bi.gameObject);
            collisionTestItems.Clear();
            allTypedDrafts.Clear();
            foreach (Toggle t in beltToggles)
                Destroy(t.gameObject);
            beltToggles.Clear();

            DestroyItemLoadingIndicator();
            // create new session
            Avatar avatar = Avatar.Active;
            allTypedDrafts = ItemStorage.GetAllDraftsWithType(activeFieldType, avatar.Outfit.FigureType, false);
            allTypedDrafts = allTypedDrafts.Where(draft =>
            {
                return draft.IsValidForConnection(selectedField);
            }).ToList();

            // The loading indicator sits in the item list and is moved to the end after each new
            // toggle, so it always trails the loaded items.
            itemLoadingIndicator = Instantiate(itemLoadingIndicatorPrefab);
            itemLoadingIndicator.transform.SetParent(activeItemGUIItemListContentRectT, false);

            // Read before scheduling, so the equipped item's draft can be re-prioritised at the
            // end of this method.
            BaseItem equippedBaseItem = avatar.GetFirstItemForItemType(activeFieldType);

            RequestOperator.Instance.ScheduleMany(allTypedDrafts, (status, entity) =>
            {
                if (status == EntityStatus.Complete)
                {
                    ItemDraft draft = entity as ItemDraft;
                    BaseItem item = avatar.InitCreateItem(draft);
                    item.transform.SetParent(collisionTestParent.transform, false);

                    // The preview is connected to the field as it would be when equipped, so later
                    // collision tests see it in its real pose.
                    avatar.SetupAndConnectBaseItem(selectedField, item, true);
                    collisionTestItems.Add(item.CollisionItem);

                    // create toggle
                    GameObject toggleGO = Instantiate(beltItemPrefab);
                    Image thumb = toggleGO.transform.Find("Background/Active/ItemImage").GetComponent<Image>();
                    thumb.sprite = draft.Thumbnail.Texture.CreateSpriteFromTexture();
                    Toggle toggle = toggleGO.GetComponent<Toggle>();
                    beltToggles.Add(toggle);
                    toggleGO.transform.SetParent(activeItemGUIItemListContentRectT, false);
                    toggle.group = activeItemGUIItemListContentRectT.GetComponent<ToggleGroup>();

                    // product some events 
                    BeltItemEventHelper helper = toggle.gameObject.AddComponent<BeltItemEventHelper>();
                    helper.itemGUI = this;
                    helper.ci = item.CollisionItem;

                    // The toggle of the item already on the field starts switched on and is moved
                    // to the front of the belt.
                    BaseItem firstChildItem = selectedField.GetFirstChildItem();
                    if (firstChildItem != null && item.draft == selectedField.GetFirstChildItem().draft)
                    {
                        toggle.isOn = true;
                        toggleGO.transform.SetAsFirstSibling();
                    }
                    itemLoadingIndicator.transform.SetAsLastSibling();
                }
                else if (!entity.IsCancelled() && AvatarBuilder.AppState == AvatarBuilder.AvatarBuilderState.ITEM_EDITTING)
                {
                    Action interfaceLockHandler = avatarGUI.LockAndHandler(false, true);
                    popupGUI.ShowPopUpPanel(INTERNET_LOSS_ITEM_CATEGORY, false, interfaceLockHandler);
                    LEGOLogger.LogWarning("Item name '{0}' failed", (entity as ItemDraft).itemName);
                }
            }, 2, (allStatus) =>
            {
                // The final callback removes the indicator once all downloads end, unless the
                // batch was cancelled; a cancelling path such as OnChangeField or
                // ClearItemCategorySession destroys the indicator itself.
                if (allStatus != EntityStatus.Cancelled)
                    DestroyItemLoadingIndicator();
            }, false);

            if (equippedBaseItem != null)
            {
                RequestOperator.Instance.SetPriority(equippedBaseItem.draft, 1);
            }
        }

        /// <summary>
        /// Destroy an existing itemloadingindicator, if its not set to null, not destroyed
        /// </summary>
        private void DestroyItemLoadingIndicator()
        {
            // The field is not set to null afterwards, so later calls test the same reference
            // again.
            if (itemLoadingIndicator != null)
                Destroy(itemLoadingIndicator);
        }

        /// <summary>
        /// Returns the belt toggle that is on, or NULL if none is
        /// </summary>
        private Toggle HasToggledItem()
        {
            foreach (Toggle t in beltToggles)
            {
                if (t.isOn)
                    return t;
            }
            return null;
        }

        /// <summary>
        /// Expects ci.collidingItems to be filled by a collision test. A swap is allowed only if
        /// every colliding item hangs off the same parent item and has the same field item type as
        /// the candidate; those items are then removed and the candidate is equipped in place of
        /// prevItem. Otherwise the candidate's toggle is switched off, prevItem's toggle is
        /// switched back on, and the blocking items flash.
        /// </summary>
        public void PlaceItem(CollisionItem ci, Toggle toggle)
        {
            Avatar avatar = Avatar.Active;
            BaseItem prevItem = selectedField.GetFirstChildItem();
            if (ci.collidingItems.Count > 0)
            {
                bool validSwap = true;
                foreach (var colliding in ci.collidingItems)
                {
                    if (colliding.bi.baseConnection.GetParentItem() != ci.bi.baseConnection.GetParentItem() ||
                        colliding.bi.baseConnection.FieldItemType != ci.bi.baseConnection.FieldItemType)
                    {
                        validSwap = false;
                        break;
                    }
                }
                if (validSwap)
                {
                    foreach (CollisionItem cci in ci.collidingItems)
                        avatar.RemoveItem(cci.bi);
                    AvatarBuilder.Instance.AvatarAudio.PlayUISound("click");
                    avatar.EquipItem(ci.bi.draft, selectedField, prevItem);
                }
                else
                {
                    if (prevItem != null)
                    {
                        foreach (Toggle belt in beltToggles)
                        {
                            if (belt.GetComponent<BeltItemEventHelper>().ci.bi.draft == prevItem.draft)
                            {
                                belt.isOn = true; // for many item edge cases
                                break;
                            }
                        }
                    }
                    AvatarBuilder.Instance.AvatarAudio.PlayUISound("done_editing");
                    toggle.isOn = false;
                    StartCoroutine(FlashEquipItemsRoutine(ci));
                }
            }
            else // if does not collide we remove old item and add new item
            {
                AvatarBuilder.Instance.AvatarAudio.PlayUISound("click");
                avatar.EquipItem(ci.bi.draft, selectedField, prevItem);
                FindAvaialbleItemTypes();
            }
        }


        /// <summary>
        /// Ignored while the main canvas is not interactable. Switching a toggle on tests it for
        /// collisions and places it. Switching one off removes the equipped item, but only for
        /// types outside the main figure items; for main figure types the toggle is forced back on.
        /// </summary>
        public void BeltItemPointerClickHandler(CollisionItem ci, GameObject toggleGO)
        {
            if (avatarGUI.MainCanvasGroup.interactable == true)
            {
                Toggle toggle = toggleGO.GetComponent<Toggle>();
                Avatar avatar = Avatar.Active;

                BaseItem prevItem = selectedField.GetFirstChildItem();
                if (toggle.isOn)
                {
                    // don't go through collision test for head accessory items because center of base asset of head will
                    // always collide with head accessory
                    if (!Avatar.EssentialItemTypes.Contains(ci.bi.draft.itemType))
                    {
                        avatar.TestItemForCollisions(ci.bi, collisionTestParent.transform);
                    }
                    PlaceItem(ci, toggle);
                }
                else
                {
                    // Linear search of the avatar's main figure item types for the clicked item's
                    // type.
                    IEnumerator<BaseItem.ItemType> mainFigureEnum = avatar.GetMainFigureItems().GetEnumerator();
                    bool foundMainFigurItem = false;
                    while (mainFigureEnum.MoveNext())
                    {
                        if (ci.bi.draft.itemType == mainFigureEnum.Current)
                        {
                            foundMainFigurItem = true;
                            break;
                        }
                    }
                    // for outfit items, all object fields have to have a child! so only the equipped item can be selected
                    if (foundMainFigurItem == false)
                    {
                        // Only deselecting the item actually on the field removes it; switching
                        // off any other toggle changes nothing on the avatar.
                        if (prevItem != null && prevItem.draft == ci.bi.draft)
                        {
                            avatar.RemoveItem(prevItem);
                            FindAvaialbleItemTypes();
                            if (activeFieldType == BaseItem.ItemType.HandAccessory)
                            {
                                // unholster weapons and hand acessories when deselecting
                                avatar.SkinnedAnimationPlayer.ReturnToIdleAnimation();
                            }
                        }
                    }
                    else
                    {
                        toggle.isOn = true;
                    }
                }
            }
        }

        /// <summary>
        /// Flashes the equipped counterparts of every colliding item three times: 0.1 s on the
        /// flash material and 0.1 s on the original, about 0.6 s in all. Each renderer's enabled
        /// state is then restored. Colliding items with no equipped counterpart are logged and
        /// skipped.
        /// </summary>
        private IEnumerator FlashEquipItemsRoutine(CollisionItem ci)
        {
            if (flashingItem == false)
            {
                flashingItem = true;
                Dictionary<Renderer, FlashingItemEntry> matMap = new Dictionary<Renderer, FlashingItemEntry>();
                foreach (CollisionItem collidingItem in ci.collidingItems)
                {
                    EquippedItem ei = Avatar.Active.GetEquippedItem(collidingItem.bi);
                    if (ei != null)
                    {
                        Renderer[] renderers = ei.GetComponentsInChildren<Renderer>();
                        foreach (Renderer renderer in renderers)
                        {
                            // Only mesh renderers record their real enabled state; other renderers
                            // are stored as active and are therefore enabled when the flash ends.
                            bool active = true;
                            Material targetMat = new Material(CollidingItemMaterial);
                            if (renderer is MeshRenderer)
                            {
                                active = renderer.enabled;
                                // hide decoration item if its default color
                                if (renderer.gameObject.name.StartsWith("Decoration"))
                                {
                                    if (renderer.material.mainTexture != null)
                                        targetMat.mainTexture = renderer.material.mainTexture;
                                    else
                                        renderer.enabled = false;
                                }
                            }
                            // Reading renderer.material gives the per-renderer material, which is
                            // what the off phase and the end of the routine put back.
                            matMap[renderer] = new FlashingItemEntry { targetMat = targetMat, startMat = renderer.material, wasActive = active };
                        }
                    }
                    else
                    {
                        LEGOLogger.LogWarning("Could not resolve corresponding equipped item for base item -> {0}", collidingItem.bi.draft.itemName);
                    }
                }
                float flashCount = 3;
                float flashDuration = 0.1f;
                for (int i = 0; i < flashCount; i++)
                {
                    foreach (KeyValuePair<Renderer, FlashingItemEntry> entry in matMap)
                        entry.Key.material = entry.Value.targetMat;
                    yield return new WaitForSeconds(flashDuration);
                    foreach (KeyValuePair<Renderer, FlashingItemEntry> entry in matMap)
                        entry.Key.material = entry.Value.startMat;
                    yield return new WaitForSeconds(flashDuration);
                }
                foreach (KeyValuePair<Renderer, FlashingItemEntry> entry in matMap)
                    entry.Key.enabled = entry.Value.wasActive;
                flashingItem = false;
            }
        }

        /// <summary>
        /// Shows the item GUI at full alpha and rebuilds panels for this device and figure type.
        /// Minidolls move the skintone group and the randomize button, other figures only the
        /// randomize button, and the item panel always moves. Every panel then slides from start to
        /// end over panelSlideDuration. The lists scroll along with it: at elapsedRange 0.5 both
        /// lists get the value 0.5, reaching phone start and tablet top at the end.
        /// </summary>
        public IEnumerator ShowItemGUIWindows()
        {
            itemGUIRootRectT.GetComponent<CanvasGroup>().alpha = 1.0f;

            float elapsed = 0.0f;
            float elapsedRange = 0.0f;
            panels = new Dictionary<RectTransform, KeyValuePair<Vector3, Vector3>>();
            if (AvatarBuilderGUI.Device == AvatarBuilderGUI.DeviceType.PHONE)
            {
                if (Avatar.Active.Outfit.FigureType == AvatarType.Minidoll)
                {
                    // The minidoll branches need _activeSkintoneToggleGroupT to be set by
                    // ToggleActive, since a null dictionary key throws.
                    panels[this._activeSkintoneToggleGroupT] = new KeyValuePair<Vector3, Vector3>(
                    skinColorLocatorStart.position,
                    skinColorLocatorEnd.position);

                    panels[randomizeButtonT] = new KeyValuePair<Vector3, Vector3>(
                    randomizeLocatorPhoneMinidollStart.position,
                    randomizeLocatorPhoneMinidollEnd.position);
                }
                else
                {
                    panels[this.randomizeButtonT] = new KeyValuePair<Vector3, Vector3>(
                    randomizeLocatorTabletMinifigureStart.position,
                    randomizeLocatorTabletMinifigureEnd.position);
                }
                panels[activeItemGUIRectT] = new KeyValuePair<Vector3, Vector3>(
                    itemGUIPhoneStart.position,
                    itemGUIPhoneEnd.position);
            }
            else
            {
                if (Avatar.Active.Outfit.FigureType == AvatarType.Minidoll)
                {
                    panels[_activeSkintoneToggleGroupT] = new KeyValuePair<Vector3, Vector3>(
                    skinColorLocatorStart.position,
                    skinColorLocatorEnd.position);

                    panels[randomizeButtonT] = new KeyValuePair<Vector3, Vector3>(
                       randomizeLocatorTabletMinidollStart.position,
                       randomizeLocatorTabletMinidollEnd.position);
                }
                else
                {
                    panels[this.randomizeButtonT] = new KeyValuePair<Vector3, Vector3>(
                     randomizeLocatorTabletMinifigureStart.position,
                     randomizeLocatorTabletMinifigureEnd.position);
                }
                panels[activeItemGUIRectT] = new KeyValuePair<Vector3, Vector3>(
                    itemGUITabletStart.position,
                    itemGUITabletEnd.position);
            }

            while (elapsedRange < 1.0f)
            {
                elapsedRange = Mathf.Clamp01(elapsed / panelSlideDuration);
                float elapsedCurved = avatarCamera.tweenCurve.Evaluate(elapsedRange);
                foreach (KeyValuePair<RectTransform, KeyValuePair<Vector3, Vector3>> panelPair in panels)
                    panelPair.Key.position = Vector3.Lerp(panelPair.Value.Key, panelPair.Value.Value, elapsedCurved);
                ResetItemScrollRectNormalizedPositions(1.0f - elapsedRange);
                elapsed += Time.deltaTime;
                yield return null;
            }
        }

			/// <summary>
			/// Slides the item panel from its end position to the expanded position, and the
			/// randomize button from its end back to its start. The panel's entry then records
			/// expanded as its end, and the button is dropped from panels so the hide routines
			/// leave it alone. OnChangedItemType loads the category only after the slide, and the
			/// interface lock is released last.
			/// </summary>
			private IEnumerator FullOpenItemPanels(Action interfaceLock)
			{
				float elapsed = 0.0f;
    			float elapsedRange = 0.0f;
                // Saved for HalfCloseItemPanels, which restores this exact pair.
                this.savedRandomizePositions = this.panels[randomizeButtonT];
				while (elapsedRange < 1.0f)
				{
					elapsedRange = Mathf.Clamp01(elapsed / panelSlideDuration);
					float elapsedCurved = avatarCamera.tweenCurve.Evaluate(elapsedRange);

                    activeItemGUIRectT.position =
                    Vector3.Lerp(this.panels[activeItemGUIRectT].Value, this.itemGUIExpandedPositionRectT.position, elapsedCurved);

                    this.randomizeButtonT.position =
                    Vector3.Lerp(this.savedRandomizePositions.Value, this.savedRandomizePositions.Key, elapsedCurved);

					elapsed += Time.deltaTime;
					yield return null;
				}
				this.panels[activeItemGUIRectT] = new KeyValuePair<Vector3, Vector3>(
					this.panels[activeItemGUIRectT].Key,
					this.itemGUIExpandedPositionRectT.position);
				this.panels.Remove(this.randomizeButtonT);
				this.OnChangedItemType();
				interfaceLock?.Invoke();
			}

			/// <summary>
			/// Reverses FullOpenItemPanels: the item panel goes from expanded back to its end
			/// position and the randomize button from start to end. Both panels entries are then
			/// restored and the lock is released. It needs savedRandomizePositions from a previous
			/// full open.
			/// </summary>
			private IEnumerator HalfCloseItemPanels(Action interfaceLock)
			{
				float elapsed = 0.0f;
				float elapsedRange = 0.0f;

				while (elapsedRange < 1.0f)
				{
					elapsedRange = Mathf.Clamp01(elapsed / panelSlideDuration);
					float elapsedCurved = avatarCamera.tweenCurve.Evaluate(elapsedRange);

                    activeItemGUIRectT.position =
                    Vector3.Lerp(this.itemGUIExpandedPositionRectT.position, this.itemGUIEndPositionRectT.position, elapsedCurved);

                    this.randomizeButtonT.position =
                        Vector3.Lerp(this.savedRandomizePositions.Key, this.savedRandomizePositions.Value, elapsedCurved);

					elapsed += Time.deltaTime;
					yield return null;
				}
				this.panels[activeItemGUIRectT] = new KeyValuePair<Vector3, Vector3>(
					this.panels[activeItemGUIRectT].Key,
					this.itemGUIEndPositionRectT.position);
                this.panels[randomizeButtonT] = this.savedRandomizePositions;
				interfaceLock?.Invoke();
			}

        /// <summary>
        /// Ignored while the interface is locked. Otherwise it takes a lock whose handler must run
        /// when the triggered work ends. Turning on the first category slides the drawer open;
        /// switching between categories reloads at once. Turning the open category off clears the
        /// session and slides the drawer half-closed.
        /// </summary>
        public void ItemCategoryPointerClickHandler(GameObject toggleGO)
        {
            if (AvatarBuilderGUI.InterfaceLock)
                return;
            
            var interfaceLockHandler = avatarGUI.LockAndHandler(false, true);
            BaseItem.ItemType type = Utils.TryParseEnum<BaseItem.ItemType>(toggleGO.name);
            Toggle toggle = toggleGO.GetComponent<Toggle>();
            if (toggle.isOn)
            {
                AvatarBuilder.Instance.Main.OnTrackCustom("Show Avataritems Group", type.ToString());
                // Undefined means the drawer is half-closed, so only the first category opened
                // triggers the full-open slide, which itself calls OnChangedItemType.
                if (activeFieldType == BaseItem.ItemType.Undefined)
                {
                    this.activeFieldType = type;
                    AvatarBuilder.Instance.AvatarAudio.PlayUISound("open_drawer");
                    StartCoroutine(FullOpenItemPanels(interfaceLockHandler));
                }
                else
                {
                    AvatarBuilder.Instance.AvatarAudio.PlayUISound("press");
                    activeFieldType = type;
                    OnChangedItemType();
                    interfaceLockHandler?.Invoke();
                }

                // Any successful category open sends the tutorial state event with Finish.
                if (EventManager.Instance != null)
                {
                    EventManager.Instance.TriggerEvent(new ChangeStateEvent<ABTutorial.TutorialState>(ABTutorial.TutorialState.Finish));
                }
            }
            else
            {
                AvatarBuilder.Instance.AvatarAudio.PlayUISound("open_drawer");
                this.activeFieldType = BaseItem.ItemType.Undefined;
                ClearItemCategorySession();
                StartCoroutine(HalfCloseItemPanels(interfaceLockHandler));
            }
        }

        /// <summary>
        /// Used For post-item category session (after coroutine) cleaning
        /// but need to give the unity pipeline a few frames (2) to schedule the destruction of buttons, gameobjects, toogles, etc
        /// </summary>
        private IEnumerator WaitAndUnloadUnusedAssets()
	    {
	        // Two frame waits let the deferred Destroy calls finish before the unload is awaited.
	        yield return null; // waits exactly 1 frame (+ calls after)
		yield return null; // waits another 1 frame
		yield return Resources.UnloadUnusedAssets();
	    }

		private void UnloadUnusedAvatarResources() {
		}

		private void DestroyAllFieldButtons()
		{
			// Destroy is deferred, so the children stay under the parent until the end of the
			// frame.
			foreach(Transform t in connectionFieldButtonsParent.transform)
				Destroy (t.gameObject);
		}

		/// <summary>
		/// Only acts while editing items. It stops downloads, removes old field buttons and fetches
		/// the fields for activeFieldType. The first field is selected by default. When there are
		/// several, one button is placed at each field's world position, wired to
		/// OnChangeFieldButtonHandler, and given the on sprite if its field is the selected one.
		/// The selected field is then loaded through OnChangeField.
		/// </summary>
		private void OnChangedItemType()
		{
			if(AvatarBuilder.AppState == AvatarBuilder.AvatarBuilderState.ITEM_EDITTING)
			{
				Resources.UnloadUnusedAssets ();
				RequestOperator.Instance.StopDownloads();
				// the destructor of this button (via ItemCategoryPointerClickHandler) break, because StartCoroutine(WaitAndUnloadUnusedAssets());
				// but the entire method is called anyway because the button is a persitent element
				this.DestroyAllFieldButtons();
				fieldSelection = Avatar.Active.GetConnectionsForItemType (this.activeFieldType);

				if (fieldSelection.Count > 0) {
					this.selectedField = this.fieldSelection [0];
					if (fieldSelection.Count > 1) // multiple connections
					{
						foreach (ConnectionField cf in this.fieldSelection)
						{
							Vector3 cfPos = cf.WorldPosition;
							GameObject connectionFieldButtonGO = GameObject.Instantiate(this.connectionFieldButtonPrefab);
							connectionFieldButtonGO.transform.position = cfPos;
							// cnComp is declared inside the loop, so each click listener captures
							// its own button.
							ConnectionFieldButton cnComp = connectionFieldButtonGO.GetComponent<ConnectionFieldButton>();
							cnComp.targetField = cf;
							cnComp.mainCameraTransform = avatarCamera.transform;
							connectionFieldButtonGO.transform.SetParent(connectionFieldButtonsParent.transform, false);
							connectionFieldButtonGO.GetComponent<Button>().onClick.AddListener(() =>
							{
								OnChangeFieldButtonHandler(cnComp);
							});
						}

						foreach (Transform t in connectionFieldButtonsParent.transform)
						{
							var fieldButtonImage = t.GetComponent<Image>();
							fieldButtonImage.sprite = (t.GetComponent<ConnectionFieldButton>().targetField == this.selectedField) ?
								this.connectionFieldSpriteOn : this.connectionFieldSpriteOff;
						}
					}
				}
				if(this.selectedField != null)
					this.OnChangeField(this.selectedField);
			}
		}

		/// <summary>
		/// Ignored while locked. It records the pick as FieldItemType_ID, rebuilds the belt for the
		/// button's field, and marks only that button with the on sprite.
		/// </summary>
		public void OnChangeFieldButtonHandler(ConnectionFieldButton btn)
		{
			if (!AvatarBuilderGUI.InterfaceLock)
			{
				AvatarBuilder.Instance.Main.OnTrackCustom("Select Connection field", 
				                                          btn.targetField.FieldItemType.ToString() + "_" + btn.targetField.ID);
				AvatarBuilder.Instance.AvatarAudio.PlayUISound("press");
				// shouldn't be needed
				RequestOperator.Instance.StopDownloads (); 
				OnChangeField(btn.targetField);

				foreach (Transform t in connectionFieldButtonsParent.transform)
				{
					var fieldButtonImage = t.GetComponent<Image>();
					fieldButtonImage.sprite = (t.GetComponent<ConnectionFieldButton>().targetField == btn.targetField) ?
						this.connectionFieldSpriteOn : this.connectionFieldSpriteOff;
				}
			}
		}

		/// <summary>
		/// Locks the interface, then loads a random outfit. On success it refreshes categories,
		/// resyncs the skintone toggles, plays an animation on torso and legs, releases the lock
		/// and sends the tutorial Finish event. On failure the popup receives the lock handler. The
		/// skintone loop needs _activeSkintoneToggleGroupT to be non-null.
		/// </summary>
		public void RandomizeOutfitButtonHandler()
		{
			AvatarBuilder.Instance.AvatarAudio.PlayUISound("random_outfit");
			AvatarBuilder.Instance.Main.OnTrackCustom("Random avatar", string.Empty);
			// dont let the user scroll the tabset if all items are reloaded
			var interfaceLockHandler = avatarGUI.LockAndHandler(true, true);
			OutfitProcedures.LoadNewRandomOutfit((status, _) =>
			{
				if (status == EntityStatus.Complete)
				{
					Avatar avatar = Avatar.Active;
					this.FindAvaialbleItemTypes();

					foreach (Transform t in this._activeSkintoneToggleGroupT)
					{
						ignoreSkinColorToggle = true;
						t.GetComponent<Toggle>().isOn = t.gameObject.name.EndsWith(avatar.CurrentSkinMat.ToString());
						ignoreSkinColorToggle = false;
					}
					if (avatar.SkinnedAnimationPlayer != null)
					{
						avatar.SkinnedAnimationPlayer.PlayCustomAnimationType(0, false,
							BaseItem.ItemType.Torso, BaseItem.ItemType.Legs);
					}
					UnloadUnusedAvatarResources();
					interfaceLockHandler?.Invoke();
					if (EventManager.Instance != null)
					{
						EventManager.Instance.TriggerEvent(new ChangeStateEvent<ABTutorial.TutorialState>(ABTutorial.TutorialState.Finish));
					}
				}
				else
				{
					popupGUI.ShowPopUpPanel(INTERNET_LOSS_RANDOMIZING, true, interfaceLockHandler);
				}
			});
		}

		/// <summary>
		/// The category child must be named exactly after the type, or Find returns null and
		/// GetComponent throws.
		/// </summary>
		public void ChangeCategoryToggleState(BaseItem.ItemType type, bool state)
		{
			Toggle t = activeItemGUICategoriesContentRectT.Find(type.ToString()).GetComponent<Toggle>();
			t.isOn = state;
		}

		/// <summary>
		/// A callback raised while ignoreSkinColorToggle is set is skipped and clears the flag.
		/// Otherwise the skin changes only when the interface is unlocked and matID differs from
		/// the current material; picking the current skin, for example 3 while it is already 3,
		/// does nothing.
		/// </summary>
		public void ChangeSkinColorButtonHandler(int matID)
		{
			if (!ignoreSkinColorToggle)
			{
				if (!AvatarBuilderGUI.InterfaceLock && Avatar.Active.CurrentSkinMat != matID)
				{
					AvatarBuilder.Instance.Main.OnTrackCustom("Skintone", matID.ToString());
					AvatarBuilder.Instance.AvatarAudio.PlayUISound("press");
					Avatar.Active.ChangeFigureSkinColor(matID);
					Resources.UnloadUnusedAssets();
					if (EventManager.Instance != null)
					{
						EventManager.Instance.TriggerEvent(new ChangeStateEvent<ABTutorial.TutorialState>(ABTutorial.TutorialState.Finish));
					}
				}
			}
			else
			{
				ignoreSkinColorToggle = false;
			}
		}

		/// <summary>
		/// Moves both lists together from one value: 0 puts the phone list at its horizontal start
		/// and the tablet list at its top (vertical 1), while 1 does the reverse.
		/// </summary>
		public void ResetItemScrollRectNormalizedPositions(float val)
		{
			itemsPhoneScrollRect.horizontalNormalizedPosition = val;
			itemsTabletScrollRect.verticalNormalizedPosition = 1.0f - val;
		}

		/// <summary>
		/// Per-renderer record for FlashEquipItemsRoutine: the flash copy, the material to restore,
		/// and the enabled state to put back afterwards.
		/// </summary>
		private struct FlashingItemEntry
		{
			public Material targetMat;
			public Material startMat;
			public bool wasActive;
		}
	}
}
