// The start: plays the engine for the project's code. It registers the scene builders, loads the
// first scene (EntryPoint_Standalone, the launcher, unless [start] names another), queues the input
// that the options ask for and runs frames until all input is taken and the run has settled, or
// until the frame limit. It prints each scene loaded, the IMGUI buttons shown and screen changes.
//   dotnet run --project example -- [start] [--click LABEL]... [--frames N]
using System;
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
            for (int i = 0; i < args.Length; i++)
            {
                string a = args[i];
                if (a == "--click" && i + 1 < args.Length) EnginePlayer.QueueClick(args[++i]);
                else if (a == "--frames" && i + 1 < args.Length) frames = int.Parse(args[++i]);
                else if (!a.StartsWith("--")) start = a;
                else
                {
                    Console.Error.WriteLine("usage: example [start scene] [--click LABEL]... [--frames N]");
                    return 2;
                }
            }

            Scenes.RegisterAll();
            SceneManager.sceneLoaded += (scene, mode) => Console.WriteLine("Scene loaded: " + scene.name);
            SceneManager.LoadScene(start);

            string buttons = "", screen = ScreenState();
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
                if (settled >= SettleFrames)
                {
                    Console.WriteLine($"Done after {frame} frames.");
                    return 0;
                }
            }
            Console.WriteLine($"Frame limit {frames} reached." + (EnginePlayer.IsIdle ? "" : " Input not taken or a scene load pending."));
            return EnginePlayer.IsIdle ? 0 : 1;
        }

        static string ScreenState() =>
            $"{Screen.width}x{Screen.height} {Screen.orientation}, autorotate portrait {Screen.autorotateToPortrait}, " +
            $"upside down {Screen.autorotateToPortraitUpsideDown}, landscape left {Screen.autorotateToLandscapeLeft}, " +
            $"landscape right {Screen.autorotateToLandscapeRight}";
    }
}
