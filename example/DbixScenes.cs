// The start's builders for the instructions viewer's scenes: EntryPoint_JAWS (the offline tester and
// its app settings with the viewer's prefabs), DBIXMain (the viewer's UI, step camera, input and bag)
// and DBIX_CYP (the choose-your-path screen). What the code looks up is set by name, the rest as an
// empty scene entry gives it (SceneWiring); art is blank.
using System;
using System.Collections.Generic;
using System.Linq;
using LEGO.Base;
using LEGO.Base.Assets;
using LEGO.DBIX;
using LEGO.DBIX.Model;
using LEGO.DBIX.UI;
using LEGO.DBIX.UI.EOP;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using static Example.SceneWiring;

namespace Example
{
    /// <summary>
    /// Builds the instructions viewer's scenes from code and registers each builder under its scene
    /// name, after filling the SceneWiring tables keyed by component type, by field name and by
    /// asset type. Settings creates one DBIXAppSettings on first use and caches it in a static
    /// field, so both testers and every later call share the same object and prefabs. PrintSteps
    /// keeps its own static state between calls. It hooks OnPostStep on each new BiPlayer it meets,
    /// prints the queued steps on its next call, and prints the SKU, bag, card, menu and popup
    /// lines only when they change. ShownPopup and the reflected FieldInfos read state that the
    /// viewer's classes keep in private fields.
    /// </summary>
    public static class DbixScenes
    {
        /// <summary>
        /// Null until Settings first runs; from then on every caller gets this one instance.
        /// </summary>
        static DBIXAppSettings settings;

        public static void Register()
        {
            // Each entry pairs a component type with the component types listed beside it, for
            // example a Selectable with an Image. Assigning through the indexer means a second
            // Register sets the same keys again.
            Companions[typeof(Selectable)] = new[] { typeof(Image) };
            Companions[typeof(DBIXImageController)] = new[] { typeof(Image), typeof(BoxCollider2D) };
            Companions[typeof(TrashcanController)] = new[] { typeof(Image) };
            Companions[typeof(ScrollViewController)] = new[] { typeof(ScrollRect) };
            Companions[typeof(ScrollViewContentsAnimator)] = new[] { typeof(HorizontalLayoutGroup) };
            Companions[typeof(ScrollViewContentsDeleteProgress)] = new[] { typeof(HorizontalLayoutGroup) };
            Companions[typeof(SnapshotCamera)] = new[] { typeof(Camera) };
            Companions[typeof(EopCamera)] = new[] { typeof(Camera) };
            Companions[typeof(Onboarding)] = new[] { typeof(Animator) };
            Companions[typeof(MoreButtons)] = new[] { typeof(Animator) };
            Companions[typeof(ConfettiPainter)] = new[] { typeof(ParticleSystem) };
            // Keyed by a field's name rather than a component type.
            FieldCompanions["moreButtonImage"] = new[] { typeof(Image) };
            // GameObjectLink and CanvasGroupSO are the asset types that Link and the
            // CanvasGroupSOSetter lines below fetch with Asset<T>.
            AssetsByField.Add(typeof(GameObjectLink));
            AssetsByField.Add(typeof(CanvasGroupSO));
            EnginePlayer.RegisterScene(LEGO.DBIX.Scenes.SCENE_ENTRY_JAWS, BuildEntryPointJaws);
            // This scene's name is the tester class's own name.
            EnginePlayer.RegisterScene(nameof(TesterJawsClean), BuildTesterJawsClean);
            EnginePlayer.RegisterScene(LEGO.DBIX.Scenes.SCENE_DBIX_MAIN, BuildDbixMain);
            EnginePlayer.RegisterScene(LEGO.DBIX.Scenes.SCENE_DBIX_CYP, BuildChoosePath);
        }

