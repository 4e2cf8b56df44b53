namespace LEGO.DBILib
{
    /// <summary>
    /// Defines the interface for deforming parts.
    /// </summary>
    public interface IPartDeformation
    {
        /// <summary>
        /// Gets the part of the deformation
        /// </summary>
        Part Part { get; }
    }
}
