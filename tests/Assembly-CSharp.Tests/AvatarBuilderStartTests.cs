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

        // PATH#N presses the N-th active child of that name, as the start's --press does; null waits
        // for a press queued already.
        static void Press(string path)
        {
            string[] at = path?.Split('#');
            if (path == null) { }
            else if (at.Length == 1) EnginePlayer.QueueClickOn(path);
            else EnginePlayer.QueueClickOn(GameObject.Find(at[0].Substring(0, at[0].LastIndexOf('/'))).transform.Cast<Transform>()
                .Where(t => t.name == at[0].Substring(at[0].LastIndexOf('/') + 1) && t.gameObject.activeInHierarchy).ElementAt(int.Parse(at[1])).gameObject);
            // then settles as the start does (tweens and loads run on frames), with the screens
            // unlocked or a popup waiting for its answer
            int settled = 0;
            EngineFixture.RunUntil(() => (settled = EnginePlayer.IsIdle && (!AvatarBuilderGUI.InterfaceLock || PopupShown()) ? settled + 1 : 0) > 120);
        }

        static bool PopupShown() => typeof(LEGO.Base.PopupGUIBase).GetField("_activePopup",
            System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(AvatarBuilder.Instance.PopupGUI) != null;

        /// <summary>
        /// A data folder with AbData laid over the shipped Assets/, and no items, outfits or
        /// cached assets of earlier runs.
        /// </summary>
        static void NewData()
        {
            string data = EngineFixture.NewDataPath();
            EngineFixture.CopyTree(Path.Combine(EngineFixture.RepositoryRoot(), "tests", "Assembly-CSharp.Tests", "AbData"), data);
            DestroyAll();
            // Random choices repeat whatever ran before; the device is held upright, as a run starts
            // (the viewer's testers turn it to landscape, where the builder takes it for a tablet).
            UnityEngine.Random.InitState(0);
            Screen.orientation = ScreenOrientation.Portrait;
        }

        // Every object and the builder's item, outfit and asset stores go, so the next run starts
        // on an empty scene.
        static void DestroyAll()
        {
            EngineFixture.DestroyAll();
            LEGO.Base.Assets.AssetCache.ClearCache();
            ItemStorage.ClearItemMap();
            OutfitStorage.ClearStorage();
            // the connectome and endpoints are kept for the process: none from earlier runs
            ConnectivityDatabase.partConnections.Clear();
            LEGO.AB.Storage.ABEndpoints.endpoints.Clear();
            // nor a lock a failed run left on the builder's screens
            typeof(AvatarBuilderGUI).GetProperty(nameof(AvatarBuilderGUI.InterfaceLock)).SetValue(null, false);
        }

        /// <summary>
        /// OFFLINE (or LIVE on the services of WebBackend, signed in), Start, Show on the test's data, until the host hears the wardrobe is ready; then
        /// the job, with the run's output; the builder's kept objects go after.
        /// </summary>
        static void InWardrobe(Action<StringWriter, TesterAB> job, bool tutorial = false, bool web = false)
        {
            NewData();
            if (web) Services = WebBackend();
            var output = new Printed();
            TextWriter console = Console.Out;
            Console.SetOut(output.Console);
            // The OFFLINE button is offered off mobile devices only.
            Environment.SetEnvironmentVariable("UNITY_PLATFORM", "LinuxPlayer");
            try
            {
                Example.Scenes.RegisterAll();
                SceneManager.LoadScene(LEGO.AB.Scenes.SCENE_ENTRY_AB);
                EngineFixture.RunUntil(() => UnityEngine.Object.FindObjectOfType<TesterAB>() != null);
                var tester = UnityEngine.Object.FindObjectOfType<TesterAB>();
                tester.EnableABTutorial = tutorial;
                Click(web ? "LIVE" : "OFFLINE");
                Click("Start");
                Click("Show");
                try { EngineFixture.RunUntil(() => output.ToString().Contains("Wardrobe is ready") && Avatar.Active?.AnimatedGO != null); }
                catch (TimeoutException) { throw new TimeoutException("No wardrobe; the run printed:\n" + output); }
                try { Press(null); job(output, tester); }
                catch (TimeoutException) { throw new TimeoutException("Timed out; the run printed:\n" + output); }
            }
            finally
            {
                DestroyAll();
                Services?.Dispose();
                Services = null;
                Environment.SetEnvironmentVariable("UNITY_WEB_BASE", null);
                Environment.SetEnvironmentVariable("UNITY_PLATFORM", null);
                Console.SetOut(console);
            }
        }

        // The run's output. The backend's threads print too: it is read under the lock that the
        // console's synchronized writer takes for each write.
        sealed class Printed : StringWriter
        {
            public readonly TextWriter Console;
            public Printed() => Console = TextWriter.Synchronized(this);
            public override string ToString() { lock (Console) return base.ToString(); }
        }

        // A web run's services: the stand-in on AbData laid over with AbWebData (configuration,
        // item list, the user's outfits), the brick bundles where the brick service has them.
        static Backend.BackendServer Services;

        static Backend.BackendServer WebBackend()
        {
            string tests = Path.Combine(EngineFixture.RepositoryRoot(), "tests", "Assembly-CSharp.Tests"), data = Path.Combine(Path.GetTempPath(), "abtests", Guid.NewGuid().ToString("N"));
            foreach (var (from, to) in new[] { ("AbData", ""), ("AbWebData", ""), ("AbData/OfflineFiles/BrickData", "avatar.example/bricks/v2.2_android") })
                EngineFixture.CopyTree(Path.Combine(tests, from), Path.Combine(data, to));
            return Example.WebScenes.StartBackend(data);
        }

        static string Stored(string file) => File.ReadAllText(Path.Combine(Services.DataFolder, "avatar.example", "outfits", file));

        // An outfit's button in the wardrobe (OutfitButtons/NAME under its background).
        static void PressOn(string outfit, string button)
        {
            var avatar = UnityEngine.Object.FindObjectsOfType<Avatar>().Single(a => a.Outfit.GUID == outfit);
            EnginePlayer.QueueClickOn(avatar.transform.parent.Find("OutfitBackground(Clone)/OutfitButtons/" + button).gameObject);
            Press(null);
        }

        // A swipe to the right brings the first outfit to the middle, active.
        static void SwipeToTheFirst()
        {
            Example.RemainingStarts.Drag(1, new Vector2(300, 1000), new Vector2(900, 1000));
            Press(null);
            Assert.Equal("o1", Avatar.Active.Outfit.GUID);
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
        public void EditingPutsAnItemOnAFieldChangesTheSkinAndRandomizes() => InWardrobe((output, _) =>
        {
            Press("EditOutfitButton");
            Press(ItemPanel + "ItemGUIPhone/Categories/HeadAccessory");
            Press(ItemPanel + "ItemGUIPhone/Items/BeltItem(Clone)#1");
            var avatar = Avatar.Active;
            var hat = avatar.GetItemsForItemType(BaseItem.ItemType.HeadAccessory).Single();
            Assert.Equal("hat1", hat.draft.itemName);
            Assert.Equal(BaseItem.ItemType.HeadAccessory, hat.baseConnection.FieldItemType);
            Assert.Equal("head1", hat.baseConnection.GetParentItem().draft.itemName);
            Assert.Contains("itemID=\"a1\"", avatar.GenerateOutfitXmlFromItemHierarchy());
            Press(ItemPanel + "SkinTones_Minifigure/SkinTone_18");
            Assert.Equal(18, avatar.CurrentSkinMat);
            Press(ItemPanel + "RandomizeButton");
            Assert.Equal(24, avatar.CurrentSkinMat);
            Assert.All(avatar.GetMainItems(), item => Assert.NotNull(item));
        });

        [Fact]
        public void EditingPutsAnItemOnAnEmptyField() => InWardrobe((output, _) =>
        {
            Press("EditOutfitButton");
            Press(ItemPanel + "ItemGUIPhone/Categories/NeckAccessory");
            Assert.False(GameObject.Find(ItemPanel + "ItemGUIPhone/Items/BeltItem(Clone)").GetComponent<Toggle>().isOn);
            Press(ItemPanel + "ItemGUIPhone/Items/BeltItem(Clone)");
            var scarf = Avatar.Active.GetItemsForItemType(BaseItem.ItemType.NeckAccessory).Single();
            Assert.Equal(("redscarf", "torso2"), (scarf.draft.itemName, scarf.baseConnection.GetParentItem().draft.itemName));
        });

        [Fact]
        public void OpeningACategoryClosesTheOpenOneGoingBackShowsItsBeltAndPressingItClosesTheDrawer() => InWardrobe((output, _) =>
        {
            string phone = ItemPanel + "ItemGUIPhone/";
            string[] Belt() => GameObject.Find(phone + "Items").GetComponentsInChildren<BeltItemEventHelper>().Select(b => b.ci.bi.draft.itemName).ToArray();
            Press("EditOutfitButton");
            Press(phone + "Categories/HeadAccessory");
            Press(phone + "Categories/NeckAccessory");
            Assert.False(GameObject.Find(phone + "Categories/HeadAccessory").GetComponent<Toggle>().isOn);
            Press(phone + "Categories/HeadAccessory");
            Assert.Equal(new[] { "hat2", "hat1" }, Belt());
            Press(phone + "Categories/HeadAccessory");
            Assert.Empty(Belt());
        });

        [Fact]
        public void TheTutorialRunsToItsEndAndTellsTheHost() => InWardrobe((output, tester) =>
        {
            Press("EditOutfitButton");
            Assert.Contains("Tutorial: ArrowHeadAcc", output.ToString());
            Press(ItemPanel + "ItemGUIPhone/Categories/HeadAccessory");
            Assert.False(tester.EnableABTutorial);
            Assert.False(UnityEngine.Object.FindObjectsOfType<ABTutorial>(true).Single().gameObject.activeSelf);
        }, tutorial: true);

        [Fact]
        public void WebDoneSavesTheEditedOutfitItsImageAndTellsTheHost() => InWardrobe((output, _) =>
        {
            Press("EditOutfitButton");
            Press(ItemPanel + "ItemGUIPhone/Categories/HeadAccessory");
            Press(ItemPanel + "ItemGUIPhone/Items/BeltItem(Clone)#1");
            Press("UI/ScreenSpaceUI/DoneButton");
            var saved = System.Xml.Linq.XElement.Parse(Stored("list")).Elements("Outfit").Single(o => (string)o.Element("OutfitId") == "o2");
            Assert.Contains("itemID=\"a1\"", (string)saved.Element("Items"));
            Assert.StartsWith("<LXFML", (string)saved.Element("Lxfml"));
            Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, File.ReadAllBytes(Path.Combine(Services.DataFolder, "avatar.example", "outfits", "images", "o2.png")).Take(4));
            Assert.Contains($"New Path {Services.Base}/avatar.example/outfits/images/o2.png", output.ToString());

            // Shown again, the saved outfit's thumbnail is that PNG, read with the outfit.
            Press("UI/ScreenSpaceUI/DoneButton");
            Click("Show");
            EngineFixture.RunUntil(() => Avatar.Active?.AnimatedGO != null);
            var o2 = Avatar.Active;
            Assert.True(o2.Outfit.Thumbnail.IsComplete());
            Assert.Equal((1, 1), (o2.Outfit.Thumbnail.Texture.width, o2.Outfit.Thumbnail.Texture.height));
        }, web: true);

        [Fact]
        public void WebSetsAnOutfitActive() => InWardrobe((output, _) =>
        {
            SwipeToTheFirst();
            PressOn("o1", "SetActiveOutfitToggle");
            Assert.Contains("<OutfitId>o1</OutfitId>", Stored("active"));
            Assert.Equal("o1", Avatar.Profile.Outfit.GUID);
        }, web: true);

        [Fact]
        public void WebDeletesAnOutfitAfterItsPopup() => InWardrobe((output, _) =>
        {
            SwipeToTheFirst();
            PressOn("o1", "DeleteOutfitButton");
            Assert.Contains("Popup: " + WardrobeGUI.DELETE_AVATAR, output.ToString());
            Assert.Contains("<OutfitId>o1</OutfitId>", Stored("list"));
            // a second press while the popup slides out does not run the delete again
            EnginePlayer.QueueClickOn("UI/PopUpsCanvas/Popups/" + WardrobeGUI.DELETE_AVATAR + "/SecondButton");
            Press("UI/PopUpsCanvas/Popups/" + WardrobeGUI.DELETE_AVATAR + "/SecondButton");
            Assert.DoesNotContain("<OutfitId>o1</OutfitId>", Stored("list"));
            Assert.DoesNotContain("Exception", output.ToString());
            Assert.Equal(new[] { "o2" }, UnityEngine.Object.FindObjectsOfType<Avatar>().Select(a => a.Outfit.GUID));
            Assert.Equal("o2", Avatar.Profile.Outfit.GUID);
        }, web: true);

        [Fact]
        public void WebDeletesTheProfileOutfitShownSinceTheWardrobeOpened() => InWardrobe((output, _) =>
        {
            PressOn("o2", "DeleteOutfitButton");
            Assert.NotNull(GameObject.Find("UI/PopUpsCanvas/Popups/" + WardrobeGUI.DELETE_AVATAR + "/OutfitImage").GetComponent<Image>().sprite);
            Press("UI/PopUpsCanvas/Popups/" + WardrobeGUI.DELETE_AVATAR + "/SecondButton");
            Assert.DoesNotContain("<OutfitId>o2</OutfitId>", Stored("list"));
            Assert.Equal("o1", Avatar.Profile.Outfit.GUID);
        }, web: true);

        [Fact]
        public void WebSharesAnOutfitWithAPose() => InWardrobe((output, _) =>
        {
            PressOn("o2", "ShareAvatarButton");
            Press("UI/PopUpsCanvas/Popups/" + WardrobeGUI.SHARE_AVATAR + "/SecondButton");
            string shared = File.ReadAllText(Directory.GetFiles(Path.Combine(Services.DataFolder, "avatar.example", "outfits", "shared")).Single());
            Assert.Contains("<Pose name=", shared);
            Assert.True(Avatar.Active.Shared);
        }, web: true);

        [Fact]
        public void WebMakesANewRandomOutfit() => InWardrobe((output, _) =>
        {
            Press("UI/ScreenSpaceUI/WardrobeFullRect/NewMinifigureButton");
            Assert.Equal(3, System.Xml.Linq.XElement.Parse(Stored("list")).Elements("Outfit").Count());
            Assert.Equal(3, UnityEngine.Object.FindObjectsOfType<Avatar>().Length);
            Assert.True(Avatar.Active.Outfit.IsSaved);
        }, web: true);

        [Fact]
        public void WebAFailedRequestShowsItsPopup() => InWardrobe((output, _) =>
        {
            Services.Dispose();
            Press("UI/ScreenSpaceUI/WardrobeFullRect/NewMinifigureButton");
            Assert.Contains("Popup: " + WardrobeGUI.INTERNET_LOSS_NEW_AVATAR, output.ToString());
        }, web: true);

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
