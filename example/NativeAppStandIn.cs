// Stand-in for the native app that hosts the engine in the embedded build (start scene EntryPoint_LL),
// not rebuilt: it fills NativeApp.Call, the one seam behind CommonInterface, AvatarBuilderInterface
// and DbixInterface, and prints every call it receives. It answers the XML calls (Get…Xml) from the
// file NativeApp/<call>.xml in the data folder, null where there is none; it performs SendRESTRequest
// with HttpClient (a POST when there is data, else a GET; https through UNITY_WEB_BASE) and hands the
// answer back through RESTHelper.OnFinishRESTRequest on the engine's thread, in the next frame (the
// frame waits for the answer, so a run settles only after it); once engine-ready is heard it sends
// the argument strings it was given to Main (InitDBIX, InitializeAB), one a frame, as the native app
// sends messages to the engine; what those throw is the engine's to log.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using LEGO.AvatarBuilding;
using LEGO.Base;
using UnityEngine;

namespace Example
{
    public class NativeAppStandIn : MonoBehaviour
    {
        // Every call received, as printed: "Method(arg, …)".
        public static readonly List<string> Heard = new List<string>();

        // The messages to send to Main once the engine is ready: (method, argument string).
        public static readonly Queue<(string method, string args)> Messages = new Queue<(string, string)>();

        static readonly ConcurrentQueue<Task<Action>> answers = new ConcurrentQueue<Task<Action>>();
        static bool engineReady;

        // Fills the seam and puts the stand-in's kept object in place.
        public static void Install()
        {
            Heard.Clear();
            engineReady = false;
            NativeApp.Call = Receive;
            if (FindObjectOfType<NativeAppStandIn>() == null) DontDestroyOnLoad(new GameObject("NativeApp").AddComponent<NativeAppStandIn>().gameObject);
        }

        static string Receive(string method, string[] args)
        {
            string call = $"{method}({string.Join(", ", args.Select(a => a.Length > 80 ? a.Substring(0, 80) + "…" : a))})";
            Heard.Add(call);
            string answer = null;
            if (method.StartsWith("Get") && method.EndsWith("Xml"))
            {
                string file = Path.Combine(Application.dataPath, "NativeApp", method + ".xml");
                answer = File.Exists(file) ? File.ReadAllText(file) : null;
                call += answer == null ? " -> null" : $" -> NativeApp/{method}.xml";
            }
            else if (method == nameof(CommonInterface.SendRESTRequest)) answers.Enqueue(Perform(args[0], args[1], args[3]));
            else if (method == nameof(CommonInterface.OnUnityEngineReadyInterop)) engineReady = true;
            Console.WriteLine("Native app: " + call);
            return answer;
        }

        static async Task<Action> Perform(string guid, string url, string data)
        {
            var (status, body) = await WebScenes.SendRequest(url, data, "Native app");
            return () =>
            {
                Console.WriteLine($"Native app: answers {guid} {status} ({body.Length} chars)");
                RESTHelper.OnFinishRESTRequest(guid, status, body);
            };
        }

        void Update()
        {
            WebScenes.HandAnswersOn(answers);
            if (!engineReady || Messages.Count == 0) return;
            var (method, args) = Messages.Dequeue();
            Main main = FindObjectOfType<Main>();
            Console.WriteLine($"Native app: sends {method}(\"{args}\")");
            if (method == nameof(Main.InitDBIX)) main.InitDBIX(args);
            else main.InitializeAB(args);
        }
    }
}