        /// <summary>
        /// The player that already has the step handler; comparing against it adds the handler once
        /// per player instance, and a new player after a reload gets its own.
        /// </summary>
        static BiPlayer watched;
        static SkuDraft skuLoaded;
        /// <summary>
        /// Filled by the OnPostStep handler and drained by the next PrintSteps call.
        /// </summary>
        static readonly List<int> stepsReached = new List<int>();
        static bool bagShown;
        /// <summary>
        /// The last texts given to Program.Report, kept by ref from one call to the next.
        /// </summary>
        static string cards = "", popup = "", menu = "";

        // What a run of the viewer is checked by, printed as it changes: the SKU loaded (its recipe
        // and covers), the cards of the choose-your-path screen, each step reached (placed bricks, parts list, explosion arrows,
        // camera), the bag screen, the choose-your-path screen's state and more-buttons menu, and the popup shown.
        public static void PrintSteps()
        {
            // Unity's bool test on an object is false for a destroyed instance as well as for
            // null, so a torn-down app yields no player.
            BiPlayer player = DbixApplication.Instance ? DbixApplication.Instance.BiPlayer : null;
            if (player && player != watched)
            {
                watched = player;
                // The lambda captures this call's player, so each subscription reports the step of
                // the player it was added to.
                player.OnPostStep += () => stepsReached.Add(player.CurrentStep);
            }
            // Printed once the frame is over, when what a step removes is gone.
            foreach (int step in stepsReached) PrintStep(player, step);
            // Cleared after printing, so each step reached prints exactly once.
            stepsReached.Clear();
            SkuDraft sku = DbixApplication.Instance ? DbixApplication.Instance.SkuDraft : null;
            // An incomplete SKU is skipped until a later call finds it complete. The SKU is
            // printed once, on the first call where it is both new and complete.
            if (sku != null && sku != skuLoaded && sku.IsComplete())
                Console.WriteLine($"SKU {sku.SkuId} loaded: " + string.Join("; ", sku.Submodels.Select(m => $"submodel {m.Name} (cover {Size(m.CoverAsset)}), paths " +
                    string.Join(", ", m.Paths.Select(p => $"{p.PathName} (cover {Size(p.CoverAsset)})")))));
            // skuLoaded only moves to a complete SKU. A null or still-loading one keeps the old
            // value, so if the same SKU goes null and comes back, it is not printed again.
            skuLoaded = sku != null && sku.IsComplete() ? sku : skuLoaded;
            StepPanelUI panel = UnityEngine.Object.FindObjectOfType<StepPanelUI>();
            // No step panel counts as no bag.
            bool bag = panel && panel.ShowingBag;
            // Prints only on a change: false then true gives "Bag shown", and true then false
            // gives "Bag closed".
            if (bag != bagShown) Console.WriteLine(bag ? "Bag shown" : "Bag closed");
            bagShown = bag;
            // One entry per card the scene holds, in the order FindObjectsOfType returns them. Any
            // card that is not a submodel card is read as a path card.
            string c = string.Join(" | ", UnityEngine.Object.FindObjectsOfType<BaseElement>().Select(e =>
                e is SubmodelElement m ? "submodel " + m.Submodel.Name : "path " + ((PathElement)e).SubmodelPath.PathName));
            Program.Report(ref cards, "Cards", c);
            var more = UnityEngine.Object.FindObjectOfType<MoreButtonsChoosePath>();
            // Without a MoreButtonsChoosePath the line becomes empty. The menu's open state is the
            // private "state" field, unboxed to bool.
            Program.Report(ref menu, "Choose path", more ? $"{UnityEngine.Object.FindObjectOfType<ChoosePathUI>().CurrentState}, more buttons " +
                $"{((bool)MenuOpen.GetValue(more) ? "open" : "closed")}, delete progress button {(more.transform.Find("deleteButton").gameObject.activeSelf ? "shown" : "hidden")}" : "");
            DBIXPopupGUI popups = DbixApplication.Instance ? DbixApplication.Instance.PopupGUI : null;
            var shown = ShownPopup(popups);
            string p = shown == null ? "" : shown.PanelName;
            // Prints the title of a newly shown popup. Closing it resets popup to "" without
            // printing, so the same popup shown again is printed again.
            if (p != popup && p.Length > 0)
                Console.WriteLine($"Popup {p}: {popups.PopupsCanvasGroup.transform.Find(p + "/TextTitle").GetComponent<TextMeshProUGUI>().text}");
            popup = p;
        }

