namespace LEGO.Base
{
    /// <summary>
    /// The main common commands exposed to the native code.
    /// </summary>
    public interface IMainCommon
    {
        #region Accessors from SharedAssets to native
        /// <summary>
        /// Called from SharedAssets to native code
        /// </summary>
        /// <param name="guid">The identifier to map the result to the correct URL request</param>
        /// <param name="url">The URL of the request</param>
        /// <param name="requestType">The type of request: XML, JSON, octect-stream</param>
        /// <param name="postData">The data to send with the request, if empty, it will do a GET</param>
        void SendRESTRequest(string guid, string url, string requestType, string postData);

        #endregion Accessors from SharedAssets to native
    }
}
