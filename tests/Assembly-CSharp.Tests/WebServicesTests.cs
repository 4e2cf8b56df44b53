// The web services' stand-in (stubs/Backend) and the launcher's web tester (TesterDBIX) driven
// through it, on a copy of the data folder WebData.
using System;
using System.IO;
using System.Linq;
using Backend;
using LEGO;
using LEGO.DBIX;
using LEGO.DBIX.UI;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Each test copies WebData into its own temporary folder, so files the backend writes, such as
    /// shared outfits, go into that copy.
    /// </summary>
    public class WebServicesTests : IDisposable
    {
        readonly string data;
        readonly BackendServer server;

        public WebServicesTests()
        {
            data = Path.Combine(Path.GetTempPath(), "abtests", Guid.NewGuid().ToString("N"));
            // The copy lives under the temp folder's abtests directory, named by a fresh GUID.
            EngineFixture.CopyTree(Path.Combine(EngineFixture.RepositoryRoot(), "tests", "Assembly-CSharp.Tests", "WebData"), data);
            server = Example.WebScenes.StartBackend(data);
        }

        public void Dispose()
        {
            EngineFixture.DestroyAll();
            Environment.SetEnvironmentVariable("UNITY_WEB_BASE", null);
            server.Dispose();
        }

        /// <summary>
        /// Opens the tester against this test's own data copy.
        /// </summary>
        TesterDBIX OpenTester() => OpenTester(data);

        // On a new data folder with the Resources of the web data folder, the launcher's DBIX
        // button, the tester signed in by the sign-in stand-in.
        internal static TesterDBIX OpenTester(string data)
        {
            // A fresh data path, then only the top-level files of the web data's Resources folder
            // are copied into it, overwriting files of the same name.
            string path = EngineFixture.NewDataPath();
            foreach (string file in Directory.GetFiles(Path.Combine(data, "Resources")))
                File.Copy(file, Path.Combine(path, "Resources", Path.GetFileName(file)), true);
            Example.Scenes.RegisterAll();
            SceneManager.LoadScene(Example.Scenes.Launcher);
            EnginePlayer.RunFrame();
            EnginePlayer.QueueClick("DBIX");
            TesterDBIX tester = null;
            // The tester must exist and also be enabled; finding it while it is still disabled is
            // not enough.
            EngineFixture.RunUntil(() => (tester = UnityEngine.Object.FindObjectOfType<TesterDBIX>()) != null && tester.enabled);
            return tester;
        }

        /// <summary>
        /// Only queues the text and the click; callers must run frames afterwards.
        /// </summary>
        internal static void Search(string sku)
        {
            EnginePlayer.QueueTextOn("TesterUI/SkuInputField", sku);
            EnginePlayer.QueueClickOn("TesterUI/SearchButton");
        }

        static T Find<T>(string path) where T : Component => GameObject.Find(path).GetComponent<T>();

        static string Text(string path) => GameObject.Find(path).GetComponentInChildren<TextMeshProUGUI>().text;

        // Runs until the choose-your-path screen shows the SKU's path card.
        static void RunUntilPathCards() =>
            EngineFixture.RunUntil(() => SceneManager.GetSceneByName(Scenes.SCENE_DBIX_CYP).IsValid()
                && UnityEngine.Object.FindObjectsOfType<PathElement>().Any());

        /// <summary>
        /// Reads DbixUI's private currentFranchise field by reflection, so renaming that field or
        /// making it static breaks this helper.
        /// </summary>
        static string Franchise() =>
            ((DbixUI.Franchise)typeof(DbixUI).GetField("currentFranchise", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                .GetValue(UnityEngine.Object.FindObjectOfType<DbixUI>())).franchiseName;

        [Fact]
        public void KnownSkuLoadsOverTheWebAndOpensChooseYourPath()
        {
            TesterDBIX tester = OpenTester();
            Search("10001");
            RunUntilPathCards();
            // The searched sku becomes the application's current sku draft.
            Assert.Equal("10001", DbixApplication.Instance.SkuDraft.SkuId);
            // The tester's own UI is hidden once the choose-your-path screen loads.
            Assert.False(GameObject.Find("TesterDBIX").transform.Find("TesterUI").gameObject.activeSelf);
            Assert.Equal("default", Franchise());
            // The model and the path image are both fetched from the live host.
            Assert.Contains("GET /bi.live.example/files/10001/Model.lxfml -> 200", server.Log);
            Assert.Contains("GET /bi.live.example/files/10001/Path1.png -> 200", server.Log);
        }

        [Fact]
        public void UnknownSkuShowsCouldNotFind()
        {
            OpenTester();
            Search("424242");
            EngineFixture.RunUntil(() => !string.IsNullOrEmpty(Find<TextMeshProUGUI>("TesterUI/ErrorText").text));
            Assert.Equal("Could not find this sku", Find<TextMeshProUGUI>("TesterUI/ErrorText").text);
            Assert.Equal("Search", Text("TesterUI/SearchButton"));
            // The search's existence check asks buildinginstructions for the sku and gets a 404,
            // which produces the error text above.
            Assert.Contains("GET /bi.live.example/api/v1/buildinginstructions?ProductNumber=424242 -> 404", server.Log);
        }

        [Fact]
        public void EmptyFieldAsksNothing()
        {
            OpenTester();
            // With an empty field nothing can be awaited, so a fixed 60 frames are run before
            // checking that no request was made.
            Search("");
            for (int i = 0; i < 60; i++) EnginePlayer.RunFrame();
            Assert.Empty(server.Log);
            Assert.Equal("", Find<TextMeshProUGUI>("TesterUI/ErrorText").text);
            Assert.Equal("Search", Text("TesterUI/SearchButton"));
            Assert.True(GameObject.Find("TesterUI").activeSelf);
        }

        [Fact]
        public void QuickLoadButtonLoadsItsSku()
        {
            OpenTester();
            // Clicks the first QuickLoadSku(Clone) found under the list's content.
            EnginePlayer.QueueClickOn("TesterUI/QuickLoad/Content/QuickLoadSku(Clone)");
            RunUntilPathCards();
            // The first listing (City), loaded without the search's existence check.
            Assert.Equal("10001", DbixApplication.Instance.SkuDraft.SkuId);
            Assert.Equal("city", Franchise());
            // Assert.Single fails on zero matching log lines as well as on two or more.
            Assert.Single(server.Log, l => l.Contains("ProductNumber=10001"));
        }

        [Fact]
        public void DropdownsAndTogglesChangeTheNextLoad()
        {
            TesterDBIX tester = OpenTester();
            // Setting the dropdown's value changes tester.Environment at once, without running
            // frames; index 2 is DEV.
            Find<TMP_Dropdown>("TesterUI/EnvironmentDropdown").value = 2;
            Assert.Equal(LEGO.Base.WebBackend.DEV, tester.Environment);
            Search("10001");
            EngineFixture.RunUntil(() => !string.IsNullOrEmpty(Find<TextMeshProUGUI>("TesterUI/ErrorText").text));
            // The same sku that loads from the live host gets a 404 from the dev host.
            Assert.Contains("GET /bi.dev.example/api/v1/buildinginstructions?ProductNumber=10001 -> 404", server.Log);

            // Both flags are static, so their values are saved here and put back at the end of the
            // test.
            bool revisions = LEGO.Base.AssetProvider.UseBrickRevisions, interrupt = DbixApplication.InterruptProgressOnFail;
            EnginePlayer.QueueClickOn("TesterUI/RevisionsButton");
            EnginePlayer.QueueClickOn("TesterUI/InterruptOnFailButton");
            EngineFixture.RunUntil(() => EnginePlayer.IsIdle);
            Assert.Equal(!revisions, LEGO.Base.AssetProvider.UseBrickRevisions);
            // The label names the new state: if revisions was true, the click turns it off and the
            // label reads "Revisions Disabled".
            Assert.Equal(revisions ? "Revisions Disabled" : "Revisions Enabled", Text("TesterUI/RevisionsButton"));
            Assert.Equal(!interrupt, DbixApplication.InterruptProgressOnFail);
            Assert.Equal(interrupt ? "No interrupt on fail" : "Interrupt on fail", Text("TesterUI/InterruptOnFailButton"));

            // Index 0 switches back to the live host, and the franchise dropdown is set through
            // the City enum value.
            Find<TMP_Dropdown>("TesterUI/EnvironmentDropdown").value = 0;
            Find<TMP_Dropdown>("TesterUI/FranchiseDropdown").value = (int)TesterDBIX.SkuListing.Franchise.City;
            Search("10001");
            RunUntilPathCards();
            Assert.Equal("city", Franchise());
            LEGO.Base.AssetProvider.UseBrickRevisions = revisions;
            DbixApplication.InterruptProgressOnFail = interrupt;
        }

        [Fact]
        public void ClearButtonsAndBack()
        {
            OpenTester();
            // A key set just before the click, to prove that clearing saved data removes
            // PlayerPrefs keys.
            PlayerPrefs.SetString("WebServicesTests", "kept");
            EnginePlayer.QueueClickOn("TesterUI/ClearSavedDataButton");
            EnginePlayer.QueueClickOn("TesterUI/ClearAssetsCacheButton");
            EngineFixture.RunUntil(() => EnginePlayer.IsIdle);
            Assert.False(PlayerPrefs.HasKey("WebServicesTests"));

            EnginePlayer.QueueClickOn("TesterUI/BackButton");
            EngineFixture.RunUntil(() => UnityEngine.Object.FindObjectOfType<TesterStarter>() != null);
            Assert.Null(UnityEngine.Object.FindObjectOfType<TesterDBIX>());
            // Going back also removes the IntegrationHub object.
            Assert.Null(GameObject.Find("IntegrationHub"));
        }

        [Fact]
        public void AvatarServiceStoresSetsDeletesAndSharesOutfits()
        {
            // Talks to the backend over HTTP directly, with no scene involved.
            using var client = new System.Net.Http.HttpClient();
            // Send issues a GET when body is null and a POST otherwise, and blocks on .Result
            // until the reply's text arrives.
            string Send(string path, string body = null) => (body == null ? client.GetAsync(server.Base + path)
                : client.PostAsync(server.Base + path, new System.Net.Http.StringContent(body))).Result.Content.ReadAsStringAsync().Result;
            string config = Send("/live.avatar.example/go/15/2");
            // The config response lists service URLs rooted at this server's Base address.
            Assert.Contains(server.Base + "/avatar.example/outfits/add", config);

            string added = Send("/avatar.example/outfits/add", "<AddOutfitRequest xmlns='urn:x'><Items><![CDATA[<OutfitDraft name='A'/>]]></Items><Lxfml/><SetActive>false</SetActive></AddOutfitRequest>");
            LEGO.AB.Storage.OutfitStorage.ReadNewOutfitResponse(new LEGO.Base.Assets.XmlAsset(null, added), out string id, out string image);
            // The add response carries a GUID id and an image URL built from that id.
            Assert.True(Guid.TryParse(id, out _));
            Assert.Equal(server.Base + "/avatar.example/outfits/images/" + id + ".png", image);
            Assert.NotEmpty(client.GetByteArrayAsync(image).Result);
            // The list returns the item XML escaped as text, although it was sent inside CDATA.
            Assert.Contains("<Items>&lt;OutfitDraft name='A'/&gt;</Items>", Send("/avatar.example/outfits/list"));

            Send("/avatar.example/outfits/setactive", $"<SetActiveOutfitRequest xmlns='urn:x'><OutfitId>{id}</OutfitId></SetActiveOutfitRequest>");
            // After setactive, the active endpoint returns the new outfit's id.
            Assert.Contains(id, Send("/avatar.example/outfits/active?suppressResponseCodes=true"));

            string shared = Send("/avatar.example/outfits/share", "<ShareOutfitRequest xmlns='urn:x'><Culture>en-us</Culture><OutfitXml><![CDATA[<Outfit/>]]></OutfitXml></ShareOutfitRequest>");
            string shareId = System.Xml.Linq.XElement.Parse(shared).Element("ShareId").Value;
            // Sharing writes the CDATA content to shared/<ShareId>.xml inside this test's data
            // copy.
            Assert.Equal("<Outfit/>", File.ReadAllText(Path.Combine(data, "avatar.example", "outfits", "shared", shareId + ".xml")));

            Send("/avatar.example/outfits/delete/" + id);
            Assert.DoesNotContain(id, Send("/avatar.example/outfits/list"));
            Send("/avatar.example/outfits/active");
            // Once the outfit is deleted, the active endpoint without suppressResponseCodes
            // answers 404, which is the last line in the log.
            Assert.Equal("GET /avatar.example/outfits/active -> 404", server.Log.Last());
        }

        [Fact]
        public void SignInStandInCarriesAuthenticatedRequests()
        {
            TesterDBIX tester = OpenTester();
            // The tester's ABBridge is the scene's IntegrationHub object.
            Assert.Same(GameObject.Find("IntegrationHub"), tester.ABBridge);
            Search("10001");
            RunUntilPathCards();
            // Requests the manifest with addAuthInfo set, after the tester has signed in and
            // loaded a sku.
            var asset = LEGO.Base.Assets.AssetFactory<LEGO.Base.Assets.XmlLoader>.Create(new LEGO.Base.Assets.AssetArgs
                { baseUrl = "https://bi.live.example/api/v1/assetbundles/manifest", addAuthInfo = true }) as LEGO.Base.Assets.XmlAsset;
            var status = LEGO.Base.EntityStatus.Init;
            // The callback receives the request's status; if it never reaches Complete, RunUntil
            // throws after ten seconds.
            LEGO.Base.RequestOperator.Instance.ScheduleSingle(asset, (s, e) => status = s);
            EngineFixture.RunUntil(() => status == LEGO.Base.EntityStatus.Complete);
            Assert.Contains("LEGOAssetBundleManifest", asset.XmlText);
        }
    }
}
