namespace LEGO
{
    /// <summary>
    /// The SharedFX types enumerator
    /// </summary>
    public enum SharedFXType
    {
        /// <summary>
        /// The names are lower camel case, unlike the other enums here.
        /// </summary>
        handItemEquip
    }
}
