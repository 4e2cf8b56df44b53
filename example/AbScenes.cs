// The start's builders for the avatar builder's scenes: EntryPoint_AB (TesterAB's IMGUI screen with
// its loading screen, and the builder singleton with the event manager and request operator that
// ABManager needs as TesterAB starts; these objects are kept across scene loads, as the app keeps
// them, so a later load of EntryPoint_AB finds them) and AvatarBuilderMain (the objects
// AvatarBuilder finds by name, the builder's screens with the references, prefabs and named
// children their code looks up). The rest is filled as an empty scene entry gives it
// (SceneWiring); art is blank. A printer reports the wardrobe's avatars and the popups shown.
using System;
using System.Linq;
using LEGO;
using LEGO.AB;
using LEGO.AB.Model;
using LEGO.AB.UI;
using LEGO.Base;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using static Example.Program;
using static Example.SceneWiring;

namespace Example
{
    public static class AbScenes
    {
        // The popup panels the builder's code opens by name.
        static readonly string[] Popups =
        {
            ItemGUI.INTERNET_LOSS_RANDOMIZING, ItemGUI.INTERNET_LOSS_ITEM_CATEGORY, AvatarBuilderGUI.INTERNET_LOSS_FINISHED_EDIT,
            WardrobeGUI.INTERNET_LOSS_WARDROBE_OUTFIT, WardrobeGUI.INTERNET_LOSS_NEW_AVATAR, WardrobeGUI.INTERNET_LOSS_SET_PROFILE_AVATAR,
            WardrobeGUI.INTERNET_LOSS_DELETE_AVATAR, WardrobeGUI.MAX_AVATARS, WardrobeGUI.DELETE_AVATAR, WardrobeGUI.SHARE_AVATAR
        };

        // The tester's EnableABTutorial as its scene sets it (the start's --tutorial).
        public static bool Tutorial;

        public static void Register()
        {
            EnginePlayer.RegisterScene(LEGO.AB.Scenes.SCENE_ENTRY_AB, BuildEntryPointAb);
            EnginePlayer.RegisterScene(LEGO.AB.Scenes.SCENE_AB_MAIN, BuildAvatarBuilderMain);
            EnginePlayer.RegisterScene(StaticAvatarMaker, BuildStaticAvatarMaker);
        }

        // The static avatar maker's scene: the builder singleton with its event manager and request
        // operator, and StaticAvatarMakerMain holding it, the avatar prefab and, as its outfit XML,
        // the data folder's OfflineFiles/Text/StaticAvatarMaker/Outfit.xml (C builds it).
        public const string StaticAvatarMaker = "StaticAvatarMaker";

        static void BuildStaticAvatarMaker()
        {
            var app = new GameObject("AvatarBuilder");
            app.SetActive(false);
            var builder = AddAvatarBuilder(app);
            app.SetActive(true);
            string outfit = System.IO.Path.Combine(Application.dataPath, "OfflineFiles", "Text", "StaticAvatarMaker", "Outfit.xml");
            Set(new GameObject("StaticAvatarMaker").AddComponent<LEGO.AvatarBuilding.StaticAvatarMakerMain>(), "AB", builder,
                "_outfitXML", System.IO.File.Exists(outfit) ? System.IO.File.ReadAllText(outfit) : "", "_userAvatarPrefab", Prefab("UserAvatar", UserAvatar));
            new GameObject("ABPrinter").AddComponent<AbPrinter>();
        }

        static void BuildEntryPointAb()
        {
            if (AvatarBuilder.Instance == null)
            {
                var app = new GameObject("AvatarBuilderApp");
                app.AddComponent<Kept>();
                app.SetActive(false);
                // Its screens are found in AvatarBuilderMain once that loads (SetupDependencies).
                AddAvatarBuilder(app);
                app.SetActive(true);
            }
            if (UnityEngine.Object.FindObjectOfType<TesterAB>() != null) return;
            var root = new GameObject("TesterAB");
            root.AddComponent<Kept>();
            root.SetActive(false);
            var loading = Child(root, "LoadingScreen");
            loading.SetActive(false);
            Set(root.AddComponent<TesterAB>(), "StatusBarHeight", "0", "NavigationBarHeight", "0", "loadingScreenGo", loading, "EnableABTutorial", Tutorial);
            root.SetActive(true);
        }

