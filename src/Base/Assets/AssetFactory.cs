/*
 * Creates assets through one shared loader instance per loader type L, built once by the static
 * constructor, by sending the requested load method to the matching loader call.
 */
namespace LEGO.Base.Assets
{
    public static class AssetFactory<L> where L : ILoader, new()
    {
        private static L _loader;

        static AssetFactory()
        {
            _loader = new L();
        }

        /// <summary>
        /// The load method defaults to WEB, and an unrecognised value yields null.
        /// </summary>
        public static Asset Create(AssetArgs args, LoadMethod loadMethod = LoadMethod.WEB)
        {
            switch (loadMethod)
            {
                case LoadMethod.RESOURCES:
                    return _loader.LoadResourceAsset(args);
                case LoadMethod.FILESYSTEM:
                    return _loader.LoadFileAsset(args);
                case LoadMethod.WEB:
                    return _loader.LoadWebAsset(args);
                case LoadMethod.STREAMING_ASSETS:
                    return _loader.LoadStreamingFileAsset(args);
                default:
                    return null;
            }
        }
    }
}
