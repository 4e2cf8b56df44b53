using LEGO.Base.Assets;
using System;

namespace LEGO.Base
{
    /// <summary>
    /// Exposed functions from native code
    /// </summary>
    public interface ITracking
    {
        /// <summary>
        /// Records an error to the native code when an asset file was not found
        /// </summary>
        /// <param name="type">asset type</param>
        /// <param name="args">The arguments that made this asset</param>
        void RecordMissingAssetError(Type type, AssetArgs args);

        /// <summary>
        /// Records an error to the native code when an asset loaded by mistake
        /// </summary>
        /// <param name="type">asset type</param>
        /// <param name="args">The arguments that made this asset</param>
        void RecordWrongAssetError(Type type, AssetArgs args);
    }
}
