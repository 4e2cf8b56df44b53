namespace LEGO.AB.Model
{
    /// <summary>
    /// An avatar type configuration
    /// </summary>
    public enum AvatarType
    {
        /// <summary>
        /// Undefined is the default value of 0 for an unset field.
        /// </summary>
        Undefined,
        Universal,
        Minifigure,
        Minidoll
    }
}
