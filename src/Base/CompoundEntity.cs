/*
 * Loads an entity built from other entities in two stages. Process has the subclass fill
 * baseEntities and schedules them with RequestOperator. Once all of them complete, the status
 * becomes Partial, the subclass reads its recipe and fills dataEntities, and DownloadResources
 * schedules those. The result callback and FinishedCallback fire whenever a stage ends, and
 * calling Process again on a Partial entity resumes at the second stage. ReadRecipe runs only
 * after the base entities have loaded.
 */
using System.Collections.Generic;
using System.Collections;
using System;
using LEGO.Base.Assets;

namespace LEGO.Base
{

    public abstract class CompoundEntity : Entity
    {

        /// <summary>
        /// Passed to every ScheduleMany call; it is true unless the subclass asks otherwise.
        /// </summary>
        private readonly bool _interruptOnFail;

        protected Entity[] baseEntities;
        protected Entity[] dataEntities;

        protected AssetProvider assetProvider;

        protected 
        CompoundEntity(AssetProvider provider, bool interruptOnFail = true)
        {
            _interruptOnFail = interruptOnFail;
            assetProvider = provider;
        }

        public abstract override float Progress();

        /// <summary>
        /// Returns the first BundleAsset in dataEntities whose ID matches exactly, or null. Base
        /// entities are not searched.
        /// </summary>
        public BundleAsset GetBundleAssetWithID(string ID)
        {
            foreach(var ent in dataEntities)
            {
                if(ent is BundleAsset)
                {
                    BundleAsset bundle = ent as BundleAsset;
                    if(bundle.Args.ID.Equals(ID))
                    {
                        return bundle;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Builds a new list with the base entities first; a null array adds nothing.
        /// </summary>
        public List<Entity> GetAllSubEntities()
        {
            List<Entity> d = new List<Entity>();
            if(baseEntities != null) d.AddRange(baseEntities);
            if(dataEntities != null) d.AddRange(dataEntities);
            return d;
        }

        public Entity[] GetDataEntities()
        {
            // Returns the array itself, so callers see and can change the same elements.
            return dataEntities;
        }

        public override IEnumerator Process(OnEntityResult resultCb)
        {
            // Only an entity with the Init flag set starts from scratch. A Partial one skips to
            // the data stage, and any other state does nothing.
            if ((EntityStatus & EntityStatus.Init) == EntityStatus.Init)
            {

                PopulateBaseEntities();

                EntityStatus = EntityStatus.Progress;

                RequestOperator.Instance.ScheduleMany(baseEntities, null, Priority, status =>
                {

                    if (status == EntityStatus.Complete)
                    {
                        // base entities are loaded, but the user needs to see the scene. So we tag it as partial
                        EntityStatus = EntityStatus.Partial;

                        ReadRecipe();

                        PopulateDataEntities();

                        DownloadResources(resultCb);

                    }
                    else
                    {
                        // A failed base stage keeps Init alongside the failure flags, so a later
                        // Process call starts over.
                        EntityStatus = EntityStatus.Init | status;
                        (resultCb + FinishedCallback).Invoke(EntityStatus, this);
                    }

                }, _interruptOnFail);

            }
            else if (IsPartial())
            {
                DownloadResources(resultCb);
            }

            yield break;

        }

        private void
        DownloadResources(OnEntityResult resultCb)
        {
            // Partial stays set during the download, so a failed data stage still satisfies
            // IsPartial and Process retries only the data entities.
            EntityStatus = EntityStatus.Progress | EntityStatus.Partial;

            RequestOperator.Instance.ScheduleMany(dataEntities, null, Priority, status =>
            {
                if (status == EntityStatus.Complete)
                {
                    EntityStatus = EntityStatus.Complete;
                }
                else
                {
                    EntityStatus = EntityStatus.Partial | status;
                }
                (resultCb + FinishedCallback).Invoke(EntityStatus, this);
            }, _interruptOnFail);
        }

        /// <summary>
        /// Recurses into nested compound entities. The HashSet keeps each bundle once even when
        /// several compounds share it.
        /// </summary>
        public void CollectConstituentAssets(ref HashSet<BundleAsset> dst, CompoundEntity target = null)
        {

            if (target == null)
            {
                target = this;
            }

            CollectAssets(target.baseEntities, ref dst);
            CollectAssets(target.dataEntities, ref dst);
            
        }

        private void CollectAssets(Entity[] entList, ref HashSet<BundleAsset> dst)
        {
            foreach (var ent in entList)
            {

                if (ent is BundleAsset)
                {
                    dst.Add(ent as BundleAsset);
                }
                else if (ent is CompoundEntity)
                {
                    CollectConstituentAssets(ref dst, ent as CompoundEntity);
                }

            }
        }

        protected abstract void PopulateBaseEntities();
        protected abstract void ReadRecipe();
        protected abstract void PopulateDataEntities();

        public override void UnloadResources()
        {

            if (baseEntities != null)
            {
                foreach (var entity in baseEntities)
                {
                    entity.UnloadResources();
                }
            }

            if (dataEntities != null)
            {
                foreach (var entity in dataEntities)
                {
                    entity.UnloadResources();
                }
            }

            // Resetting to Init makes the next Process call repopulate and reload both stages.
            EntityStatus = EntityStatus.Init;

        }

    }

    
}
