// The start's web parts: the backend stand-in started on a data folder (with UNITY_WEB_BASE pointed at
// it), the builder of EntryPoint_DBIX (the web tester with its uGUI, as the scene file sets it, the
// rest filled as SceneWiring does) and the stand-in of the IntegrationHub scene (the sign-in service,
// not rebuilt): it signs the tester in at once with a test account through the tester's hooks, and
// carries the tester's authenticated requests to the backend. Input helpers for the start's options
// --type (an input field) and --choose (a dropdown option).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using Backend;
using LEGO;
using LEGO.Base;
using LEGO.DBIX;
using LEGO.DBIX.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using static Example.SceneWiring;

namespace Example
{
    public static class WebScenes
    {
        // The quick-load list of the web tester, as its scene lists it.
        public static readonly TesterDBIX.SkuListing[] QuickLoad =
        {
            new TesterDBIX.SkuListing { name = "Sample set", id = "10001", franchise = TesterDBIX.SkuListing.Franchise.City },
            new TesterDBIX.SkuListing { name = "Second set", id = "10002", franchise = TesterDBIX.SkuListing.Franchise.Technic },
        };

        public static void Register()
        {
            EnginePlayer.RegisterScene(LEGO.DBIX.Scenes.SCENE_ENTRY_DBIX, BuildEntryPointDbix);
            EnginePlayer.RegisterScene(LEGO.DBIX.Scenes.SCENE_INTEGRATION_HUB, () => new GameObject("IntegrationHub").AddComponent<IntegrationHubStandIn>());
        }

        static readonly HttpClient client = new HttpClient();

        // The answers of requests sent, each handed on in the frame that finds it, which waits for
        // it, so a run settles only after them.
        public static void HandAnswersOn(ConcurrentQueue<Task<Action>> answers)
        {
            while (answers.TryDequeue(out Task<Action> answer))
            {
                answer.Wait(TimeSpan.FromSeconds(30));
                if (answer.IsCompletedSuccessfully) answer.Result();
            }
        }

        // Sends an authenticated request as the native app or the sign-in service would: a POST when
        // there is data, else a GET, https through UNITY_WEB_BASE; gives back the status the apps
        // read ("OK" or RESTHelper's failed status) and the body.
        public static async Task<(string status, string body)> SendRequest(string url, string data, string who)
        {
            url = UnityEngine.Networking.UnityWebRequest.Route(url);
            string status = RESTHelper.FailedStatus, body = string.Empty;
            try
            {
                using HttpResponseMessage response = string.IsNullOrEmpty(data)
                    ? await client.GetAsync(url)
                    : await client.PostAsync(url, new StringContent(data, Encoding.UTF8, "text/xml"));
                body = await response.Content.ReadAsStringAsync();
                if (response.IsSuccessStatusCode) status = "OK";
            }
            catch (Exception e) { Console.WriteLine(who + ": " + e.Message); }
            return (status, body);
        }

        // Starts the backend on the folder (port: the setting BACKEND_PORT, else a free one) and sends
        // the run's https requests to it.
        public static BackendServer StartBackend(string folder)
        {
            int.TryParse(Environment.GetEnvironmentVariable("BACKEND_PORT"), out int port);
            var server = new BackendServer(folder, port);
            Environment.SetEnvironmentVariable("UNITY_WEB_BASE", server.Base);
            Console.WriteLine($"Backend: serving {server.DataFolder} at {server.Base}");
            return server;
        }

        static void BuildEntryPointDbix()
        {
            var root = new GameObject("TesterDBIX", typeof(RectTransform));
            root.SetActive(false);
            root.AddComponent<Canvas>();
            // A button labelled with its name less "Button".
            Button Labelled(GameObject parent, string name) => Control<Button>(parent, name, name.Replace("Button", ""));
            var ui = Child(root, "TesterUI");
            var environment = Control<TMP_Dropdown>(ui, "EnvironmentDropdown");
            var franchise = Control<TMP_Dropdown>(ui, "FranchiseDropdown");
            var sku = Control<TMP_InputField>(ui, "SkuInputField");
            var error = Control<TextMeshProUGUI>(ui, "ErrorText");
            Button search = Labelled(ui, "SearchButton"), revisions = Labelled(ui, "RevisionsButton"), interrupt = Labelled(ui, "InterruptOnFailButton"),
                clearSaved = Labelled(ui, "ClearSavedDataButton"), clearCache = Labelled(ui, "ClearAssetsCacheButton"),
                advancedButton = Labelled(ui, "AdvancedPanelButton"), back = Labelled(ui, "BackButton");
            var content = Child(Child(ui, "QuickLoad"), "Content");
            var advanced = Child(root, "AdvancedPanel");
            advanced.AddComponent<Animator>();
            advanced.SetActive(false);
            var token = Control<TMP_InputField>(advanced, "TokenInputField");
            Button debug = Labelled(advanced, "DebugButton"), stats = Labelled(advanced, "StatsButton"), close = Labelled(advanced, "CloseButton");
            var loading = Child(root, "LoadingScreen");
            Add<LoadingScreen>(loading);

            DBIXAppSettings settings = DbixScenes.Settings();
            var environments = new[] { WebBackend.LIVE, WebBackend.WEBQA, WebBackend.DEV }.Select(e =>
            {
                var so = Asset<EnvironmentUI_SO>(e.ToString());
                so.backendEnv = e;
                return so;
            }).ToList();
            var franchises = Enum.GetValues<TesterDBIX.SkuListing.Franchise>().Select(f =>
            {
                var so = Asset<FranchiseUI_SO>(f.ToString());
                so.franchise = f;
                return so;
            }).ToList();
            var tester = root.AddComponent<TesterDBIX>();
            tester.UseIntegrationHub = true;
            tester.loadingScreenGo = loading;
            tester.skuList = QuickLoad.ToList();
            Add<TesterDBIX>(root, "testerUI", ui, "environmentDropDown", environment, "environmentUIList", environments,
                "franchiseDropDown", franchise, "franchiseUIList", franchises, "skuIDInputField", sku, "errorTextUI", error,
                "searchButton", search, "revisionsButton", revisions,
                "revisionsOffColor", new Color(0.6f, 0.6f, 0.6f), "revisionsOnColor", new Color(0.2f, 0.8f, 0.2f),
                "interruptOnFailButton", interrupt, "clearSavedDataButton", clearSaved, "clearAssetsCacheButton", clearCache,
                "advancedPanelButton", advancedButton, "backButton", back, "advancedPanel", advanced, "tokenInputField", token,
                "debugButton", debug, "statsButton", stats, "closeButton", close, "scrollviewContentTransform", content.transform,
                "quickLoadSkuButtonPrefab", Prefab("QuickLoadSku", go => { go.AddComponent<RectTransform>(); Control<Button>(go, null, ""); }),
                "DbixAppConfig", settings, "DbixApplication", settings.DbixApplicationPrefab);
            root.AddComponent<TextsPrinted>();
            root.SetActive(true);
        }

