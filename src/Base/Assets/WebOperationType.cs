namespace LEGO.Base.Assets
{
    /// <summary>
    /// Possible network operation types
    /// </summary>
    public enum WebOperationType
    {
        /// <summary>
        /// GET is 0, so it is the default operation for an unset value.
        /// </summary>
        GET,
        POST,
        DELETE
    }
}
