// The avatar builder's jobs from the start: TesterAB's screen in the start's EntryPoint_AB scene
// opens the builder through ABManager, as the tester joins it, on the small offline data of AbData/
// (connectome, item list, outfits, item bundles, brick bundles; the configuration, rig prefab and
// settings are shipped in Assets/).
using System;
using System.IO;
using System.Linq;
using LEGO;
using LEGO.AB;
using LEGO.AB.Model;
using LEGO.AB.Storage;
using LEGO.AB.UI;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

namespace Tests
{
    public class AvatarBuilderStartTests
    {
        const string ItemPanel = "UI/ScreenSpaceUI/ItemGUI/";

        /// <summary>
        /// Presses an IMGUI button of the tester once it is drawn, and runs until the run is idle.
        /// </summary>
        static void Click(string label)
        {
            EnginePlayer.QueueClick(label);
            EngineFixture.RunUntil(() => EnginePlayer.IsIdle);
        }

        static void Press(string path)
        {
            EnginePlayer.QueueClickOn(path);
            EngineFixture.RunUntil(() => EnginePlayer.IsIdle);
            EngineFixture.RunUntil(() => !AvatarBuilderGUI.InterfaceLock);
        }

        /// <summary>
        /// A data folder with AbData laid over the shipped Assets/, and no items, outfits or
        /// cached assets of earlier runs.
        /// </summary>
        static void NewData()
        {
            string data = EngineFixture.NewDataPath();
            string ours = Path.Combine(EngineFixture.RepositoryRoot(), "tests", "Assembly-CSharp.Tests", "AbData");
            foreach (string file in Directory.GetFiles(ours, "*", SearchOption.AllDirectories))
                EngineFixture.Write(data, Path.GetRelativePath(ours, file), File.ReadAllBytes(file));
            DestroyAll();
            // Random choices repeat whatever ran before.
            UnityEngine.Random.InitState(0);
        }

        // Every object and the builder's item, outfit and asset stores go, so the next run starts
        // on an empty scene.
        static void DestroyAll()
        {
            foreach (var root in UnityEngine.Object.FindObjectsOfType<Transform>(true).Where(t => t.parent == null).ToList())
                if (root) UnityEngine.Object.DestroyImmediate(root.gameObject);
            LEGO.Base.Assets.AssetCache.ClearCache();
            ItemStorage.ClearItemMap();
            OutfitStorage.ClearStorage();
            // the connectome and endpoints are kept for the process: none from earlier runs
            ConnectivityDatabase.partConnections.Clear();
            LEGO.AB.Storage.ABEndpoints.endpoints.Clear();
        }

        /// <summary>
        /// OFFLINE, Start, Show on the test's data, until the host hears the wardrobe is ready; then
        /// the job, with the run's output; the builder's kept objects go after.
        /// </summary>
        static void InWardrobe(Action<StringWriter, TesterAB> job, bool tutorial = false)
        {
            NewData();
            var output = new StringWriter();
            TextWriter console = Console.Out;
            Console.SetOut(output);
            // The OFFLINE button is offered off mobile devices only.
            Environment.SetEnvironmentVariable("UNITY_PLATFORM", "LinuxPlayer");
            try
            {
                Example.Scenes.RegisterAll();
                SceneManager.LoadScene(LEGO.AB.Scenes.SCENE_ENTRY_AB);
                EngineFixture.RunUntil(() => UnityEngine.Object.FindObjectOfType<TesterAB>() != null);
                var tester = UnityEngine.Object.FindObjectOfType<TesterAB>();
                tester.EnableABTutorial = tutorial;
                Click("OFFLINE");
                Click("Start");
                Click("Show");
                try { EngineFixture.RunUntil(() => output.ToString().Contains("Wardrobe is ready") && Avatar.Active?.AnimatedGO != null); }
                catch (TimeoutException) { throw new TimeoutException("No wardrobe; the run printed:\n" + output); }
                try { job(output, tester); }
                catch (TimeoutException) { throw new TimeoutException("Timed out; the run printed:\n" + output); }
            }
            finally
            {
                DestroyAll();
                Environment.SetEnvironmentVariable("UNITY_PLATFORM", null);
                Console.SetOut(console);
            }
        }

        [Fact]
        public void OfflineShowListsTheUsersOutfitsTellsTheHostAndDoneReturnsToTheTester() => InWardrobe((output, _) =>
        {
            // Configuration, connectome and item list were read; the wardrobe lists both
            // outfits, newest first, with the user's own as the profile and active one, drawn.
            Assert.NotNull(ItemStorage.GetDraft("h1"));
            var avatars = UnityEngine.Object.FindObjectsOfType<Avatar>().OrderBy(a => a.transform.position.x).ToList();
            Assert.Equal(new[] { "First", "Second" }, avatars.Select(a => a.Outfit.Name));
            Assert.Equal("o2", Avatar.Profile.Outfit.GUID);
            Assert.Same(Avatar.Profile, Avatar.Active);
            Assert.Contains("New Path o2.png", output.ToString());
            Assert.Contains("Outfit: Second: torso2 [legs1, head1 [hat2]], skin 24, rig AnimatedAvatarMinifigure", output.ToString());

            // Done in the wardrobe closes the builder, back to the tester's screen.
            EnginePlayer.QueueClickOn("UI/ScreenSpaceUI/DoneButton");
            EngineFixture.RunUntil(() => SceneManager.GetActiveScene().name == LEGO.AB.Scenes.SCENE_ENTRY_AB && EnginePlayer.ButtonsDrawn.Contains("Show"));
            Assert.Empty(UnityEngine.Object.FindObjectsOfType<Avatar>());

            // Back, then back again to the launcher: the tester leaves with its screen.
            Click("<-");
            Click("<-");
            Assert.Equal("EntryPoint_Standalone", SceneManager.GetActiveScene().name);
            Assert.Null(UnityEngine.Object.FindObjectOfType<TesterAB>());
        });

        [Fact]
        public void TheStaticMakerBuildsTheOutfitsAvatarOnCAndLeavesItsRig()
        {
            NewData();
            Example.Scenes.RegisterAll();
            SceneManager.LoadScene(Example.AbScenes.StaticAvatarMaker);
            GameObject Rig() => UnityEngine.Object.FindObjectsOfType<Transform>().FirstOrDefault(t => t.parent == null && t.name == "AnimatedAvatar")?.gameObject;
            try
            {
                // The static provider's item list was read; C builds the outfit XML's figure.
                EngineFixture.RunUntil(() => ItemStorage.GetDraft("a1") != null && EnginePlayer.IsIdle);
                Assert.Null(Rig());
                EnginePlayer.QueueKey(KeyCode.C);
                EngineFixture.RunUntil(() => Rig() != null);
                EngineFixture.RunUntil(() => UnityEngine.Object.FindObjectsOfType<Avatar>().Length == 0);
                Assert.Equal(new[] { "hat1", "3626", "Torso", "Legs" }, Rig().GetComponentsInChildren<EquippedItem>().Select(e => e.name));
            }
            finally
            {
                DestroyAll();
            }
        }
    }
}
