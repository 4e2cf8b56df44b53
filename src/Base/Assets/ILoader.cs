namespace LEGO.Base.Assets
{
    /// <summary>
    /// Each method matches one source kind. A caller picks the method that matches the chosen
    /// LoadMethod, passing the same AssetArgs for every source; each returns the created Asset.
    /// </summary>
    public interface ILoader
    {
        /// <summary>
        /// Creates an asset based on the file path
        /// </summary>
        /// <param name="args"> The parameters of the asset to be created </param>
        /// <returns> The asset created from the file </returns>
        Asset LoadFileAsset(AssetArgs args);

        /// <summary>
        /// Creates an asset based on resources
        /// </summary>
        /// <param name="args"> The parameters of the asset to be created </param>
        /// <returns> The asset created from the resources </returns>
        Asset LoadResourceAsset(AssetArgs args);

        /// <summary>
        /// Creates an asset based on a web request
        /// </summary>
        /// <param name="args"> The parameters of the asset to be created </param>
        /// <returns> The asset created from a web request </returns>
        Asset LoadWebAsset(AssetArgs args);

        /// <summary>
        /// Creates an asset based on StreamingAssets
        /// </summary>
        /// <param name="args"> The parameters of the asset to be created </param>
        /// <returns> The asset created from StreamingAssets </returns>
        Asset LoadStreamingFileAsset(AssetArgs args);
    }
}
