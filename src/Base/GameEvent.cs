namespace LEGO.Base
{
    /// <summary>
    /// Base of the messages that EventManager hands to the listeners of their type.
    /// </summary>
    public abstract class GameEvent
    {
    }
}