        // The builder singleton's components: the event manager, the request operator and the
        // builder with its shaders (the object is inactive, or under an inactive one, until set).
        internal static AvatarBuilder AddAvatarBuilder(GameObject app)
        {
            app.AddComponent<EventManager>();
            Add<RequestOperator>(app, "NumberOfQueues", 3, "MaxSimultaneousAssetsInProgress", 5);
            var builder = app.AddComponent<AvatarBuilder>();
            Set(builder, "decoCutoutMaterial", new Material(Shader.Find("DecoCutout")), "overloadVertexLitShader", Shader.Find("VertexLit"),
                "blitColorShader", Shader.Find("BlitColor"), "blitDecoShader", Shader.Find("BlitDeco"));
            return builder;
        }

        static void BuildAvatarBuilderMain()
        {
            var ui = new GameObject("UI", typeof(RectTransform));
            ui.AddComponent<Canvas>();
            var screen = Child(ui, "ScreenSpaceUI");
            var wardrobeGo = Child(screen, "WardrobeFullRect");
            wardrobeGo.AddComponent<CanvasGroup>();
            var itemGo = Child(screen, "ItemGUI");
            var popupsCanvas = Child(ui, "PopUpsCanvas");
            var popupsGo = Child(popupsCanvas, "Popups");
            popupsGo.AddComponent<CanvasGroup>();
            Child(popupsGo, "ScreenDim").AddComponent<RawImage>();
            var panels = Popups.Select(p => Panel(popupsGo, p)).ToArray();

            var cameraGo = new GameObject("MainCamera");
            cameraGo.AddComponent<Camera>();
            Child(cameraGo, "Light").AddComponent<Light>();
            var audioGo = new GameObject("AvatarAudio");
            var source = audioGo.AddComponent<AudioSource>();
            Add<AvatarAudio>(audioGo, "interactionSource", source);
            var snapshotGo = new GameObject("SnapshotCamera");
            snapshotGo.AddComponent<Camera>();
            Add<SnapshotCamera>(snapshotGo);

            var abGui = ui.AddComponent<AvatarBuilderGUI>();
            var wardrobe = wardrobeGo.AddComponent<WardrobeGUI>();
            var items = itemGo.AddComponent<ItemGUI>();
            var popups = popupsGo.AddComponent<ABPopupGUI>();
            var camera = cameraGo.AddComponent<AvatarCamera>();

            Add<ABPopupGUI>(popupsGo, "AllPopupPanels", panels, "PopupsCanvasGroup", popupsGo.GetComponent<CanvasGroup>(), "PanelTweenDuration", 0.3f,
                "TargetDimAlpha", 0.6f, "DimDuration", 0.2f);
            Add<AvatarCamera>(cameraGo, "avatarGUI", abGui, "wardrobeGUI", wardrobe, "mainCamera", cameraGo.GetComponent<Camera>(),
                "wardrobeRectT", wardrobeGo.transform, "itemGUIRectT", itemGo.transform);
            Add<WardrobeGUI>(wardrobeGo, "ItemGUI", items, "AvatarGUI", abGui, "PopupGUI", popups, "AvatarCamera", camera, "AvatarCountLimit", 10,
                "AvatarXOffset", 0.2f, "PostDeleteAvatarTweenDuration", 0.3f, "WardrobeFullRect", wardrobeGo.transform,
                "AvatarPickerPrefab", Prefab("AvatarPicker", go => { go.layer = LayerMask.NameToLayer("AvatarPicker"); go.AddComponent<BoxCollider>(); }),
                "OutfitBackgroundPrefab", Prefab("OutfitBackground", OutfitBackground),
                "UserAvatarPrefab", Prefab("UserAvatar", UserAvatar),
                "OutfitPlaneActiveMats", new[] { new Material((Shader)null), new Material((Shader)null) });
            ItemPanels(itemGo, items);
            Add<ItemGUI>(itemGo, "avatarGUI", abGui, "avatarCamera", camera, "wardrobeGUI", wardrobe, "popupGUI", popups);
            var topBar = Child(screen, "TopBarText");
            topBar.AddComponent<Text>();
            Add<AvatarBuilderGUI>(ui, "ItemGUI", items, "WardrobeGUI", wardrobe, "PopupGUI", popups, "AvatarCamera", camera,
                "TopBarTextT", topBar.transform, "WardrobeFullRectT", wardrobeGo.transform, "ItemGUIRectT", itemGo.transform);
            // Where a finger drags the wardrobe: the whole screen.
            var scrollArea = (RectTransform)Child(wardrobeGo, "ScrollArea").transform;
            scrollArea.position = new Vector3(Screen.width / 2f, Screen.height / 2f, 0f);
            scrollArea.sizeDelta = new Vector2(Screen.width, Screen.height);
            Set(wardrobe, "WardrobeScrollAreaRect", scrollArea);
            // The wardrobe's button for a new random minifigure.
            Add<Button>(Child(wardrobeGo, "NewMinifigureButton")).onClick.AddListener(() => wardrobe.CreateNewRandomOutfit("Minifigure"));
            var done = Child(screen, "DoneButton");
            Add<Button>(done).onClick.AddListener(abGui.DoneButtonHandler);

            // The tutorial's canvas: its arrows follow position constraints with one source each.
            var tutorial = Add<ABTutorial>(Child(ui, "Tutorial"));
            foreach (var constraint in tutorial.GetComponentsInChildren<UnityEngine.Animations.PositionConstraint>(true))
                constraint.AddSource(new UnityEngine.Animations.ConstraintSource());

            Add<SharedFXManager>(new GameObject("SharedFXManager"));
            var events = new GameObject("EventSystem");
            events.AddComponent<EventSystem>();
            new GameObject("ABPrinter").AddComponent<AbPrinter>();
        }

