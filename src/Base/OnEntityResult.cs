namespace LEGO.Base
{
    /// <summary>
    /// Delegate called when and entity has done an operation.
    /// </summary>
    public delegate void OnEntityResult(EntityStatus status, Entity caller = null);
}
