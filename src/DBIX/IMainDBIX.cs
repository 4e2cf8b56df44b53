using LEGO.Base;

namespace LEGO.DBIX
{
    /// <summary>
    /// The main DBI commands exposed to the native code.
    /// </summary>
    public interface IMainDBIX : IMainCommon
    {
        /// <summary>
        /// Gets the DBI configuration XML.
        /// </summary>
        /// <returns>The XML as a string.</returns>
        string GetDBIXConfigurationXml();

        /// <summary>
        /// Gets the bundle manifest XML.
        /// </summary>
        /// <returns>The XML as a string.</returns>
        string GetBundleManifestXml();

        /// <summary>
        /// Gets the SKU exception XML.
        /// </summary>
        /// <returns>The XML as a string.</returns>
        string GetDBIXSKUExceptionXml();

        /// <summary>
        /// Triggered by native to track the navigation state  
        /// </summary>
        /// <param name="state">the navigation state</param>
        void OnStateTracked(string state);

        /// <summary>
        /// Triggered by native to track the custom events 
        ///  If there are more than 1 params, the xys will be packed in a string with format : 
        /// {key}<>{value}[]...{key}<>{value}
        /// </summary>
        /// <param name="state">the custom event state</param>
        /// <param name="keys">keys of custom data param</param>
        /// <param name="values">values of custom data param</param>
        void OnCustomTracked(string state, string[] keys, string[] values);

        /// <summary>
        /// Event that is called when the DBIX is closing.
        /// </summary>
        void OnDBIXExit();
    }
}
