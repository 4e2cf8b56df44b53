// The start's builder for EntryPoint_LL, the embedded entry the native app drives: AvatarBuilding.Main
// with its references as the scene file sets them (the viewer's app settings, the two loading
// screens, the dummy camera, the interface objects), and under it the avatar builder's singleton
// with the event manager and request operator that ABManager registers with as Main starts (kept
// with Main across scene loads). The rest is filled as an empty scene entry gives it (SceneWiring).
using LEGO.AvatarBuilding;
using LEGO.DBIX.UI;
using UnityEngine;
using static Example.SceneWiring;

namespace Example
{
    public static class LlScenes
    {
        public static readonly string EntryLl = LEGO.DBIX.Scenes.SCENE_ENTRY_LL;

        public static void Register() => EnginePlayer.RegisterScene(EntryLl, BuildEntryPointLl);

        static void BuildEntryPointLl()
        {
            var root = new GameObject("Main");
            root.SetActive(false);
            var abLoading = Child(root, "ABLoadingScreen");
            abLoading.SetActive(false);
            var dbixLoading = Child(root, "DbixLoadingScreen");
            Add<LoadingScreen>(Child(dbixLoading, "LoadingScreen"));
            AbScenes.AddAvatarBuilder(Child(root, "AvatarBuilderApp"));
            Add<Main>(root, "DbixAppConfig", DbixScenes.Settings(), "ABLoadingScreenGO", abLoading, "DbixLoadingScreenGO", dbixLoading);
            root.SetActive(true);
        }
    }
}
