using System;

namespace LEGO.Base
{
    /// <summary>    
    /// The possible states an entity can be in 
    /// </summary>
    [Flags]
    public enum EntityStatus
    {
        /// <summary>
        /// The values are single bits so statuses can be combined. None is 0 and sets no flag.
        /// </summary>
        None = 0,
        Init = 1,
        Scheduled = 2,
        Progress = 4,
        Partial = 8,
        FailedNetwork = 16,
        FailedData = 32,
        Cancelled = 64,
        Complete = 128,
        /// <summary>
        /// All is 127, the sum of Init through Cancelled.
        /// </summary>
        All = 127
    }
}