        // The item editor's panels (phone layout, as the screen is portrait): a category toggle
        // per item type, the belt's list, the skin tones and the randomize button, wired to
        // ItemGUI's handlers as the scene's listeners are; the belt items and field buttons are
        // prefabs it instantiates. Categories/TYPE, Items/BeltItem(Clone)#N, SkinTones_Minifigure/
        // SkinTone_ID and RandomizeButton are the paths to press.
        static void ItemPanels(GameObject itemGo, ItemGUI items)
        {
            itemGo.AddComponent<CanvasGroup>();
            var phone = Child(itemGo, "ItemGUIPhone");
            var categories = Child(phone, "Categories");
            var categoryGroup = categories.AddComponent<ToggleGroup>();
            foreach (var type in BaseItem.AllItemTypes.Where(t => t != BaseItem.ItemType.Undefined))
            {
                var category = Child(categories, type.ToString());
                Add<Toggle>(category).group = categoryGroup;
                category.AddComponent<ItemCategoryEventHelper>().itemGUI = items;
            }
            var list = Child(phone, "Items");
            list.AddComponent<ToggleGroup>();
            var skins = Child(itemGo, "SkinTones_Minifigure");
            var skinGroup = skins.AddComponent<ToggleGroup>();
            foreach (int id in new[] { 18, 283, 24 })
            {
                var tone = Add<Toggle>(Child(skins, "SkinTone_" + id));
                tone.group = skinGroup;
                tone.onValueChanged.AddListener(_ => items.ChangeSkinColorButtonHandler(id));
            }
            var randomize = Child(itemGo, "RandomizeButton");
            Add<Button>(randomize).onClick.AddListener(items.RandomizeOutfitButtonHandler);
            Set(items, "itemGUIRootRectT", itemGo.transform, "itemGUIRectT_Phone", phone.transform, "itemGUICategoriesContentRectT_Phone", categories.transform,
                "itemGUIItemListContentRectT_Phone", list.transform, "AllSkintonesToggleGroups", new[] { (RectTransform)skins.transform },
                "randomizeButtonT", randomize.transform, "panelSlideDuration", 0.3f, "panelFadeDuration", 0.2f,
                "beltItemPrefab", Prefab("BeltItem", go => { Add<Toggle>(go); Child(Child(Child(go, "Background"), "Active"), "ItemImage").AddComponent<Image>(); }),
                "connectionFieldButtonPrefab", Prefab("ConnectionFieldButton", go => { Add<Button>(go); go.AddComponent<ConnectionFieldButton>(); }));
        }

        // A popup panel with the children its code looks up and its buttons.
        static GameObject Panel(GameObject popups, string name)
        {
            var panel = Child(popups, name);
            Child(panel, "PanelTopBounds");
            Child(panel, "TextTitle").AddComponent<Text>().text = name;
            Child(panel, "OutfitImage").AddComponent<Image>();
            Child(panel, "SharedAvatarImage").AddComponent<RawImage>();
            // its buttons: the first action (cancel, OK) and the second (confirm, share)
            Add<Button>(Child(panel, "FirstButton")).onClick.AddListener(() => popups.GetComponent<ABPopupGUI>().FirstActionHandler(true));
            Add<Button>(Child(panel, "SecondButton")).onClick.AddListener(() => popups.GetComponent<ABPopupGUI>().SecondActionHandler(true));
            return panel;
        }