        // The popup a popup GUI shows (its private _activePopup), if any.
        internal static PopupGUIBase.SpawnedPopup ShownPopup(PopupGUIBase popups) => popups ? (PopupGUIBase.SpawnedPopup)ActivePopup.GetValue(popups) : null;

        /// <summary>
        /// Looked up once when the type initializes, then read from each MoreButtons with GetValue.
        /// </summary>
        static readonly System.Reflection.FieldInfo MenuOpen = typeof(MoreButtons).GetField("state", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);

        /// <summary>
        /// PopupGUIBase's private _activePopup, read by ShownPopup for both this viewer's popups
        /// and the avatar builder's.
        /// </summary>
        static readonly System.Reflection.FieldInfo ActivePopup = typeof(PopupGUIBase).GetField("_activePopup", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);

        /// <summary>
        /// Gives "none" when the asset or its texture is missing, otherwise width x height, for
        /// example 512x256.
        /// </summary>
        static string Size(TextureAsset cover) => cover?.Texture ? $"{cover.Texture.width}x{cover.Texture.height}" : "none";

        static void PrintStep(BiPlayer player, int step)
        {
            // Placed bricks are those in the player's list whose objects are active.
            int placed = player.StepBricksList.Count(b => b.gameObject.activeSelf);
            // The parts list counts the StepBrickEop objects whose StepBrick is set.
            int parts = UnityEngine.Object.FindObjectsOfType<StepBrickEop>().Count(e => e.StepBrick);
            // Explosion arrows are the enabled line renderers named ArrowRenderer.
            int arrows = UnityEngine.Object.FindObjectsOfType<LineRenderer>().Count(l => l.enabled && l.name == "ArrowRenderer");
            Vector3 camera = DbixApplication.Instance.StepCamera.transform.position;
            // The queued step index is zero-based and printed plus one, so step 0 of a path with
            // 12 steps prints "Step 1/12".
            Console.WriteLine($"Step {step + 1}/{player.TotalSteps} of {player.CurrentPathName}: {placed} bricks placed, " +
                $"parts list {parts}, arrows {arrows}, camera ({camera.x:0.##}, {camera.y:0.##}, {camera.z:0.##})");
        }

        // The testers' ShowDebugUI as their scenes set it (the start's --debug-ui).
        public static bool ShowDebugUI;

        // The offline tester, as its scene sets it: the viewer's scenes load beside it.
        static void BuildEntryPointJaws()
        {
            // The tester takes the shared cached settings and the start's debug-UI flag.
            var tester = new GameObject("TesterJaws").AddComponent<TesterJaws>();
            Set(tester, "DbixAppConfig", Settings(), "ShowDebugUI", ShowDebugUI);
        }

        // The second offline tester's own start scene, with the same settings.
        static void BuildTesterJawsClean() =>
            Set(new GameObject(nameof(TesterJawsClean)).AddComponent<TesterJawsClean>(), "DBIXAppSettings", Settings(), "ShowDebugUI", ShowDebugUI);

        public static DBIXAppSettings Settings()
        {
            // Later calls return the cached instance, so the prefabs below are built only once.
            if (settings != null) return settings;
            settings = ScriptableObject.CreateInstance<DBIXAppSettings>();
            settings.name = "AppSettings";
            settings.LoadScenesAdditively = true;
            settings.HasOnboarding = false;
            settings.CleanupOnExit = false;
            settings.LogLevel = LEGOLogger.LogCategory.Info;
            // Each prefab is made by Prefab from a builder method that fills the prefab's root
            // object.
            settings.DbixApplicationPrefab = Prefab("DbixApplication", BuildApplication);
            settings.StepPanelUIPrefab = Prefab("StepPanelUI", BuildStepPanel);
            settings.DebugCanvasPrefab = Prefab("DebugCanvas", RemainingStarts.BuildDebugCanvas);
            return settings;
        }

