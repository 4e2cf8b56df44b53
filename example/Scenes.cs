// The start's scene builders: what each scene the code loads holds when the engine loads it.
// The launcher (the project's TesterStarter) and ModelGeneratorTester are built here, the other
// scenes in DbixScenes, WebScenes, AbScenes, LlScenes and RemainingStarts.
using LEGO;
using LEGO.Base;
using LEGO.Base.Assets;
using UnityEngine;

namespace Example
{
    public static class Scenes
    {
        public const string Launcher = "EntryPoint_Standalone";

        // The developer screen over the model generator service; the scene holds the service set
        // to load bricks from the offline files, as the scene's inspector values would.
        public const string ModelGeneratorTester = "ModelGeneratorTester";

        public static void RegisterAll()
        {
            EnginePlayer.RegisterScene(Launcher, BuildLauncher);
            EnginePlayer.RegisterScene(ModelGeneratorTester, BuildModelGeneratorTester);
            DbixScenes.Register();
            WebScenes.Register();
            AbScenes.Register();
            LlScenes.Register();
            RemainingStarts.Register();
        }

        static void BuildModelGeneratorTester()
        {
            new GameObject("ModelGeneratorService").AddComponent<ModelGeneratorService>().MainLoadMethod = LoadMethod.FILESYSTEM;
            new GameObject("ModelGeneratorTester").AddComponent<ModelGeneratorTester>();
        }

        static void BuildLauncher() => new GameObject("TesterStarter").AddComponent<TesterStarter>();
    }
}