        static void OutfitBackground(GameObject go)
        {
            Child(go, "OutfitPlane").AddComponent<MeshRenderer>();
            var frame = Child(go, "OutfitPlaneFrame");
            frame.AddComponent<MeshRenderer>();
            Child(frame, "Clips");
            var buttons = Child(go, "OutfitButtons");
            var toggle = Child(buttons, "SetActiveOutfitToggle");
            Add<Toggle>(toggle);
            toggle.AddComponent<FlashRedOutfitActiveToggle>();
            var delete = Child(buttons, "DeleteOutfitButton");
            Add<Button>(delete);
            Child(delete, "DeleteOutfitButtonIndicator");
            var share = Child(buttons, "ShareAvatarButton");
            Add<Button>(share);
            Child(share, "ShareAvatarText").AddComponent<Text>();
            Add<Button>(Child(buttons, "EditOutfitButton"));
        }

        static void UserAvatar(GameObject go)
        {
            go.AddComponent<ConnectionField>();
            Child(Child(go, "OutfitThumbnail"), "Image").AddComponent<RawImage>();
            Child(go, "OutfitLoadingIndicator");
        }
    }

    // What the entry scene's kept objects carry: kept across scene loads from their Awake on.
    class Kept : MonoBehaviour
    {
        void Awake() => DontDestroyOnLoad(gameObject);
    }

    // Prints what a run of the builder is checked by, as it changes: the avatars the wardrobe
    // lists (outfit name, figure type, the active and the profile one) and the popup shown.
    class AbPrinter : MonoBehaviour
    {
        string avatars = "", popup = "";

        void LateUpdate()
        {
            var all = FindObjectsOfType<LEGO.AB.Model.Avatar>().Where(a => a.Outfit != null).OrderBy(a => a.transform.position.x);
            string list = string.Join(" | ", all.Select(a => $"{a.Outfit.Name} ({a.Outfit.FigureType})" +
                (a == LEGO.AB.Model.Avatar.Active ? " active" : "") + (a == LEGO.AB.Model.Avatar.Profile ? " profile" : "")));
            Report(ref avatars, "Wardrobe", list);
            Report(ref popup, "Popup", DbixScenes.ShownPopup(AvatarBuilder.Instance ? AvatarBuilder.Instance.PopupGUI : null)?.PanelName ?? "");
            Report(ref outfit, "Outfit", Describe(LEGO.AB.Model.Avatar.Active));
            // A rig left on its own in the scene (the static maker's) and what is equipped on it.
            Report(ref rigs, "Rig", string.Join(" | ", FindObjectsOfType<Transform>().Where(t => t.parent == null && t.name.StartsWith("AnimatedAvatar"))
                .Select(t => t.name + ": " + string.Join(", ", t.GetComponentsInChildren<EquippedItem>().Select(e => e.name)))));
            var tutorial = FindObjectOfType<ABTutorial>();
            Report(ref tutorialState, "Tutorial", tutorial ? TutorialState.GetValue(tutorial).ToString() : "");
            var tester = FindObjectOfType<TesterAB>();
            Report(ref testerTutorial, "Tester", tester ? "EnableABTutorial " + tester.EnableABTutorial : "");
            var gui = AvatarBuilder.Instance ? AvatarBuilder.Instance.AvatarBuilderGUI : null;
            Transform phone = gui ? gui.ItemGUI.transform.Find("ItemGUIPhone") : null;
            Report(ref categories, "Categories", phone == null || AvatarBuilder.AppState != AvatarBuilder.AvatarBuilderState.ITEM_EDITTING ? "" : string.Join(", ",
                phone.Find("Categories").Cast<Transform>().Where(t => t.gameObject.activeSelf).Select(t => t.name + (t.GetComponent<Toggle>().isOn ? " (on)" : ""))));
            Report(ref belt, "Belt", phone == null ? "" : string.Join(" | ", phone.Find("Items").GetComponentsInChildren<BeltItemEventHelper>()
                .Select(b => b.ci.bi.draft.itemName + (b.GetComponent<Toggle>().isOn ? " (on)" : ""))));
        }

        string outfit = "", rigs = "", categories = "", belt = "", tutorialState = "", testerTutorial = "";

        static readonly System.Reflection.FieldInfo TutorialState = typeof(ABTutorial).GetField("_tutorialState", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);

        // The active avatar's outfit: its items as they hang on each other, its skin, and whether
        // its rig is built.
        static string Describe(LEGO.AB.Model.Avatar a) => a == null || a.ItemTree == null || a.ItemTree.Value == null ? "" :
            $"{a.Outfit?.Name}: {Items(a.ItemTree)}, skin {a.CurrentSkinMat}" + (a.AnimatedGO ? ", rig " + a.AnimatedGO.name : "");

        static string Items(Node<BaseItem> node) => node.Value.draft.itemName +
            (node.Children.Count() > 0 ? " [" + string.Join(", ", node.Children.Select(Items)) + "]" : "");
    }
}