        // The viewer's application object: the app, the request operator, the loading screen and
        // the popups.
        static void BuildApplication(GameObject root)
        {
            var canvas = Child(root, "Canvas");
            // Adding a RectTransform replaces the child's plain Transform, so the Canvas goes on a
            // UI transform.
            canvas.AddComponent<RectTransform>();
            canvas.AddComponent<Canvas>();
            // The loading screen's own animator: its slide-in clip ends by telling the screen so.
            var loadingObject = Child(canvas, "LoadingScreen");
            var slideIn = loadingObject.AddComponent<Animator>();
            EnginePlayer.AddAnimationEvent(slideIn, "SlideInLoading", 1f, nameof(LoadingScreen.PreloadingDone));
            var loading = Add<LoadingScreen>(loadingObject, "loadingAnimators", new[] { slideIn });
            var popups = BuildPopups(Child(canvas, "PopupGUI"));
            // The viewer's request operator runs two queues.
            root.AddComponent<RequestOperator>().NumberOfQueues = 2;
            // Added last, so the popups and the loading screen it refers to already exist.
            Add<DbixApplication>(root, "popupGUI", popups, "loadingScreen", loading);
        }

        // The popup panels the code shows by name, each with its top bounds, texts and its button,
        // which closes the popup through its first action.
        static DBIXPopupGUI BuildPopups(GameObject go)
        {
            var group = Child(go, "Popups").AddComponent<CanvasGroup>();
            Child(group.gameObject, "ScreenDim").AddComponent<RawImage>();
            // One panel is made for each popup name the code shows: damaged data, lost internet
            // and the upgrade prompt.
            var names = new[] { Constants.LXFML_DATA_DAMAGED, Constants.INTERNET_LOST_POPUP_NAME, Constants.UPGRADE_LEGO_LIFE };
            var panels = new GameObject[names.Length];
            var popup = go.AddComponent<DBIXPopupGUI>();
            for (int i = 0; i < names.Length; i++)
            {
                panels[i] = Child(group.gameObject, names[i]);
                Child(panels[i], "PanelTopBounds").transform.localPosition = new Vector3(0f, 400f, 0f);
                Child(panels[i], "TextTitle").AddComponent<TextMeshProUGUI>();
                Child(panels[i], "TextBody").AddComponent<TextMeshProUGUI>();
                var ok = Child(panels[i], "OkButton");
                ok.AddComponent<Image>();
                Child(ok, "Text").AddComponent<TextMeshProUGUI>();
                // A persistent listener that passes true, so every OK button calls
                // FirstActionHandler(true) on the single DBIXPopupGUI made above.
                EnginePlayer.AddPersistentListener(ok.AddComponent<Button>().onClick, popup, nameof(PopupGUIBase.FirstActionHandler), true);
            }
            // Sets fields on the DBIXPopupGUI added above, once all panels exist to fill
            // AllPopupPanels.
            Set(popup, "AllPopupPanels", panels, "PopupsCanvasGroup", group, "PanelTweenDuration", 0.3f,
                "TargetDimAlpha", 0.6f, "DimDuration", 0.3f, "PopupSleepTime", 1f);
            return Add<DBIXPopupGUI>(go);
        }