        // Prints the tester's texts (error, button labels) as they change, for the run's output.
        class TextsPrinted : MonoBehaviour
        {
            readonly Dictionary<TextMeshProUGUI, string> shown = new Dictionary<TextMeshProUGUI, string>();

            void LateUpdate()
            {
                foreach (TextMeshProUGUI t in GetComponentsInChildren<TextMeshProUGUI>(true))
                {
                    if (shown.TryGetValue(t, out string was) && was != t.text && !(t.text ?? "").StartsWith("Searching"))
                        Console.WriteLine($"TesterDBIX: {(t.name == "Text" ? t.transform.parent.name : t.name)} shows '{t.text}'");
                    shown[t] = t.text;
                }
            }
        }

        // A uGUI control on a new child (or on the object itself when name is null), with a text
        // child showing the label when there is one.
        internal static T Control<T>(GameObject parent, string name, string label = null) where T : Component
        {
            GameObject go = name == null ? parent : Child(parent, name);
            if (label != null) Child(go, "Text").AddComponent<TextMeshProUGUI>().text = label;
            return Add<T>(go);
        }

        // --type: the text typed into the input field at the path, editing then ends.
        public static void Type(GameObject target, string text)
        {
            var field = target?.GetComponent<TMP_InputField>();
            if (field == null) { Console.WriteLine("No input field there."); return; }
            EnginePlayer.QueueTextOn(target, text);
        }

        // --choose: the option of that text picked in the dropdown at the path.
        public static void Choose(GameObject target, string option)
        {
            var dropdown = target?.GetComponent<TMP_Dropdown>();
            int index = dropdown == null ? -1 : dropdown.options.FindIndex(o => o.text == option);
            if (index < 0) { Console.WriteLine($"No dropdown option '{option}' there."); return; }
            dropdown.value = index;
        }
    }

    // Stand-in for the IntegrationHub scene's sign-in service: when it loads it fills the tester's
    // hooks. Rig signs in with the test account at once (or fails when FailSignIn is set) and calls
    // the tester's OnUserLoggedIn_… (OnLogInFailed_…) handler where it has one, then calls back;
    // PerformRequest sends the request (a POST when there is data, else a GET; https through
    // UNITY_WEB_BASE) and hands the answer back through OnFinishRESTRequest on the engine's thread,
    // in the next frame (the frame waits for the answer, so a run settles only after it).
    public class IntegrationHubStandIn : MonoBehaviour
    {
        public const string TestAccount = "test-account";
        public static bool FailSignIn;
        readonly ConcurrentQueue<Task<Action>> answers = new ConcurrentQueue<Task<Action>>();

        void Awake()
        {
            Tester tester = FindObjectOfType<Tester>();
            if (tester == null) return;
            // The sign-in service outlives scene loads (the builder's scene is loaded Single); the
            // testers destroy it, their ABBridge, as they leave.
            DontDestroyOnLoad(gameObject);
            tester.ABBridge = gameObject;
            tester.Rig = done => SignIn(tester, done);
            tester.PerformRequest = (guid, url, type, data) => Perform(tester, guid, url, data);
            tester.ToggleActiveBridge = on => Console.WriteLine("IntegrationHub: bridge " + (on ? "on" : "off"));
            tester.TrackNavigationEvent = (state, values) => Console.WriteLine("IntegrationHub: track " + state);
            tester.TrackActionEvent = (action, values) => Console.WriteLine($"IntegrationHub: track {action} {string.Join(",", values.Select(v => v.Key + "=" + v.Value))}");
        }

        void SignIn(Tester tester, Action done)
        {
            Console.WriteLine(FailSignIn ? "IntegrationHub: sign-in failed" : "IntegrationHub: signed in as " + TestAccount);
            string handler = FailSignIn ? "OnLogInFailed_" : "OnUserLoggedIn_";
            foreach (MethodInfo m in tester.GetType().GetMethods().Where(m => m.Name.StartsWith(handler) && m.GetParameters().Length == 0))
                m.Invoke(tester, null);
            if (!FailSignIn) done?.Invoke();
        }

        void Perform(Tester tester, string guid, string url, string data) => answers.Enqueue(Answer(tester, guid, url, data));

        static async Task<Action> Answer(Tester tester, string guid, string url, string data)
        {
            var (status, body) = await WebScenes.SendRequest(url, data, "IntegrationHub");
            return () => tester.OnFinishRESTRequest(guid, status, body);
        }

        void Update() => WebScenes.HandAnswersOn(answers);
    }
}
