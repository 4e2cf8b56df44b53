// The embedded entry: the start's EntryPoint_LL (Main) driven by the start's stand-in of the native
// app, which sends Main the argument strings and hears every call of the bridges. Each test makes a
// small offline instruction set: SKU 75253 with the submodel Boat, its path Hull of two steps, and
// the viewer's offline configuration where the embedded viewer reads it (StreamingAssets/Text).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Example;
using LEGO.AvatarBuilding;
using LEGO.Base;
using LEGO.Base.Assets;
using LEGO.DBIX;
using LEGO.DBIX.UI;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Implements IDisposable so that xUnit runs Dispose after each test and resets the bridge and
    /// engine state that Start set up.
    /// </summary>
    public class EmbeddedEntryTests : IDisposable
    {
        /// <summary>
        /// The fields are pipe-separated and read by position; the fourth is the SKU that the
        /// viewer loads, as the SkuId assert shows.
        /// </summary>
        const string InitDbix = "STREAMING_ASSETS|NONE|en-US|75253|Jaws|true";

        /// <summary>
        /// Each of Hull's two steps adds one brick, so the tracked step count is 2.
        /// </summary>
        static readonly string Boat = DbixOfflineTests.Lxfml("Boat", DbixOfflineTests.Brick(0, 3001) + DbixOfflineTests.Brick(1, 3003),
            "<SubBuild refID='0' name='Hull'><Step refID='1'><In brickRef='0'/></Step><Step refID='2'><In brickRef='1'/></Step></SubBuild>");

        static List<string> Heard => NativeAppStandIn.Heard;

        /// <summary>
        /// A fresh EntryPoint_LL with the native app's stand-in, which sends the messages given once
        /// the engine is ready; runs until engine-ready is heard.
        /// </summary>
        static void Start(params (string method, string args)[] messages)
        {
            // Engine objects, cached assets and saved prefs are cleared so that no run sees state
            // left by an earlier test.
            EngineFixture.DestroyAll();
            AssetCache.ClearCache();
            PlayerPrefs.DeleteAll();
            // The tracking singleton lives as long as the process; a fresh one for each run of Main.
            typeof(Tracking).GetField("instance", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, null);
            string data = EngineFixture.NewDataPath();
            DbixOfflineTests.WriteSku(data, "<sku><models><model name='Boat' biUrl='boat.lxfml' vxId='vx1' imageUrl='boat.png'><path name='Hull' imageUrl='hull.png'/></model></models></sku>",
                new[] { "boat", "hull" }, new[] { "3001", "3003" }, ("Boat", Boat));
            EngineFixture.Write(data, "StreamingAssets/Text/DBIXConfigurationOFFLINE", File.ReadAllBytes(Path.Combine(data, "Resources/DBIXConfigurationOFFLINE.xml")));
            // The example scenes must be registered before the entry scene below can be loaded.
            Example.Scenes.RegisterAll();
            // The messages are queued before the entry scene loads, so they are waiting when
            // engine-ready fires.
            foreach (var message in messages) NativeAppStandIn.Messages.Enqueue(message);
            NativeAppStandIn.Install();
            SceneManager.LoadScene(LlScenes.EntryLl);
            // The first call the native app hears is engine-ready (see the first test), which
            // marks Main as started.
            EngineFixture.RunUntil(() => Heard.Count > 0);
        }

        public void Dispose()
        {
            // The bridge hook and the message queue are cleared, and StandaloneMode is set back to
            // true, so the next test's Start begins clean.
            NativeApp.Call = null;
            NativeAppStandIn.Messages.Clear();
            EngineFixture.DestroyAll();
            LEGOApplication.StandaloneMode = true;
        }

        static BiPlayer Player => DbixApplication.Instance.BiPlayer;

        /// <summary>
        /// The viewer opened by InitDBIX, settled: the path Hull played to its end, then out of the viewer.
        /// </summary>
        static void PlayHullAndLeave()
        {
            // Pressing Hull's button opens the path at step 0, where only the first brick is
            // shown.
            EngineFixture.Press(UnityEngine.Object.FindObjectOfType<PathElement>().transform.Find("button").gameObject);
            Assert.Equal(("Hull", 0, 1), (Player.CurrentPathName, Player.CurrentStep, Player.StepBricksList.Count(b => b.gameObject.activeSelf)));
            // Next moves to step 1, the last of Hull's two steps.
            EngineFixture.Press(GameObject.Find("nextStepButton"));
            Assert.Equal(1, Player.CurrentStep);
            EngineFixture.Press(GameObject.Find("exitBiButton"));
            // Leaving the path screen as well is what ends the viewer, as the exit call the next
            // test checks shows.
            EngineFixture.Press(GameObject.Find("ChoosePathUI/backButton"));
        }

        [Fact]
        public void EngineReadyReachesTheNativeAppOnceTheManagersAreBuilt()
        {
            Start();
            // Before any message, engine-ready is the only call the native app hears.
            Assert.Equal(new[] { "OnUnityEngineReadyInterop()" }, Heard);
            Assert.NotNull(DbixApplication.Instance);
            Assert.IsType<LEGO.AB.ABManager>(LEGO.AB.AvatarBuilder.Instance.Main);
            EngineFixture.Settle();
            // Settling further does not send engine-ready a second time.
            Assert.Equal(new[] { "OnUnityEngineReadyInterop()" }, Heard);
        }

        [Fact]
        public void InitDbixLoadsTheSkuPlaysAPathAndTheNativeAppHearsEachTrackedEventPackedAndTheExitOnce()
        {
            var tracked = new List<string>();
            Start(("InitDBIX", InitDbix));
            // The listeners are attached after Start, because Start drops the earlier Tracking
            // instance.
            Tracking.Instance.OnStateTracked += state => tracked.Add($"TrackState({state})");
            Tracking.Instance.OnCustomTracked += (state, keys, values) => tracked.Add($"TrackCustom({state}, {string.Join(",", keys)}, {string.Join(",", values)})");
            EngineFixture.Settle();
            // The configuration, bundle manifest and SKU exception XML are asked for in this
            // order.
            Assert.Equal(new[] { "GetDBIXConfigurationXml()", "GetDBIXBundleManifestXml()", "GetDBIXSKUExceptionXml()" }, Heard.Where(c => c.StartsWith("Get")));
            Assert.Equal("75253", DbixApplication.Instance.SkuDraft.SkuId);
            Assert.Equal(new[] { "Hull" }, UnityEngine.Object.FindObjectsOfType<PathElement>().Select(p => p.SubmodelPath.PathName));

            PlayHullAndLeave();
            // Every tracked event reaches the native app, in the same order and with the same text
            // as the local listeners saw.
            Assert.Equal(tracked, Heard.Where(c => c.StartsWith("Track")));
            Assert.Contains("TrackState(dbix:stepview:75253:Boat:Hull:2)", tracked);
            // stepNumber 1 matches CurrentStep at leaving, and stepsNumber is Hull's two steps.
            Assert.Contains("TrackCustom(dbix:stepviewclosed, productNumber,modelName,pathName,stepNumber,stepsNumber, 75253,Boat,Hull,1,2)", tracked);
            Assert.False(SceneManager.GetSceneByName("DBIXMain").IsValid());
            Assert.Single(Heard, "OnDBIXExit()");
            // a second exit of the viewer is not passed on
            DbixApplication.Instance.ExitToParentApp();
            EngineFixture.Settle();
            Assert.Single(Heard, "OnDBIXExit()");
        }

        /// <summary>
        /// The second character of the id goes into the Created timestamp, so ids need a digit
        /// there. The items are an OutfitDraft wrapped in CDATA.
        /// </summary>
        static string Outfit(string id, string name) =>
            $"<Outfit><OutfitId>{id}</OutfitId><ImageUrl>https://avatar.example/images/{id}.png</ImageUrl><Created>2020-01-0{id[1]}T00:00:00Z</Created><IsCustom>true</IsCustom><Items><![CDATA[" +
            $"<OutfitDraft name='{name}' theme='Mini Figures' type='Minifigure' skinMaterial='24'><Item slot='Torso' itemID='t1'><Item slot='Legs' itemID='l1'/><Item slot='Head' itemID='h1'/></Item></OutfitDraft>]]></Items></Outfit>";

        [Fact]
        public void InitializeAbOpensTheBuilderWithTheNativeAppsConfigurationAndItsRestAndDoneExitsOnce()
        {
            // the endpoints are kept for the process, the first of a name winning: none from earlier runs
            LEGO.AB.Storage.ABEndpoints.endpoints.Clear();
            // The nine fields are read by position; eight are too few (see the last test).
            Start(("InitializeAB", "WEB|LIVE|en-US|0|0|false|true|false|false"));
            // the native app's configuration names the avatar service, which the web stand-in serves
            string web = Path.Combine(Path.GetTempPath(), "abtests", Guid.NewGuid().ToString("N"));
            EngineFixture.Write(Application.dataPath, "NativeApp/GetABConfigurationXml.xml", "<configuration><customvalues/><assets><connectome>https://avatar.example/connectome.xml</connectome></assets>" +
                "<endpoints><outfits>" + string.Concat(new[] { ("GetOutfitForUser", "outfits/list"), ("GetActiveOutfitForUser", "outfits/active"), ("GetAllItemsAvailableForUser", "items") }
                    .Select(e => $"<endpoint><name>{e.Item1}</name><url>https://avatar.example/{e.Item2}</url></endpoint>")) + "</outfits></endpoints></configuration>");
            EngineFixture.Write(web, "avatar.example/connectome.xml", "<Connectome><FieldConnectome/><ItemConnectome/></Connectome>");
            EngineFixture.Write(web, "avatar.example/items", "<Items>" + string.Concat(new[] { "t1 Torso", "l1 Legs", "h1 Head" }.Select(i => i.Split(' ')).Select(i =>
                $"<Item id='{i[0]}' name='{i[1]}1' type='{i[1]}' figureType='Minifigure' externalIP='false' timeStamp='2020-01-01T00:00:00Z' url='{i[0]}' thumbnail='{i[0]}.png'/>")) + "</Items>");
            EngineFixture.Write(web, "avatar.example/outfits/list", "<Outfits>" + Outfit("o2", "First") + Outfit("o1", "Second") + "</Outfits>");
            EngineFixture.Write(web, "avatar.example/outfits/active", Outfit("o1", "Second"));
            foreach (string id in new[] { "o1", "o2" })
                EngineFixture.Write(web, $"avatar.example/images/{id}.png", new Texture2D(1, 1).EncodeToPNG());
            // The finally clears UNITY_WEB_BASE so that later tests do not reach this backend.
            using var server = WebScenes.StartBackend(web);
            try
            {
                // On a timeout the calls heard so far are put into the message, which shows where
                // the start stopped.
                try { EngineFixture.RunUntil(() => Heard.Contains("OnABWardrobeReady()")); }
                catch (TimeoutException) { throw new TimeoutException("No wardrobe; the native app heard: " + string.Join("; ", Heard)); }
                Assert.Contains("GetABConfigurationXml()", Heard);
                // The items, the outfit list and the active outfit are requested in this order,
                // and the items and active requests carry query parameters.
                Assert.Equal(new[] { "https://avatar.example/items/?itemType=item&Platform=android", "https://avatar.example/outfits/list", "https://avatar.example/outfits/active?suppressResponseCodes=true" },
                    Heard.Where(c => c.StartsWith("SendRESTRequest")).Select(c => c.Split(", ")[1]));
                // Ordered by x position, the avatars follow the list's order, First then Second,
                // rather than the order of the ids.
                Assert.Equal(new[] { "First", "Second" }, UnityEngine.Object.FindObjectsOfType<LEGO.AB.Model.Avatar>().OrderBy(a => a.transform.position.x).Select(a => a.Outfit.Name));
                // The active outfit o1 becomes the profile's outfit.
                Assert.Equal("o1", LEGO.AB.Model.Avatar.Profile.Outfit.GUID);

                EngineFixture.Settle();
                EngineFixture.Press(GameObject.Find("UI/ScreenSpaceUI/DoneButton"));
                // Done is pressed twice, but the native app hears OnABExit once.
                EngineFixture.Press(GameObject.Find("UI/ScreenSpaceUI/DoneButton"));
                Assert.Single(Heard, "OnABExit()");
            }
            finally { Environment.SetEnvironmentVariable("UNITY_WEB_BASE", null); }
        }

        [Fact]
        public void TooFewFieldsFailAsMainDoes()
        {
            // Main reads past the three fields given and throws; the engine logs the error and
            // nothing is loaded.
            Start(("InitDBIX", "STREAMING_ASSETS|NONE|en-US"));
            EngineFixture.Settle();
            // the engine logged what the message threw; nothing was loaded
            Assert.Equal(new[] { "OnUnityEngineReadyInterop()" }, Heard);
            Main main = UnityEngine.Object.FindObjectOfType<Main>();
            // Calling Main directly shows the exception that the message raised.
            Assert.Throws<IndexOutOfRangeException>(() => main.InitDBIX("STREAMING_ASSETS|NONE|en-US"));
            Assert.Throws<IndexOutOfRangeException>(() => main.InitializeAB("FILESYSTEM|NONE|en-US|0|0|false|true|false"));
        }
    }
}
