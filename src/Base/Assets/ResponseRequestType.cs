namespace LEGO.Base.Assets
{
    /// <summary>
    /// The response request type for the response
    /// </summary>
    public enum ResponseRequestType
    {
        /// <summary>
        /// NONE is 0, the default when no response type is set.
        /// </summary>
        NONE,
        XML,
        JSON,
        OCTETSTREAM
    }
}
