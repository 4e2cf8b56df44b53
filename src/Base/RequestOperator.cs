/*
 * Schedules downloadable entities into numbered priority tiers and starts them from Update, with a
 * cap on how many assets download at once. Scheduling sets the entity's callback and Scheduled
 * flag and adds it to its tier's set, and each frame Update starts scheduled entries as
 * coroutines. OnEntityComplete, passed into each coroutine, frees the asset slot and removes the
 * entity from its tier. ScheduleMany merges per-entity results into one final status, and the Stop
 * methods cancel scheduled entries or walk a compound's children. Awake also installs delayed
 * web-request disposal and bundle-unload hooks on the asset types.
 */
using LEGO.Base.Assets;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace LEGO.Base {
    public class RequestOperator : MonoBehaviour {
        // ------------------------- PUBLIC & INSPECTOR ------------------------- //
        public static RequestOperator Instance { get; private set; }

        public float DefaultTimeoutInterval = 20f;           // the hard caps that DownloadHandlers use to decide when a request has timed out
        public int MaxSimultaneousAssetsInProgress = 5;
        public int NumberOfQueues = 1;           // number of priority tiers; tiers are keyed from 1

        // ------------------------- PRIVATES ------------------------- //
        // Hash set because the order that escaped requests are added to the Entity list does not matter
        private Dictionary<int, HashSet<Entity>> _tieredQueues;
        /// <summary>
        /// Number of assets started and not yet finished: Update increments it, while
        /// OnEntityComplete and cancelling an in-progress asset decrement it.
        /// </summary>
        private int _currentAssetDownloads;

        private void Awake() {
            // The first instance becomes the shared one; later ones destroy only this component,
            // leave their GameObject alone and skip setup.
            if (Instance == null) {
                Instance = this;
            } else {
                Destroy(this);
                return;
            }

            // These hooks run as coroutines on this component, so disposals and unloads depend on
            // it staying active.
            Asset.DisposeRequestWhenDone = (UnityWebRequest req) => { StartCoroutine(DelayedWebRequestDisposal(req)); };
            BundleAsset.DelayedBundleUnload = (BundleAsset asset) => { StartCoroutine(DelayedAssetBundleUnloadRoutine(asset)); };

            // Copied once here, so later changes to the field do not reach Asset.
            Asset.DefaultTimeoutInterval = DefaultTimeoutInterval;
            _tieredQueues = new Dictionary<int, HashSet<Entity>>(NumberOfQueues);
            // Tier keys run from 1 to NumberOfQueues, so with 3 queues the keys are 1, 2 and 3;
            // indexing any other priority throws KeyNotFoundException.
            for (var i = 1; i <= NumberOfQueues; i++) {
                _tieredQueues[i] = new HashSet<Entity>();
            }
        }

        IEnumerator DelayedAssetBundleUnloadRoutine(BundleAsset asset) {
            // The unload waits a short fixed time instead of happening at once; a null asset is
            // skipped.
            yield return new WaitForSeconds(.15f);
            asset?.Unload();
        }

        IEnumerator DelayedWebRequestDisposal(UnityWebRequest req) {
            // Important to wait for the download to be DONE! There's a bug in webrequest that if you destroy a webrequest somewhere in the middle of a download, there's
            // a possibility that Unity crashes in mysterious ways.
            while (!req.isDone) {
                yield return null;
            }
            req?.Dispose();
        }

        public void ScheduleSingle(Entity entity, OnEntityResult callback, int priority = 1) {
            // Priority is set first, so an entity already downloading moves to its new tier before
            // the checks below.
            SetPriority(entity, priority);

            // A completed entity calls back at once with Complete and is not queued. A downloading
            // one gains this callback alongside its earlier ones, and any other entity has its
            // callback replaced and is queued. The tier's set ignores duplicates.
            if (!entity.IsComplete()) {

                if (entity.IsDownloading()) {
                    entity.FinishedCallback += callback;
                } else {
                    entity.FinishedCallback = callback;
                    // An asset's status is replaced outright, while a compound entity gains the
                    // Scheduled flag next to its existing bits.
                    if (entity is Asset asset) {
                        asset.EntityStatus = EntityStatus.Scheduled;

                    } else if (entity is CompoundEntity draft) {
                        draft.EntityStatus |= EntityStatus.Scheduled;
                    }
                    _tieredQueues[priority].Add(entity);
                }
            } else {
                callback?.Invoke(EntityStatus.Complete, entity);
            }
        }

        public void ScheduleMany(IEnumerable<Entity> entities, OnEntityResult onEachEntityCb, int priority, Action<EntityStatus> onFinishAllCb = null, bool stopAllOnFail = true) {

            if (entities == null) {
                onFinishAllCb?.Invoke(EntityStatus.FailedData);
                return;
            }

            foreach (var entity in entities) {
                SetPriority(entity, priority);
            }

            // The goal here is to make sure that they all actually finished before sending the Complete, Failure or Cancelled.
            // Otherwise you might get a Completed status while some things are still downloading.
            var successful = 0;
            var cancelled = 0;
            var failed = 0;
            // The collection is enumerated several times, here and in the loops, so it must yield
            // the same items each time.
            var total = entities.Count();
            var failedStatus = EntityStatus.None;

            // Empty input reports Complete at once, and the loop below then does nothing.
            if (total == 0) {
                onFinishAllCb?.Invoke(EntityStatus.Complete);
            }

            foreach (var entityToDownload in entities) {
                if (entityToDownload != null) {
                    // The combined delegate runs the caller's per-entity callback and then
                    // OnSingleResult. An entity that is already complete calls back inside
                    // ScheduleSingle, so the batch can finish during this loop.
                    ScheduleSingle(entityToDownload, onEachEntityCb + OnSingleResult, priority);
                } else {
                    // A null entry shrinks the total and re-checks, so a trailing null can finish
                    // a batch whose other entities have already reported.
                    total--;
                    CheckAndCompleteAll(failed, cancelled, successful, total, onFinishAllCb, failedStatus);
                }

                void OnSingleResult(EntityStatus status, Entity onSingleResultEntity) {

                    if (onSingleResultEntity.IsComplete()) {
                        successful++;
                        CheckAndCompleteAll(failed, cancelled, successful, total, onFinishAllCb, failedStatus);
                    } else if (onSingleResultEntity.IsFailed()) {
                        failed++;
                        // Only the first failure's status is kept for the final report.
                        if (failedStatus == EntityStatus.None) {
                            failedStatus = status;
                        }
                        CheckAndCompleteAll(failed, cancelled, successful, total, onFinishAllCb, failedStatus);

                        // This is key for the entity download flow -- if one of the Entities in the collection fails, stop everything else.
                        if (stopAllOnFail) {
                            // Every other entity in the collection is stopped. Assets are
                            // cancelled if scheduled or in progress, and compound entities have
                            // their children stopped. Their invoked callbacks, for entities
                            // scheduled here, include OnSingleResult.
                            foreach (var e in entities) {
                                if (e != null && e != entityToDownload) {
                                    if (e is Asset) {
                                        StopSingleAsset(e);
                                    } else if (e is CompoundEntity) {
                                        StopSingleDraftEntity(e, true);
                                    }
                                }
                            }
                        }
                    } else if (onSingleResultEntity.IsCancelled()) {
                        cancelled++;
                        CheckAndCompleteAll(failed, cancelled, successful, total, onFinishAllCb, failedStatus);
                    }
                }
            }
        }

        /// <summary>
        /// Failure outranks cancellation, which outranks completion, and nothing fires until the
        /// three counts sum to total. Example: with 4 in total, 2 complete, 1 cancelled and 1
        /// failed, the stored failure status is reported.
        /// </summary>
        void CheckAndCompleteAll(int failed, int cancelled, int successful, int total, Action<EntityStatus> onFinishAllCb, EntityStatus failedStatus) {
            if (failed + successful + cancelled == total) {
                if (failed > 0) {
                    onFinishAllCb?.Invoke(failedStatus);
                } else if (cancelled > 0) {
                    onFinishAllCb?.Invoke(EntityStatus.Cancelled);
                } else {
                    onFinishAllCb?.Invoke(EntityStatus.Complete);
                }
            }
        }

        /// <summary>
        /// With no tiers given, every tier is processed. Assets across all chosen tiers are stopped
        /// before any compound entity is handled.
        /// </summary>
        public void StopDownloads(params int[] tiers) {

            void StopAssetsInTier(HashSet<Entity> tierEntries) {
                // Stopping removes entries from the tier set, so the loop walks a copy to avoid
                // changing the set during enumeration.
                var assetList = new List<Entity>(tierEntries);
                foreach (var entity in assetList) {
                    if (entity is Asset) {
                        StopSingleAsset(entity);
                    }
                }
            }

            void StopDraftsInTier(HashSet<Entity> tierEntries) {
                var draftList = new List<Entity>(tierEntries);
                foreach (var entity in draftList) {
                    if (entity is CompoundEntity) {
                        StopSingleDraftEntity(entity);
                    }
                }
            }

            if (tiers.Length == 0) {
                foreach (var tier in _tieredQueues) {
                    StopAssetsInTier(tier.Value);
                }

                foreach (var tier in _tieredQueues) {
                    StopDraftsInTier(tier.Value);
                }
            } else {
                foreach (var tier in tiers) {
                    StopAssetsInTier(_tieredQueues[tier]);
                }

                foreach (var tier in tiers) {
                    StopDraftsInTier(_tieredQueues[tier]);
                }
            }
        }

        /// <summary>
        /// An in-progress compound entity keeps its own status and only has its children stopped
        /// when stopChildren is set, assets first and then nested compounds recursively. A
        /// scheduled one has its Scheduled bit toggled off by XOR, relying on IsScheduled having
        /// found it set. It is then marked Cancelled and told so, given a no-op callback and
        /// removed from its tier.
        /// </summary>
        void StopSingleDraftEntity(Entity entity, bool stopChildren = false) {
            if (_tieredQueues.ContainsKey(entity.Priority)) {
                if (!entity.IsComplete()) {
                    var tier = _tieredQueues[entity.Priority];
                    if (entity.IsInProgress()) {
                        if (stopChildren) {
                            var subEntities = (entity as CompoundEntity).GetAllSubEntities();
                            foreach (var subEntity in subEntities) {
                                if (subEntity is Asset) {
                                    StopSingleAsset(subEntity);
                                }
                            }

                            foreach (var subEntity in subEntities) {
                                if (subEntity is CompoundEntity) {
                                    StopSingleDraftEntity(subEntity, true);
                                }
                            }
                        }
                    } else if (entity.IsScheduled()) {
                        entity.EntityStatus ^= EntityStatus.Scheduled;
                        entity.EntityStatus |= EntityStatus.Cancelled;
                        entity.FinishedCallback?.Invoke(EntityStatus.Cancelled, entity);
                        entity.FinishedCallback = (EntityStatus a, Entity b) => { };
                        tier.Remove(entity);
                    }
                }
            } else {
                LEGOLogger.LogWarning("Trying to stop a '{0}' DrafEntity without a tier", entity.GetType().FullName);
            }
        }

        void StopSingleAsset(Entity entity) {
            if (_tieredQueues.ContainsKey(entity.Priority)) {
                if (!entity.IsComplete()) {
                    var tier = _tieredQueues[entity.Priority];
                    var asset = (Asset)entity;
                    // Only an asset whose status is exactly Progress or Scheduled is cancelled;
                    // any other value is left alone. Only the Progress case gives back a download
                    // slot, since a scheduled asset never took one.
                    switch (asset.EntityStatus) {
                        case EntityStatus.Progress: {
                                asset.EntityStatus = EntityStatus.Cancelled;

                                // We already know it's in Cancelled state, so we call the FinishedCallback ourselves.
                                asset.FinishedCallback?.Invoke(EntityStatus.Cancelled, asset);

                                // Clearing the callback keeps the cancelled asset from reporting a
                                // second result.
                                asset.FinishedCallback = null;

                                tier.Remove(entity);
                                _currentAssetDownloads--;
                                break;
                            }
                        case EntityStatus.Scheduled: {
                                asset.EntityStatus = EntityStatus.Cancelled;
                                // See above comments on 'FinishedCallback'
                                asset.FinishedCallback?.Invoke(EntityStatus.Cancelled, asset);
                                asset.FinishedCallback = null;
                                tier.Remove(entity);
                                break;
                            }
                        default:
                            break;
                    }
                }
            } else {
                LEGOLogger.LogWarning("Trying to stop a '{0}' asset without a tier", entity.GetType().FullName);
            }
        }

        /// <summary>
        /// A downloading entity is moved between tier sets, so newPriority must be an existing tier
        /// key. The priority is then stored and applied recursively to every sub-entity, and a null
        /// entity is ignored.
        /// </summary>
        public void SetPriority(Entity entity, int newPriority) {
            if(entity == null) {
                return;
            }

            if (entity.IsDownloading()) {
                _tieredQueues[entity.Priority].Remove(entity);
                _tieredQueues[newPriority].Add(entity);
            }

            entity.Priority = newPriority;

            if (entity is CompoundEntity draft) {
                var subEntities = draft.GetAllSubEntities();
                foreach (var subEntity in subEntities) {
                    SetPriority(subEntity, newPriority);
                }
            }
        }

        /// <summary>
        /// An asset's slot is released even if the entity was already removed from its tier by a
        /// stop, in which case only a warning is logged.
        /// </summary>
        public void OnEntityComplete(EntityStatus status, Entity entity) {
            if (entity is Asset) {
                _currentAssetDownloads--;
            }

            if (_tieredQueues[entity.Priority].Contains(entity)) {
                _tieredQueues[entity.Priority].Remove(entity);
            } else {
                LEGOLogger.LogWarning("Trying to stop an orphaned entity!");
            }
        }

        void Update() {
            // Tiers are visited in the dictionary's enumeration order, and after a tier holding
            // any asset, later tiers wait for the next frame.
            foreach (var tier in _tieredQueues) {
                if (tier.Value.Count > 0) {
                    var toRemove = new List<Entity>();
                    foreach (var entity in tier.Value) {
                        // At most MaxSimultaneousAssetsInProgress assets run at once. The count
                        // rises during this loop, so it limits starts within a frame.
                        if (entity.IsScheduled() && _currentAssetDownloads < MaxSimultaneousAssetsInProgress) {
                            if (entity is Asset) {
                                _currentAssetDownloads++;
                            } else if (entity is CompoundEntity) {
                                entity.EntityStatus ^= EntityStatus.Scheduled;
                            }
                            toRemove.Add(entity);
                        }
                    }

                    // Coroutines start after the scan because StartCoroutine runs each one up to
                    // its first yield at once, which could change the set mid-enumeration.
                    foreach (var entity in toRemove) {
                        StartCoroutine(entity.Process(OnEntityComplete));
                    }

                    if (tier.Value.Any(x => x is Asset)) {
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Each entity's share is 1/Length, and a null entry keeps its share but adds nothing.
        /// Example: two entities at 0.5 and 1.0 give 0.25 + 0.5 = 0.75. Null or empty input returns
        /// 0.
        /// </summary>
        public static float GetNormalizedEntityProgress(params Entity[] entities) {
            if (entities != null && entities.Length > 0) {
                var progress = 0f;
                var normalizePerEmtity = (1f / entities.Length);
                foreach (var entity in entities) {
                    if (entity != null) {
                        progress += entity.Progress() * normalizePerEmtity;
                    }
                }
                return Mathf.Clamp01(progress);
            }
            return 0f;
        }

        /// <summary>
        /// Logs the running-asset count, then every tier entry with its tier key, type and status.
        /// </summary>
        public void PrintTiers() {
            LEGOLogger.LogInfo("<< PRINTING OPERATOR TIERS >>");
            LEGOLogger.LogInfo("Current progress downloads -> " + _currentAssetDownloads);
            foreach (var tier in _tieredQueues) {
                foreach (var asset in tier.Value) {
                    LEGOLogger.LogInfo("Tier " + tier.Key + " asset -> " + asset.GetType() + " Status -> " + asset.EntityStatus);
                }
            }
        }
    }
}