        // The step screen: step buttons, slider, bag, option toggles, exit.
        static void BuildStepPanel(GameObject root)
        {
            root.AddComponent<RectTransform>();
            // Link returns the object it was given, so calls can chain, and the confetti's
            // particle system sits on a child of the linked object.
            var confetti = Link(Child(root, "PathCompleteConfetti"), "pathCompleteConfetti");
            Child(confetti, "Confetti").AddComponent<ParticleSystem>();
            Link(Child(root, "AlwaysOnEOPAnimator"), "alwaysOnEOPAnimator").AddComponent<Animator>();
            Add<ConfettiPainter>(Link(Child(root, "ConfettiPainter"), "confettiPainter"));
            var complete = Link(Child(root, "pathCompleteButton"), "pathCompleteButton");
            var info = Child(root, "infoPanel");
            Add<InformationPanel>(info);
            // The information panel starts hidden.
            info.SetActive(false);
            var more = Child(root, "moreButton");
            Add<HoldButton>(more);
            var steps = Child(root, "stepsSlider");
            Add<ClickSlider>(steps);
            // StepPanelUI goes on last and takes the Button, HoldButton target and Slider
            // components created in the same call.
            Add<StepPanelUI>(root, "pathCompleteButton", Add<Button>(complete), "infoPanel", info,
                "moreButton", Add<Button>(more), "stepsSlider", Add<Slider>(steps));
        }

        // Sets a game object link to the object when it wakes.
        static GameObject Link(GameObject go, string link)
        {
            // The link asset is fetched by its name, so every object linked with the same name
            // shares one GameObjectLink.
            Add<GameObjectLinkSetter>(go, "gameObjectLink", Asset<GameObjectLink>(link));
            return go;
        }

        static void BuildDbixMain()
        {
            var input = new GameObject("InputManager");
            // The input manager's canvas group is created on its own object and handed straight to
            // it.
            Add<InputManager>(input, "eopCanvasGroup", input.AddComponent<CanvasGroup>());

            var camera = new GameObject("StepCamera");
            camera.AddComponent<Camera>();
            Child(camera, "Light").AddComponent<Light>();
            Add<CameraBackground>(camera);
            // The glow composite and its controller share the step camera's object.
            camera.AddComponent<GlowComposite>();
            Add<GlowController>(camera);

            var bag = new GameObject("BagContents");
            Child(bag, "bagOpenInstance").AddComponent<Animator>();
            Add<ColorBagContents>(bag);
            // Bag numbers are 3D TextMeshPro text, not UI text.
            Add<BagNumberGenerator>(new GameObject("BagNumberGenerator"), "bagNumberPrefab", Prefab("BagNumber", go => go.AddComponent<TextMeshPro>()));

            var ui = new GameObject("DbixUI", typeof(RectTransform));
            ui.AddComponent<Canvas>();
            var fullscreen = Child(ui, "FullscreenCanvas");
            fullscreen.AddComponent<Canvas>();
            fullscreen.AddComponent<CanvasGroup>();
            // The two canvas groups are published through CanvasGroupSO assets named
            // fullscreenCanvasGroup and restrictedAreaCanvas.
            Add<CanvasGroupSOSetter>(fullscreen, "canvasGroupSO", Asset<CanvasGroupSO>("fullscreenCanvasGroup"));
            var restricted = Child(ui, "RestrictedArea");
            restricted.AddComponent<CanvasGroup>();
            Add<CanvasGroupSOSetter>(restricted, "canvasGroupSO", Asset<CanvasGroupSO>("restrictedAreaCanvas"));
            var next = Link(Child(ui, "EopNextButton"), "nextButton");
            // The Onboarding component exists from here on, so StepCamera can take it before
            // Onboarding's own fields, which need the step camera, are set two steps later.
            var onboarding = Link(Child(ui, "Onboarding"), "onboarding").AddComponent<Onboarding>();
            var eop = Child(ui, "EopManager");
            var eopManager = eop.AddComponent<EopManager>();
            var stepCamera = Add<StepCamera>(camera, "onboarding", onboarding);
            Add<Onboarding>(onboarding.gameObject, "eopManager", eopManager, "stepCamera", stepCamera);
            Add<EopCamera>(eop);
            Add<EopCreator>(eop, "stepBrickEopPrefab", Prefab("StepBrickEop", go => Add<StepBrickEop>(go)));
            // The EOP manager's next button is the linked EopNextButton object with a PressButton.
            Add<EopManager>(eop, "nextButton", Add<PressButton>(next), "onboarding", onboarding);
            // The franchises the testers map their SKUs to (the offline one, and those the web
            // configuration names), each with its background of the same name.
            var franchises = new[] { "jaws", "default", "city", "technic" }.Select(name => new DbixUI.Franchise
            {
                franchiseName = name, backgroundTextureName = name, primaryColor = new Color32(20, 60, 120, 255),
                secondaryColor = new Color32(230, 230, 230, 255), EOPBackgroundColor = new Color32(200, 210, 220, 255),
                loadingBarEmptyColor = new Color32(90, 90, 90, 255), loadingBarFullColor = new Color32(250, 200, 0, 255)
            }).ToArray();
            // The four franchises differ only in name and background name; they all share the same
            // colors.
            Add<DbixUI>(ui, "backButtonHandler", Add<BackButtonHandler>(ui), "eopManager", eopManager,
                "franchizeColorInformation", franchises);
        }

