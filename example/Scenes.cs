// The start's scene builders: what each scene the code loads holds when the engine loads it.
// The launcher holds the project's TesterStarter; the viewer's scenes are built in DbixScenes; the
// other scenes stay empty until their parts come in.
using LEGO;
using LEGO.Base;
using LEGO.Base.Assets;
using UnityEngine;

namespace Example
{
    public static class Scenes
    {
        public const string Launcher = "EntryPoint_Standalone";

        static readonly string[] Names =
        {
            Launcher, "EntryPoint_AB", "EntryPoint_DBIX", "EntryPoint_JAWS", "EntryPoint_LL",
            "BrickValidator", "AvatarBuilderMain", "DBIXMain", "DBIX_CYP", "IntegrationHub", ModelGeneratorTester
        };

        // The developer screen over the model generator service; the scene holds the service set
        // to load bricks from the offline files, as the scene's inspector values would.
        public const string ModelGeneratorTester = "ModelGeneratorTester";

        public static void RegisterAll()
        {
            foreach (string name in Names) EnginePlayer.RegisterScene(name, () => { });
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
