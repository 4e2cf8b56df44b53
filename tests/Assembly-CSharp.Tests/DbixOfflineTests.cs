// The instructions viewer offline, from the start's EntryPoint_JAWS scene: the tester (TesterJaws)
// joins it through DBIXManager and loads SKU 75253 from StreamingAssets. Each test makes a small
// instruction set: a recipe of two submodels, Boat (paths Hull: a brick a step, the second step opens
// bag 1, the third has its own camera and an exploded brick with an arrow; and Cabin, two steps) and
// Shark (path Fin, two steps), their LXFML files, covers and brick bundles.
using System.Collections.Generic;
using System.Linq;
using LEGO.Base.Assets;
using LEGO.DBIX;
using LEGO.DBIX.Model;
using LEGO.DBIX.UI;
using LEGO.DBIX.UI.EOP;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Every test calls Start first, which destroys all objects, clears the asset cache and writes
    /// a new data folder, so nothing from another test is reused. Click and Key queue their input
    /// and then settle the engine, so the next assertion sees the screen after any loads finish.
    /// </summary>
    public class DbixOfflineTests
    {
        /// <summary>
        /// The cover names match the five covers Start writes. Boat lists two paths and Shark one,
        /// so flattening all paths gives Hull, Cabin, Fin.
        /// </summary>
        const string Recipe = @"<sku><models>
  <model name='Boat' biUrl='boat.lxfml' vxId='vx1' imageUrl='boat.png'><path name='Hull' imageUrl='hull.png'/><path name='Cabin' imageUrl='cabin.png'/></model>
  <model name='Shark' biUrl='shark.lxfml' vxId='vx2' imageUrl='shark.png'><path name='Fin' imageUrl='fin.png'/></model>
</models></sku>";

        /// <summary>
        /// Brick, part and bone all share index i, which the steps reference as brickRef, partRefs
        /// and boneRef. Each brick sits 8 units further along x than the one before, so brick 3 is
        /// at 24,0,0.
        /// </summary>
        internal static string Brick(int i, int design) =>
            $"<Brick refID='{i}' designID='{design};1'><Part refID='{i}' designID='{design};1' materials='21:0'><Bone refID='{i}' position='{8 * i},0,0' rotation='0,0,0,1'/></Part></Brick>";

        /// <summary>
        /// The SubBuild paths go inside a single top-level Step. The optional text goes before
        /// Bricks, which is how Boat adds its Cameras and GroupSystems.
        /// </summary>
        internal static string Lxfml(string name, string bricks, string paths, string more = "") =>
            $"<LXFML versionMajor='5' versionMinor='5' name='{name}'>{more}<Bricks>{bricks}</Bricks>" +
            $"<BuildingInstruction name='{name}' cameraType='Standard' cameraDistance='80'><Steps><Step refID='0'>{paths}</Step></Steps></BuildingInstruction></LXFML>";

        /// <summary>
        /// Bricks 0–2 go one per step to Hull and bricks 3–4 to Cabin, so Hull has three steps and
        /// Cabin two. Only Hull's third step has cameraRef='0', and brick 1 is the only member of
        /// bag group 1.
        /// </summary>
        static readonly string Boat = Lxfml("Boat", Brick(0, 3001) + Brick(1, 3020) + Brick(2, 3003) + Brick(3, 3001) + Brick(4, 3020),
            @"<SubBuild refID='0' name='Hull'><Step refID='1'><In brickRef='0'/></Step><Step refID='2'><In brickRef='1'/></Step>
  <Step refID='3' cameraRef='0'><In brickRef='2'/><Explode refID='0' explosionPosition='0,5,0'><Parts partRefs='2'/><Arrow boneRef='2' position='0,1,0' headTip='true' headTangent='0,1,0' tailTangent='0,1,0'/></Explode></Step></SubBuild>
<SubBuild refID='1' name='Cabin'><Step refID='4'><In brickRef='3'/></Step><Step refID='5'><In brickRef='4'/></Step></SubBuild>",
            "<Cameras><Camera refID='0' fieldOfView='60' distance='80' position='60,40,60' rotation='0,0.3826834,0,0.9238795'/></Cameras>" +
            "<GroupSystems><BrickGroupSystem name='Bags'><Group name='1' brickRefs='1'/></BrickGroupSystem></GroupSystems>");

        /// <summary>
        /// Fin places one of its two bricks per step. With damagedShark, Start passes only the
        /// first half of this string, which leaves the XML unfinished.
        /// </summary>
        static readonly string Shark = Lxfml("Shark", Brick(0, 3001) + Brick(1, 3003),
            "<SubBuild refID='0' name='Fin'><Step refID='1'><In brickRef='0'/></Step><Step refID='2'><In brickRef='1'/></Step></SubBuild>");

        /// <summary>
        /// SKU 75253 in StreamingAssets of the data folder: its recipe, its submodels' LXFML files,
        /// its covers (4×4 PNGs) and the bundles of its bricks' designs.
        /// </summary>
        internal static void WriteSku(string data, string recipe, string[] covers, string[] designs, params (string model, string lxfml)[] models)
        {
            // LXFML files are named with the 75253_ prefix plus the model name, and covers are the
            // cover name plus .png.
            const string sku = "StreamingAssets/Skus/75253/";
            EngineFixture.Write(data, sku + "75253.xml", recipe);
            foreach (string cover in covers)
                EngineFixture.Write(data, sku + cover + ".png", new Texture2D(4, 4).EncodeToPNG());
            foreach (var (model, lxfml) in models)
                EngineFixture.Write(data, sku + "75253_" + model + ".xml", lxfml);
            // Each design gets one bundle, named with _1 appended, holding a prefab named after
            // the design.
            foreach (string design in designs)
                EngineFixture.Write(data, "StreamingAssets/AssetBundles/BrickGeometryAsset/android/" + design + "_1",
                    EngineFixture.Bundle((design + ".prefab", "Shell +UnityEngine.MeshRenderer\n")));
        }

        /// <summary>
        /// A fresh start of EntryPoint_JAWS on a new instruction set, run until the tester lists the
        /// submodels; saved progress is kept unless asked otherwise.
        /// </summary>
        static void Start(bool keepProgress = false, bool damagedShark = false, string scene = "EntryPoint_JAWS")
        {
            EngineFixture.DestroyAll();
            AssetCache.ClearCache();
            // Saved step progress lives in PlayerPrefs, so deleting them makes a start fresh;
            // keepProgress skips the deletion so a later start can resume.
            if (!keepProgress) PlayerPrefs.DeleteAll();
            // The three designs cover every designID used by Boat and Shark.
            WriteSku(EngineFixture.NewDataPath(), Recipe, new[] { "boat", "hull", "cabin", "shark", "fin" }, new[] { "3001", "3020", "3003" },
                ("Boat", Boat), ("Shark", damagedShark ? Shark.Substring(0, Shark.Length / 2) : Shark));
            Example.Scenes.RegisterAll();
            SceneManager.LoadScene(scene);
            // Once the Shark label is drawn, the tester has read the recipe and listed its
            // submodels.
            EngineFixture.RunUntil(() => EnginePlayer.ButtonsDrawn.Contains("Shark"));
        }

        static void Click(string label)
        {
            EnginePlayer.QueueClick(label);
            EngineFixture.Settle();
        }

        /// <summary>
        /// GameObject.Find returns only active objects, so the path must name a button that is
        /// shown at that moment.
        /// </summary>
        static void Press(string path) => EngineFixture.Press(GameObject.Find(path));

        static void Key(KeyCode key)
        {
            // Escape is the key Leave uses as the device's back key.
            EnginePlayer.QueueKey(key);
            EngineFixture.Settle();
        }

        /// <summary>
        /// Returns the child named button of the one card whose submodel or path has this name.
        /// Single throws if no card, or more than one, carries that name.
        /// </summary>
        static GameObject Card(string name) => Object.FindObjectsOfType<BaseElement>()
            .Single(e => (e as SubmodelElement)?.Submodel.Name == name || (e as PathElement)?.SubmodelPath.PathName == name).transform.Find("button").gameObject;

        /// <summary>
        /// Gives the submodel name for a SubmodelElement and the path name otherwise; the cast
        /// throws for any other kind of BaseElement.
        /// </summary>
        static string[] Cards() => Object.FindObjectsOfType<BaseElement>()
            .Select(e => e is SubmodelElement m ? m.Submodel.Name : ((PathElement)e).SubmodelPath.PathName).ToArray();

        static BiPlayer Player => DbixApplication.Instance.BiPlayer;

        /// <summary>
        /// Counts only step bricks whose object is active. For example, it is 1 on Hull's first
        /// step and 3 on its third, one brick per step.
        /// </summary>
        static int Placed => Player.StepBricksList.Count(b => b.gameObject.activeSelf);

        /// <summary>
        /// GetSceneByName returns an invalid scene unless DBIXMain is loaded.
        /// </summary>
        static bool InViewer => SceneManager.GetSceneByName("DBIXMain").IsValid();

        /// <summary>
        /// From a path the tester opened: back to its paths, then (the device's back key) to the
        /// submodels and out to the tester screen.
        /// </summary>
        static void Leave()
        {
            Press("exitBiButton");
            Key(KeyCode.Escape);
            Key(KeyCode.Escape);
            Assert.False(InViewer);
        }

        [Fact]
        public void SkuLoadsAndTheChoosePathScreenListsSubmodelsAndPaths()
        {
            Start();
            // The first three labels are the tester's own buttons. Each submodel's label is
            // followed by its Reset button, which shows saved progress and reads 0.00 on a fresh
            // start.
            Assert.Equal(new[] { "Clear asset caches", "Clear Sku progress", "Sound ON", "Boat", "Reset : 0.00", "Shark", "Reset : 0.00" }, EnginePlayer.ButtonsDrawn);

            Click("Boat");
            SkuDraft sku = DbixApplication.Instance.SkuDraft;
            // Paths are listed in recipe order, so Fin comes after Boat's two paths.
            Assert.Equal(new[] { "Hull", "Cabin", "Fin" }, sku.Submodels.SelectMany(m => m.Paths).Select(p => p.PathName));
            Assert.All(sku.Submodels.Select(m => m.CoverAsset).Concat(sku.Submodels.SelectMany(m => m.Paths).Select(p => p.CoverAsset)),
                cover => Assert.Equal(4, cover.Texture.width));
            Assert.Equal(new[] { "Boat", "Shark" }, Cards());

            // Leaving the path shows Boat's paths. Escape goes back to the submodels, and Shark's
            // card then lists its only path.
            Press("exitBiButton");
            Assert.Equal(new[] { "Hull", "Cabin" }, Cards());
            Key(KeyCode.Escape);
            EngineFixture.Press(Card("Shark"));
            Assert.Equal(new[] { "Fin" }, Cards());
        }

        [Fact]
        public void APathStepsThroughItsBricksWithPartsListCameraExplosionAndBag()
        {
            Start();
            Click("Boat");
            var reached = new List<int>();
            // Records every step shown, including the steps passed while the slider is dragged.
            Player.OnPostStep += () => reached.Add(Player.CurrentStep);
            Transform camera = DbixApplication.Instance.StepCamera.transform;
            Vector3 firstCamera = camera.position;
            Assert.Equal(("Hull", 0, 1), (Player.CurrentPathName, Player.CurrentStep, Placed));
            Assert.Single(Object.FindObjectsOfType<StepBrickEop>(), e => e.StepBrick);

            // the second step's brick comes from bag 1, which opens first and waits for a touch
            Press("nextStepButton");
            // The bag panel appears before the step changes, and the step stays at 0 until a tap
            // dismisses the panel.
            Assert.True(Object.FindObjectOfType<StepPanelUI>().ShowingBag);
            Assert.Equal(0, Player.CurrentStep);
            // A touch that begins and ends at the same point acts as a tap on the bag panel.
            EnginePlayer.QueueTouch(0, TouchPhase.Began, new Vector2(540, 900));
            EnginePlayer.QueueTouch(0, TouchPhase.Ended, new Vector2(540, 900));
            EngineFixture.Settle();
            Assert.Equal((1, 2), (Player.CurrentStep, Placed));
            Assert.True(DbixApplication.Instance.BiProgressTracker.IsBagOpened(1));

            Press("nextStepButton");
            Assert.Equal((2, 3), (Player.CurrentStep, Placed));
            // Only the third step has its own camera, so the camera moves away from where it
            // started.
            Assert.NotEqual(firstCamera, camera.position);
            // Only step 3 has an exploded brick with an arrow, so exactly one ArrowRenderer is
            // enabled.
            LineRenderer arrow = Assert.Single(Object.FindObjectsOfType<LineRenderer>(), l => l.enabled && l.name == "ArrowRenderer");
            // the line leaves its head toward the head's tangent point, not backwards out of the curve
            var line = (Vector3[])typeof(LineRenderer).GetField("positions", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(arrow);
            Vector3 inward = arrow.transform.Find("HeadTangent").position - arrow.transform.Find("HeadTip").position;
            // A positive dot product means the first segment points from the tip toward the head's
            // tangent point.
            Assert.True(Vector3.Dot(line[1] - line[0], inward) > 0);

            Press("prevStepButton");
            Assert.Equal((1, 2), (Player.CurrentStep, Placed));
            // Step 1 has no camera of its own, so the camera returns to its first position.
            Assert.Equal(firstCamera, camera.position);

            // the slider shows the steps it passes, then goes back to the step reached
            Slider slider = GameObject.Find("stepsSlider").GetComponent<Slider>();
            // The drag runs from the slider's point for step 1 to its point for step 0.
            EnginePlayer.QueueDragOn("stepsSlider", EnginePlayer.PointOnSlider(slider, 1), EnginePlayer.PointOnSlider(slider, 0));
            EngineFixture.Settle();
            // Next gives 1 and then 2, previous gives 1, the drag shows 0, and the release returns
            // to 1.
            Assert.Equal(new[] { 1, 2, 1, 0, 1 }, reached);
        }

        [Fact]
        public void TheReachedStepIsSavedResumedAndReset()
        {
            Start();
            Click("Boat");
            Press("nextStepButton");
            EnginePlayer.QueueTouch(0, TouchPhase.Began, new Vector2(540, 900));
            EnginePlayer.QueueTouch(0, TouchPhase.Ended, new Vector2(540, 900));
            EngineFixture.Settle();
            Press("nextStepButton");

            // a second run resumes there
            Start(keepProgress: true);
            // Boat's saved fraction survived the new start, and clicking Boat opens Hull at the
            // step it had reached.
            Assert.Contains("Reset : 0.33", EnginePlayer.ButtonsDrawn);
            Click("Boat");
            Assert.Equal((2, 3), (Player.CurrentStep, Placed));
            Leave();
            Click("Shark");
            Press("nextStepButton");
            Leave();
            // Skip(3) drops the tester's own three buttons. One press reaches Fin's last step, so
            // Shark reads 1.00.
            Assert.Equal(new[] { "Boat", "Reset : 0.33", "Shark", "Reset : 1.00" }, EnginePlayer.ButtonsDrawn.Skip(3));

            // A Reset button clears only its own submodel, while Clear Sku progress clears all of
            // them.
            Click("Reset : 0.33");
            Assert.Equal(new[] { "Boat", "Reset : 0.00", "Shark", "Reset : 1.00" }, EnginePlayer.ButtonsDrawn.Skip(3));
            Click("Clear Sku progress");
            Assert.Equal(new[] { "Boat", "Reset : 0.00", "Shark", "Reset : 0.00" }, EnginePlayer.ButtonsDrawn.Skip(3));
            Click("Boat");
            Assert.Equal(0, Player.CurrentStep);
        }

        [Fact]
        public void TheSecondTesterListsOpensKeepsAndResetsFromItsOwnScene()
        {
            // The second tester scene reads the same data and keeps progress the same way.
            Start(scene: "TesterJawsClean");
            Click("Shark");
            Assert.Equal(("Fin", 0, 1), (Player.CurrentPathName, Player.CurrentStep, Placed));
            Press("nextStepButton");
            Leave();
            Assert.Equal(new[] { "Boat", "Reset : 0.00", "Shark", "Reset : 1.00" }, EnginePlayer.ButtonsDrawn.Skip(3));
            Click("Reset : 1.00");
            Assert.Equal(new[] { "Boat", "Reset : 0.00", "Shark", "Reset : 0.00" }, EnginePlayer.ButtonsDrawn.Skip(3));
        }

        [Fact]
        public void TheMoreButtonsMenuOpensClosesAndItsDeleteButtonEntersTheResetView()
        {
            Start();
            Click("Shark");
            Press("nextStepButton");
            Press("exitBiButton");
            var choosePath = Object.FindObjectOfType<ChoosePathUI>();
            GameObject delete = GameObject.Find("ChoosePathUI/moreButtonsChoosePath/deleteButton");
            Image menuImage = GameObject.Find("ChoosePathUI/moreButtonsChoosePath/moreButtonImage").GetComponent<Image>();
            Press("moreButton");
            // The menu image's sprite is the only visible sign of whether the menu is open.
            Assert.Equal("menuOpenSprite", menuImage.sprite.name);
            Press("moreButton");
            Assert.Equal("menuClosedSprite", menuImage.sprite.name);

            Press("moreButton");
            EngineFixture.Press(delete);
            // Delete switches the screen to the reset view, closes the menu and hides the delete
            // button.
            Assert.Equal((ChoosePathUI.State.PROGRESS_RESET_VIEW, "menuClosedSprite", false), (choosePath.CurrentState, menuImage.sprite.name, delete.activeSelf));
        }

        [Fact]
        public void BackLeavesThePathThenTheViewerForTheTesterScreen()
        {
            Start();
            Click("Boat");
            Press("exitBiButton");
            // Leaving a path removes its step panel.
            Assert.Null(Object.FindObjectOfType<StepPanelUI>());
            EngineFixture.Press(Card("Cabin"));
            Assert.Equal(("Cabin", 0, 1), (Player.CurrentPathName, Player.CurrentStep, Placed));

            Press("exitBiButton");
            Assert.Equal(new[] { "Hull", "Cabin" }, Cards());
            // Each backButton press goes up one level: paths, then submodels, then out to the
            // tester.
            Press("ChoosePathUI/backButton");
            Assert.Equal(new[] { "Boat", "Shark" }, Cards());
            Press("ChoosePathUI/backButton");
            Assert.False(InViewer);
            // The tester is enabled again and redraws its submodel buttons.
            Assert.True(Object.FindObjectOfType<TesterJaws>().enabled);
            Assert.Contains("Boat", EnginePlayer.ButtonsDrawn);
        }

        [Fact]
        public void ADamagedInstructionFileShowsItsPopupAndLeaves()
        {
            Start(damagedShark: true);
            Click("Shark");
            // The damaged file gives no path draft.
            Assert.Null(Player.PathDraft);

            EngineFixture.Press(Card("Shark"));
            DBIXPopupGUI popups = DbixApplication.Instance.PopupGUI;
            // The popup canvas is fully shown and blocks input to the screens behind it.
            Assert.Equal(1f, popups.PopupsCanvasGroup.alpha);
            Assert.True(popups.PopupsCanvasGroup.blocksRaycasts);
            // Answering OK closes the viewer and returns to the tester's list.
            Press("BrokenLXFMLDataPanel/OkButton");
            Assert.False(InViewer);
            Assert.Contains("Shark", EnginePlayer.ButtonsDrawn);
        }
    }
}
