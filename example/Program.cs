// The start: plays the engine for the project's code. It registers the scene builders, loads the
// first scene (EntryPoint_Standalone, the launcher, unless [start] names another), then queues the
// inputs that the options ask for one at a time, each once the run has settled after the one
// before, and stops when all are taken and the run has settled, or at the frame limit. It prints
// each scene loaded, the IMGUI buttons shown, screen changes and the root objects when they change.
// With --data DIR, the engine's dataPath is a fresh folder holding the shipped Assets/ with DIR laid
// over it (DIR is laid out like Assets/: OfflineFiles, StreamingAssets, Resources).
//   dotnet run --project example -- [start] [--click LABEL]... [--frames N] [--data DIR]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Example
{
    static class Program
    {
        const int SettleFrames = 30;

        static int Main(string[] args)
        {
            string start = Scenes.Launcher;
            int frames = 600;
            var inputs = new Queue<string>();
            for (int i = 0; i < args.Length; i++)
            {
                string a = args[i];
                if (a == "--click" && i + 1 < args.Length) inputs.Enqueue(args[++i]);
                else if (a == "--frames" && i + 1 < args.Length) frames = int.Parse(args[++i]);
                else if (a == "--data" && i + 1 < args.Length) UseDataFolder(args[++i]);
                else if (!a.StartsWith("--")) start = a;
                else
                {
                    Console.Error.WriteLine("usage: example [start scene] [--click LABEL]... [--frames N] [--data DIR]");
                    return 2;
                }
            }

            Scenes.RegisterAll();
            SceneManager.sceneLoaded += (scene, mode) => Console.WriteLine("Scene loaded: " + scene.name);
            SceneManager.LoadScene(start);

            // Each input waits until the run has settled after the one before.
            string buttons = "", screen = ScreenState(), objects = "";
            int settled = 0;
            for (int frame = 1; frame <= frames; frame++)
            {
                EnginePlayer.RunFrame();
                string b = string.Join(" | ", EnginePlayer.ButtonsDrawn);
                if (b != buttons && b.Length > 0) Console.WriteLine("Buttons: " + b);
                buttons = b;
                string s = ScreenState();
                if (s != screen) Console.WriteLine("Screen: " + s);
                screen = s;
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
                EnginePlayer.QueueClick(inputs.Dequeue());
                settled = 0;
            }
            Console.WriteLine($"Frame limit {frames} reached." + (EnginePlayer.IsIdle ? "" : " Input not taken or a scene load pending."));
            return EnginePlayer.IsIdle && inputs.Count == 0 ? 0 : 1;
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
