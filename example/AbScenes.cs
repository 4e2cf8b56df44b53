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

        public static void Register()
        {
            EnginePlayer.RegisterScene(LEGO.AB.Scenes.SCENE_ENTRY_AB, BuildEntryPointAb);
            EnginePlayer.RegisterScene(LEGO.AB.Scenes.SCENE_AB_MAIN, BuildAvatarBuilderMain);
        }

        static void BuildEntryPointAb()
        {
            if (AvatarBuilder.Instance == null)
            {
                var app = new GameObject("AvatarBuilderApp");
                app.AddComponent<Kept>();
                app.SetActive(false);
                app.AddComponent<EventManager>();
                Add<RequestOperator>(app, "NumberOfQueues", 3, "MaxSimultaneousAssetsInProgress", 5);
                // Its screens are found in AvatarBuilderMain once that loads (SetupDependencies).
                Set(app.AddComponent<AvatarBuilder>(), "decoCutoutMaterial", new Material(Shader.Find("DecoCutout")), "overloadVertexLitShader", Shader.Find("VertexLit"),
                    "blitColorShader", Shader.Find("BlitColor"), "blitDecoShader", Shader.Find("BlitDeco"));
                app.SetActive(true);
            }
            if (UnityEngine.Object.FindObjectOfType<TesterAB>() != null) return;
            var root = new GameObject("TesterAB");
            root.AddComponent<Kept>();
            root.SetActive(false);
            var loading = Child(root, "LoadingScreen");
            loading.SetActive(false);
            Set(root.AddComponent<TesterAB>(), "StatusBarHeight", "0", "NavigationBarHeight", "0", "loadingScreenGo", loading);
            root.SetActive(true);
        }

        static void BuildAvatarBuilderMain()
        {
            Companions[typeof(Selectable)] = new[] { typeof(Image) };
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
            Add<ItemGUI>(itemGo, "avatarGUI", abGui, "avatarCamera", camera, "wardrobeGUI", wardrobe, "popupGUI", popups);
            var topBar = Child(screen, "TopBarText");
            topBar.AddComponent<Text>();
            Add<AvatarBuilderGUI>(ui, "ItemGUI", items, "WardrobeGUI", wardrobe, "PopupGUI", popups, "AvatarCamera", camera,
                "TopBarTextT", topBar.transform, "WardrobeFullRectT", wardrobeGo.transform, "ItemGUIRectT", itemGo.transform);
            var done = Child(screen, "DoneButton");
            Add<Button>(done).onClick.AddListener(abGui.DoneButtonHandler);

            Add<SharedFXManager>(new GameObject("SharedFXManager"));
            var events = new GameObject("EventSystem");
            events.AddComponent<EventSystem>();
            new GameObject("ABPrinter").AddComponent<AbPrinter>();
        }

        // A popup panel with the children its code looks up and its buttons.
        static GameObject Panel(GameObject popups, string name)
        {
            var panel = Child(popups, name);
            Child(panel, "PanelTopBounds");
            Child(panel, "TextTitle").AddComponent<Text>().text = name;
            Child(panel, "OutfitImage").AddComponent<Image>();
            Child(panel, "SharedAvatarImage").AddComponent<RawImage>();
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
            if (list != avatars && list.Length > 0) Console.WriteLine("Wardrobe: " + list);
            avatars = list;
            var popups = AvatarBuilder.Instance ? AvatarBuilder.Instance.PopupGUI : null;
            var shown = popups ? (PopupGUIBase.SpawnedPopup)ActivePopup.GetValue(popups) : null;
            string p = shown?.PanelName ?? "";
            if (p != popup && p.Length > 0) Console.WriteLine("Popup: " + p);
            popup = p;
        }

        static readonly System.Reflection.FieldInfo ActivePopup = typeof(PopupGUIBase).GetField("_activePopup", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
    }
}
