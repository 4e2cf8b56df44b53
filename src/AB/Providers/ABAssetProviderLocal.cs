using LEGO.Base;

namespace LEGO.AB.Providers
{
    /// <summary>
    /// Web provider for a builder embedded in the native app: AvatarBuilder hands it the connectome
    /// and item list XML that the native app holds, which the web provider then uses instead of
    /// downloading them; everything else comes from the web backend.
    /// </summary>
    public class ABAssetProviderLocal : ABWebAssetProvider
    {
        public ABAssetProviderLocal(WebBackend environment, ICacheManifest manifest) : base(environment, manifest)
        {
        }
    }
}
