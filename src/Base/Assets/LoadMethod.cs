// ************************************************************************
// File Description : Load method options
// ************************************************************************

namespace LEGO.Base.Assets
{
    /// <summary>
    /// The method used to load assets
    /// </summary>
    public enum LoadMethod
    {
        /// <summary>
        /// NONE is 0, the default when no method is chosen. The test screens load from
        /// STREAMING_ASSETS.
        /// </summary>
        NONE,
        FILESYSTEM,
        RESOURCES,
        WEB,
        STREAMING_ASSETS
    }
}
