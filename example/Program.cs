// The start: plays the engine for the project's code. It registers the scene builders, loads the
// first scene (EntryPoint_Standalone, the launcher, unless [start] names another), then queues the
// inputs that the options ask for one at a time, each once the run has settled after the one
// before (no input, scene load or web request waiting for a while), and stops when all are taken and
// the run has settled, or at the frame limit. It prints each scene loaded, the IMGUI buttons shown,
// screen changes, the root objects when they change, each input as it is given, and the viewer's
// steps as they are reached.
// With --data DIR, the engine's dataPath is a fresh folder holding the shipped Assets/ with DIR laid
// over it (DIR is laid out like Assets/: OfflineFiles, StreamingAssets, Resources).
//   dotnet run --project example -- [start] [--click LABEL] [--press PATH] [--slide PATH VALUE]
//       [--tap X,Y] [--swipe X,Y X,Y] [--pan X,Y X,Y] [--pinch X,Y FROM TO] [--key KEY] [--type PATH TEXT] [--choose PATH OPTION]... [--frames N] [--data DIR]
//       [--backend DIR] [--sign-in-fails] [--tutorial] [--debug-ui] [--init-dbix ARGS] [--init-ab ARGS]
// --click presses an IMGUI button by its label; --press clicks the uGUI object at PATH (as
// GameObject.Find takes it; PATH#N is the N-th of several, from 0); --slide drags the slider at PATH
// from its value to VALUE; --tap touches the screen at a point; --swipe drags one finger from a
// point to another, --pan two fingers side by side, --pinch moves two fingers about a point from
// FROM to TO pixels apart (each over ten frames); --key presses a key (Escape is the
// device's back key); --type types TEXT into the input field at PATH; --choose picks the option
// OPTION of the dropdown at PATH. --backend DIR starts the web services' stand-in (stubs/Backend) on
// the data folder DIR (port: the setting BACKEND_PORT, else a free one) and sends the run's https
// requests to it (UNITY_WEB_BASE); --sign-in-fails makes the sign-in stand-in fail; --tutorial
// sets TesterAB's EnableABTutorial; --debug-ui sets the offline testers' ShowDebugUI. With the start
// scene EntryPoint_LL the native app's stand-in (NativeAppStandIn) serves the bridges, and once the
// engine is ready sends --init-dbix ARGS to Main.InitDBIX and --init-ab ARGS to Main.InitializeAB.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Example
{
    static class Program
    {
        const int SettleFrames = 120;

        const string Usage = "usage: example [start scene] [--click LABEL] [--press PATH] [--slide PATH VALUE] [--tap X,Y] [--swipe X,Y X,Y] [--pan X,Y X,Y] [--pinch X,Y FROM TO] [--key KEY] [--type PATH TEXT] [--choose PATH OPTION]... [--frames N] [--data DIR] [--backend DIR] [--sign-in-fails] [--tutorial] [--debug-ui] [--init-dbix ARGS] [--init-ab ARGS]";

        static int Main(string[] args)
        {
            string start = Scenes.Launcher;
            int frames = 600;
            var inputs = new Queue<(string what, Action give)>();
            try
            {
                for (int i = 0; i < args.Length; i++)
                {
                    string a = args[i];
                    if (a == "--click" && i + 1 < args.Length) { string label = args[++i]; inputs.Enqueue(("click " + label, () => EnginePlayer.QueueClick(label))); }
                    else if (a == "--press" && i + 1 < args.Length) { string path = args[++i]; inputs.Enqueue(("press " + path, () => Press(path))); }
                    else if (a == "--slide" && i + 2 < args.Length) { string path = args[++i], to = args[++i]; inputs.Enqueue(($"slide {path} to {to}", () => Slide(path, float.Parse(to)))); }
                    else if (a == "--tap" && i + 1 < args.Length) { string at = args[++i]; inputs.Enqueue(("tap " + at, () => Tap(at))); }
                    else if ((a == "--swipe" || a == "--pan") && i + 2 < args.Length) { string from = args[++i], to = args[++i]; int n = a == "--pan" ? 2 : 1; inputs.Enqueue(($"{a.Substring(2)} {from} to {to}", () => RemainingStarts.Drag(n, RemainingStarts.Point(from), RemainingStarts.Point(to)))); }
                    else if (a == "--pinch" && i + 3 < args.Length) { string at = args[++i], from = args[++i], to = args[++i]; inputs.Enqueue(($"pinch at {at} from {from} to {to}", () => RemainingStarts.Pinch(RemainingStarts.Point(at), float.Parse(from), float.Parse(to)))); }
                    else if (a == "--key" && i + 1 < args.Length) { var key = Enum.Parse<KeyCode>(args[++i]); inputs.Enqueue(("key " + key, () => EnginePlayer.QueueKey(key))); }
                    else if (a == "--type" && i + 2 < args.Length) { string path = args[++i], text = args[++i]; inputs.Enqueue(($"type '{text}' into {path}", () => WebScenes.Type(Find(path), text))); }
                    else if (a == "--choose" && i + 2 < args.Length) { string path = args[++i], option = args[++i]; inputs.Enqueue(($"choose {option} in {path}", () => WebScenes.Choose(Find(path), option))); }
                    else if (a == "--frames" && i + 1 < args.Length) frames = int.Parse(args[++i]);
                    else if (a == "--data" && i + 1 < args.Length) UseDataFolder(args[++i]);
                    else if (a == "--backend" && i + 1 < args.Length) WebScenes.StartBackend(args[++i]);
                    else if (a == "--sign-in-fails") IntegrationHubStandIn.FailSignIn = true;
                    else if (a == "--tutorial") AbScenes.Tutorial = true;
                    else if (a == "--debug-ui") DbixScenes.ShowDebugUI = true;
                    else if (a == "--init-dbix" && i + 1 < args.Length) NativeAppStandIn.Messages.Enqueue(("InitDBIX", args[++i]));
                    else if (a == "--init-ab" && i + 1 < args.Length) NativeAppStandIn.Messages.Enqueue(("InitializeAB", args[++i]));
                    else if (!a.StartsWith("--")) start = a;
                    else throw new ArgumentException(a);
                }
            }
            catch (Exception e) when (e is ArgumentException || e is FormatException)
            {
                Console.Error.WriteLine(Usage);
                return 2;
            }

            Scenes.RegisterAll();
            if (start == LlScenes.EntryLl) NativeAppStandIn.Install();
            SceneManager.sceneLoaded += (scene, mode) => Console.WriteLine("Scene loaded: " + scene.name);
            SceneManager.LoadScene(start);

            // Each input waits until the run has settled after the one before.
            string buttons = "", screen = ScreenState(), objects = "";
            int settled = 0;
            for (int frame = 1; frame <= frames; frame++)
            {
                EnginePlayer.RunFrame();
                // Requests run on the clock, not on frames: a busy run gives them a moment each frame.
                if (!EnginePlayer.IsIdle) System.Threading.Thread.Sleep(1);
                DbixScenes.PrintSteps();
                Report(ref buttons, "Buttons", string.Join(" | ", EnginePlayer.ButtonsDrawn));
                Report(ref screen, "Screen", ScreenState());
                settled = EnginePlayer.IsIdle ? settled + 1 : 0;
                if (settled < SettleFrames) continue;
                string o = RootObjects();
                if (o != objects) Console.WriteLine("Objects: " + o);
                objects = o;
                if (inputs.Count == 0)
                {
                    Console.WriteLine($"Done after {frame} frames.");
                    return 0;
                }
                var (what, give) = inputs.Dequeue();
                Console.WriteLine("> " + what);
                give();
                settled = 0;
            }
            Console.WriteLine($"Frame limit {frames} reached." + (EnginePlayer.IsIdle ? "" : " Input not taken or a scene load pending."));
            return EnginePlayer.IsIdle && inputs.Count == 0 ? 0 : 1;
        }

        // Prints what changed, unless it is now empty.
        internal static void Report(ref string last, string what, string now)
        {
            if (now != last && now.Length > 0) Console.WriteLine(what + ": " + now);
            last = now;
        }

        // PATH#N picks the N-th of the active objects at PATH (as GameObject.Find takes it), in
        // creation order.
        static GameObject Find(string path)
        {
            int hash = path.LastIndexOf('#');
            int n = hash > 0 ? int.Parse(path.Substring(hash + 1)) : 0;
            GameObject[] found = GameObject.FindAll(hash > 0 ? path.Substring(0, hash) : path).ToArray();
            if (n < found.Length) return found[n];
            Console.WriteLine($"Nothing active at '{path}'.");
            return null;
        }

        static void Press(string path)
        {
            GameObject target = Find(path);
            if (target != null) EnginePlayer.QueueClickOn(target);
        }

        static void Slide(string path, float to)
        {
            GameObject target = Find(path);
            Slider slider = target?.GetComponent<Slider>();
            if (slider == null) { Console.WriteLine($"No slider at '{path}'."); return; }
            EnginePlayer.QueueDragOn(target, EnginePlayer.PointOnSlider(slider, slider.value), EnginePlayer.PointOnSlider(slider, to));
        }

        // A finger down and up at a point of the screen.
        static void Tap(string at)
        {
            Vector2 point = RemainingStarts.Point(at);
            EnginePlayer.QueueTouch(0, TouchPhase.Began, point);
            EnginePlayer.QueueTouch(0, TouchPhase.Ended, point);
        }

        // The root objects of every scene, kept ones included, with their child counts.
        static string RootObjects() =>
            string.Join(", ", UnityEngine.Object.FindObjectsOfType<Transform>().Where(t => t.parent == null)
                .Select(t => t.childCount > 0 ? $"{t.name} ({t.childCount})" : t.name));

        static void UseDataFolder(string folder)
        {
            string run = Path.Combine(Path.GetTempPath(), "example-data-" + Environment.ProcessId);
            if (Directory.Exists(run)) Directory.Delete(run, true);
            CopyTree(Path.GetFullPath("Assets"), run);
            CopyTree(Path.GetFullPath(folder), run);
            Environment.SetEnvironmentVariable("UNITY_DATA_PATH", run);
        }

        static void CopyTree(string from, string to)
        {
            if (!Directory.Exists(from)) return;
            foreach (string file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
            {
                string target = Path.Combine(to, Path.GetRelativePath(from, file));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target, true);
            }
        }

        static string ScreenState() =>
            $"{Screen.width}x{Screen.height} {Screen.orientation}, autorotate portrait {Screen.autorotateToPortrait}, " +
            $"upside down {Screen.autorotateToPortraitUpsideDown}, landscape left {Screen.autorotateToLandscapeLeft}, " +
            $"landscape right {Screen.autorotateToLandscapeRight}";
    }
}
