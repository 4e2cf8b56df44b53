/*
 * Base for loadable items. Subclasses load in the Process coroutine and release in
 * UnloadResources, while EntityStatus holds a set of flags that the query methods test. Priority
 * and FinishedCallback are carried for schedulers and compound entities.
 */
using System.Collections;

namespace LEGO.Base
{
    
    /// <summary>
    /// <para>
    /// A base class Entity that represents an base entity and provides basic entity status querying
    /// services.
    /// </para>
    /// </summary>
    public abstract class Entity 
    {

        public abstract float Progress();

        protected 
        Entity()
        {
            // Every entity starts in Init, the state CompoundEntity.Process treats as not yet
            // loaded.
            EntityStatus = EntityStatus.Init;
        }
        
        public abstract IEnumerator Process(OnEntityResult resultCallback);

        public EntityStatus EntityStatus { get; set; }
        public OnEntityResult FinishedCallback { get; set; }

        public int Priority { get; set; }

        public abstract void UnloadResources();

        public virtual bool IsComplete()
        {
            // Requires exactly Complete, while the flag checks below ignore other bits. A status
            // of Partial combined with a failure flag is therefore both partial and failed.
            return EntityStatus == EntityStatus.Complete;
        }

        public virtual bool IsInit()
        {
            return EntityStatus == EntityStatus.Init;
        }

        public virtual bool IsPartial()
        {
            return (EntityStatus & EntityStatus.Partial) == EntityStatus.Partial;
        }

        public virtual bool IsFailed()
        {
            return IsFailedNetwork() || IsFailedData();
        }

        public virtual bool IsFailedData()
        {
            return (EntityStatus & EntityStatus.FailedData) == EntityStatus.FailedData;
        }

        public virtual bool IsFailedNetwork()
        {
            return (EntityStatus & EntityStatus.FailedNetwork) == EntityStatus.FailedNetwork;
        }

        public virtual bool IsScheduled()
        {
            return (EntityStatus & EntityStatus.Scheduled) == EntityStatus.Scheduled;
        }
        
        public virtual bool IsInProgress()
        {
            return (EntityStatus & EntityStatus.Progress) == EntityStatus.Progress;
        }

        public virtual bool IsCancelled()
        {
            return (EntityStatus & EntityStatus.Cancelled) == EntityStatus.Cancelled;
        }

        public virtual bool IsDownloading()
        {
            // True while the entity is queued or running, whichever flag is set.
            return IsScheduled() || IsInProgress();
        }

    }
}
