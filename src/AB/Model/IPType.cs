namespace LEGO.AB.Model
{
    /// <summary>
    /// IP zone enumerator
    /// </summary>
    public enum IPType
    {
        /// <summary>
        /// INTERNAL is 0, so it is the default for an unset field.
        /// </summary>
        INTERNAL,
        EXTERNAL
    }
}