        static void BuildChoosePath()
        {
            var root = new GameObject("ChoosePathUI", typeof(RectTransform));
            var canvas = root.AddComponent<Canvas>();
            var choosePath = root.AddComponent<ChoosePathUI>();
            var scroll = Child(root, "scrollViewController");
            var content = Child(scroll, "contentParentRect");
            var rect = scroll.AddComponent<ScrollRect>();
            // The scroll rect scrolls the card parent inside the scroll object itself, which
            // serves as its viewport.
            rect.content = (RectTransform)content.transform;
            rect.viewport = (RectTransform)scroll.transform;
            // The content holds only the cards; the trash can of the delete-progress view stands beside the list.
            var animator = Add<ScrollViewContentsAnimator>(content, "parentCanvas", canvas, "cg_Content", content.AddComponent<CanvasGroup>());
            // The scroll controller reaches the cards through the contents animator built on the
            // card parent.
            Add<ScrollViewController>(scroll, "scrollViewContentsAnimator", animator, "choosePathUI", choosePath);
            var trashcan = Child(root, "trashcan");
            // Delete progress sits on the card parent next to the animator and drives the trash
            // can's animator and controller.
            var deleteProgress = Add<ScrollViewContentsDeleteProgress>(content, "choosePathUI", choosePath, "scrollRect", rect,
                "trashcanAnimator", trashcan.AddComponent<Animator>(), "trashcanController", Add<TrashcanController>(trashcan));
            Add<MoreButtonsChoosePath>(Child(root, "moreButtonsChoosePath"), "deleteProgressAnimator", deleteProgress, "choosePathUI", choosePath);
            // ChoosePathUI is filled last, once its card parent, delete-progress view and both
            // card prefabs exist.
            Add<ChoosePathUI>(root, "contentParentRect", content.transform, "scrollViewContentsDeleteProgress", deleteProgress,
                "submodelElementPrefab", Prefab("SubmodelElement", go => Card<SubmodelElement>(go)),
                "pathElementPrefab", Prefab("PathElement", go => Card<PathElement>(go)));
        }

        // A card of the choose-your-path list; its button is "button". The prefab is inactive: a
        // card wakes when the list has set it up.
        static T Card<T>(GameObject go) where T : BaseElement
        {
            // Components added to an inactive object do not run Awake, so nothing below wakes
            // while the prefab is being built.
            go.SetActive(false);
            go.AddComponent<RectTransform>();
            go.AddComponent<Animator>();
            // Only path cards get the check-mark drag and a progress bar; submodel cards carry
            // just the animator.
            if (typeof(T) == typeof(PathElement))
            {
                go.AddComponent<CheckMarkDragController>();
                // Five stump positions, evenly spaced from 0 to 100.
                Add<ProgressBar>(Child(go, "progressSlider"), "stumpsPositions", new[] { 0f, 25f, 50f, 75f, 100f });
            }
            // Each card's animator field points at the Animator added to the card above.
            return Add<T>(go, "animator", go.GetComponent<Animator>());
        }
    }
}
