/*
 * Gathers four scene names into shared read-only string constants so callers refer to them in one
 * place.
 */
namespace LEGO.AB
{
    public static class Scenes
    {
        public static readonly string SCENE_ENTRY_LL = "EntryPoint_LL";
        public static readonly string SCENE_INTEGRATION_HUB = "IntegrationHub";
        public static readonly string SCENE_ENTRY_AB = "EntryPoint_AB";
        public static readonly string SCENE_AB_MAIN = "AvatarBuilderMain";
    }
}
