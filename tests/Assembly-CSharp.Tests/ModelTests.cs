// Models from instruction files through ModelGeneratorService, in the scene the start builds for
// its developer screen (bricks from the offline brick bundles).
using System.Collections.Generic;
using System.Linq;
using LEGO.Base;
using LEGO.Base.Assets;
using LEGO.Base.Model;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace Tests
{
    public class ModelTests
    {
        /// <summary>
        /// Template for string.Format: brick 0 is design 3001 with materials 21:0 and a bone at
        /// x=8; brick 1 takes its design from {0}, with materials 1:ShinySteel and a bone at y=3.2;
        /// {1} receives any extra Brick elements.
        /// </summary>
        const string Bricks = @"<LXFML versionMajor='5' versionMinor='5' name='Buggy'><Bricks>
  <Brick refID='0' designID='3001;1'><Part refID='0' designID='3001;1' materials='21:0'><Bone refID='0' position='8,0,0' rotation='0,0,0,1'/></Part></Brick>
  <Brick refID='1' designID='{0};1'><Part refID='1' designID='{0};1' materials='1:ShinySteel'><Bone refID='1' position='0,3.2,0'/></Part></Brick>
  {1}
</Bricks></LXFML>";

        /// <summary>
        /// With the defaults the model has two bricks, 3001 and 3020; passing a design with no
        /// bundle, such as 9999, makes the order fail.
        /// </summary>
        static string Model(string secondDesign = "3020", string more = "") => string.Format(Bricks, secondDesign, more);

        /// <summary>
        /// The start's scene for the model generator, with brick bundles for the given designs.
        /// </summary>
        static string Scene(params string[] designs)
        {
            // Removes any ModelGeneratorService left from an earlier test, so the service that
            // places orders belongs to the scene loaded below.
            foreach (var old in Object.FindObjectsOfType<ModelGeneratorService>())
                Object.DestroyImmediate(old.gameObject);
            // NewDataPath also points the engine's data path at the new folder, so the bundles
            // written next sit where the scene reads from.
            string data = EngineFixture.NewDataPath();
            foreach (string design in designs)
                EngineFixture.Write(data, "OfflineFiles/DBIXBrickBundles/" + design, EngineFixture.Bundle((design + ".prefab", "Shell +UnityEngine.MeshRenderer\n")));
            Example.Scenes.RegisterAll();
            SceneManager.LoadScene(Example.Scenes.ModelGeneratorTester);
            // Two frames are run before returning so that the loaded scene is running when the
            // first order is placed.
            EnginePlayer.RunFrame();
            EnginePlayer.RunFrame();
            return data;
        }

        /// <summary>
        /// Places one order and returns the model from the completion callback and the draft from
        /// the separate draft callback. The last two arguments match the first two parts of the
        /// sticker bundle's file name, 41364_VX1004120_6012.
        /// </summary>
        static (GameObject model, ModelDraft draft) Order(string url, LoadMethod method)
        {
            GameObject model = null;
            ModelDraft draft = null;
            bool done = false;
            ModelGeneratorService.PlaceModelOrder(url, method, go => { model = go; done = true; }, d => draft = d, "41364", "VX1004120");
            // The wait is on done and not on model, because a failed order still completes, with a
            // null model.
            EngineFixture.RunUntil(() => done);
            return (model, draft);
        }

        [Fact]
        public void OrdersFromEachSourceGiveTheDraftThenPlacedColouredBricks()
        {
            string data = Scene("3001", "3020");
            EngineFixture.Write(data, "OfflineFiles/Models/buggy.lxfml", Model());
            EngineFixture.Write(data, "StreamingAssets/Models/buggy.xml", Model());
            EngineFixture.Write(data, "Resources/Models/buggy.xml", Model());

            // Each method reads its own folder and name form: FILESYSTEM uses OfflineFiles with
            // the .lxfml extension, STREAMING_ASSETS uses StreamingAssets with .xml, and RESOURCES
            // uses Resources with no extension.
            foreach (var (url, method) in new[] { ("Models/buggy.lxfml", LoadMethod.FILESYSTEM), ("Models/buggy.xml", LoadMethod.STREAMING_ASSETS), ("Models/buggy", LoadMethod.RESOURCES) })
            {
                var (model, draft) = Order(url, method);
                Assert.NotNull(model);
                // One draft entry for each of the template's two Brick elements.
                Assert.Equal(2, draft.BricksMap.Count);
                SceneBrick[] bricks = model.GetComponentsInChildren<SceneBrick>();
                Assert.Equal(new[] { "3001", "3020" }, bricks.Select(b => b.name));
                // placed by the bone, in the engine's coordinates
                Assert.Equal(new Vector3(-8, 0, 0), bricks[0].transform.position);
                // Brick 1's bone at 0,3.2,0 keeps its place, while brick 0's x of 8 became -8 in
                // the check above, so only x changes sign.
                Assert.Equal(new Vector3(0, 3.2f, 0), bricks[1].transform.position);
                // Material names take the form id_name: "21:0" gives 21_ShinyPlastic, so a 0
                // yields ShinyPlastic, while "1:ShinySteel" keeps its given name.
                Assert.Equal("21_ShinyPlastic", bricks[0].GetComponentInChildren<Renderer>().sharedMaterial.name);
                Assert.Equal("1_ShinySteel", bricks[1].GetComponentInChildren<Renderer>().sharedMaterial.name);
            }
        }

        [Fact]
        public void StickerBrickBuildsFromItsSheet()
        {
            string data = Scene("3001", "3020");
            // The sheet holds the sticker brick's 3003 prefab, a prefab named after its uuid st-1,
            // and the 6012_1 texture.
            EngineFixture.Write(data, "OfflineFiles/DbixStickerBundles/41364_VX1004120_6012", StickerSheet(new Texture2D(2, 2).EncodeToPNG()));
            // The third brick, design 3003, is a sticker part whose decoration names 6012_1, the
            // texture inside the sheet above.
            EngineFixture.Write(data, "OfflineFiles/Models/sticker.lxfml", Model("3020",
                "<Brick refID='2' designID='3003;1' uuid='st-1'><Part refID='2' designID='3003;1' materials='1:0' partType='Sticker' decoration='6012_1:top'><Bone refID='2'/></Part></Brick>"));

            var (model, draft) = Order("Models/sticker.lxfml", LoadMethod.FILESYSTEM);

            // The 3003 entry must be a StickerDraft, not the plain draft used for the other
            // bricks.
            Assert.IsType<StickerDraft>(draft.BricksMap.Single(b => b.Key.Design.Id == 3003).Value);
            SceneBrick brick = model.GetComponentsInChildren<SceneBrick>().Single(b => b.name == "3003");
            Material material = brick.transform.Find("3003/Shell").GetComponent<Renderer>().sharedMaterial;
            // The shell's material name ends with the decoration it was built from.
            Assert.EndsWith("6012_1", material.name);
        }

        static byte[] StickerSheet(byte[] png)
        {
            byte[] shell = System.Text.Encoding.UTF8.GetBytes("Shell +UnityEngine.MeshRenderer\n");
            return EngineFixture.Bundle(("3003.prefab", shell), ("st-1.prefab", shell), ("6012_1.png", png));
        }

        [Fact]
        public void UnloadingFreesAModelsOwnBundlesThenAll()
        {
            // Model a uses 3001 and 3020, while model b uses 3001 and 3003, so 3001 is shared and
            // each model has one design of its own.
            string data = Scene("3001", "3020", "3003");
            EngineFixture.Write(data, "OfflineFiles/Models/a.lxfml", Model("3020"));
            EngineFixture.Write(data, "OfflineFiles/Models/b.lxfml", Model("3003"));
            var (modelA, draftA) = Order("Models/a.lxfml", LoadMethod.FILESYSTEM);
            var (modelB, draftB) = Order("Models/b.lxfml", LoadMethod.FILESYSTEM);
            BrickGeometryAsset Geometry(ModelDraft draft, int design) =>
                (BrickGeometryAsset)draft.BricksMap.Single(b => b.Key.Design.Id == design).Value.GetBundleAssetWithID(design.ToString());
            // Captured while both models are loaded, so they can still be checked after unloading.
            BrickGeometryAsset onlyA = Geometry(draftA, 3020), onlyB = Geometry(draftB, 3003);
            // both models load the 3001 bundle once
            Assert.Same(Geometry(draftA, 3001), Geometry(draftB, 3001));

            // Unloading a frees geometry only a used (3020) and returns a's drafts to init, while
            // b's 3003 shell stays in place.
            ModelGeneratorService.UnloadModel(modelA);
            Assert.Null(onlyA.FbxGeom);
            Assert.True(draftA.BricksMap.Values.All(d => d.IsInit()));
            Assert.NotNull(modelB.GetComponentsInChildren<SceneBrick>().Single(b => b.name == "3003").transform.Find("3003/Shell"));

            // Unloading everything then frees b's own 3003 geometry as well and returns b's whole
            // draft to init.
            ModelGeneratorService.UnloadAllModels();
            Assert.Null(onlyB.FbxGeom);
            Assert.True(draftB.IsInit());
        }

        [Fact]
        public void AFailedOrderLeavesNothingBehindAndTheNextOrderIsPlaced()
        {
            string data = Scene("3001", "3020");
            // No bundle for 9999 is written by Scene, so this order fails.
            EngineFixture.Write(data, "OfflineFiles/Models/missing.lxfml", Model("9999"));
            EngineFixture.Write(data, "Resources/Models/buggy.xml", Model());

            Assert.Null(Order("Models/missing.lxfml", LoadMethod.FILESYSTEM).model);
            // Inactive objects are searched as well, so even a hidden leftover 9999 brick fails
            // the check.
            Assert.DoesNotContain(Object.FindObjectsOfType<SceneBrick>(true), b => b.name == "9999");
            // After the failure, a RESOURCES order still places both bricks.
            var (model, _) = Order("Models/buggy", LoadMethod.RESOURCES);
            Assert.Equal(new[] { "3001", "3020" }, model.GetComponentsInChildren<SceneBrick>().Select(b => b.name));
        }

        [Fact]
        public void TesterButtonsPlaceAndUnloadModels()
        {
            string data = Scene("3001", "3020");
            EngineFixture.Write(data, "OfflineFiles/BaseExample/DemoBuggy.lxfml", Model());
            EngineFixture.Write(data, "Resources/BaseExample/DemoBuggy.xml", Model());
            EngineFixture.Write(data, "StreamingAssets/BaseExample/DemoBuggy.xml", Model());
            // Counts distinct parents of scene bricks, which gives one per placed model.
            int Models() => Object.FindObjectsOfType<SceneBrick>().Select(b => b.transform.parent).Distinct().Count();

            // All three clicks are queued before any frame runs; each button loads DemoBuggy from
            // the source folder written for it above.
            foreach (string source in new[] { "file system", "Resources", "StreamingAssets" })
                EnginePlayer.QueueClick("PlaceModelOrder via " + source);
            EngineFixture.RunUntil(() => Models() == 3);

            // The single unload removes one of the three models, so two remain; unload all then
            // brings the count to zero.
            EnginePlayer.QueueClick("Unload Single Model Resources");
            EngineFixture.RunUntil(() => Models() == 2);
            EnginePlayer.QueueClick("Unload All Models Resources");
            EngineFixture.RunUntil(() => Models() == 0);
        }
    }
}
