/*
 * Coordinates outfit changes between the server and local state. Each procedure builds a request
 * asset through AvatarBuilder.Instance.Provider and schedules it with RequestOperator. In the
 * completion lambda it updates OutfitStorage, Avatar.Active.Outfit or TargetUserOutfit, then
 * passes the status to the caller's callback. Several procedures chain requests, such as load,
 * then upload, or select, then delete. Only the last step reports back, and an earlier failure
 * short-circuits with its own status. GUID and image path come from the upload response, so they
 * are only filled in after a completed upload.
 */
using System.Collections.Generic;
using LEGO.AB.Model;
using LEGO.AB.Storage;
using LEGO.Base;
using LEGO.Base.Assets;

namespace LEGO.AB
{
    public static class OutfitProcedures
    {
        /// <summary>
        /// The outfit picked for the logged-in profile. ValidateFirstAvatar sets it directly, and
        /// SelectProfileOutfit sets it only once the server confirms the selection.
        /// </summary>
        public static OutfitDraft TargetUserOutfit { get; private set; }

        public static void ValidateFirstAvatar(Asset userProfileOutfitAsset, OnEntityResult callback)
        {
            TargetUserOutfit = OutfitStorage.LoadLoggedUserOutfit(userProfileOutfitAsset);

            if (TargetUserOutfit != null)
            {
                // A stored outfit that fails IsValid is swapped for the first valid stored outfit.
                // That outfit is then selected on the profile before the marked outfits are
                // deleted.
                if (!TargetUserOutfit.IsValid())
                {
                    TargetUserOutfit = OutfitStorage.GetFirstValidOutfit();
                    SelectProfileOutfit(TargetUserOutfit, (status, entity) =>
                    {
                        if (status == EntityStatus.Complete)
                        {
                            DeleteMarkedOutfits(callback);
                        }
                        else
                        {
                            // On a failed selection the caller receives TargetUserOutfit as the
                            // entity, not the request's entity. The marked-outfit cleanup is
                            // skipped.
                            callback.Invoke(status, TargetUserOutfit);
                        }

                    });
                }
                else
                {
                    DeleteMarkedOutfits(callback);
                }
            }
            else
            {
                // With no stored user outfit, a random stored outfit is selected. The callback
                // then gets the select request's own status and entity, and no cleanup runs.
                TargetUserOutfit = OutfitStorage.GetRandomOutfitFromStorage();
                SelectProfileOutfit(TargetUserOutfit, callback);
            }
        }

        /// <summary>
        /// Copies the GUID and image path read from a completed upload response onto the outfit.
        /// Callers invoke it only when the status is Complete.
        /// </summary>
        private static void SetNewOutfitProperties(Asset uploadOutfitAsset, OutfitDraft outfit)
        {
            string guid, imagePath;
            OutfitStorage.ReadNewOutfitResponse(uploadOutfitAsset, out guid, out imagePath);

            outfit.GUID = guid;
            outfit.ImagePath = imagePath;
        }

        public static void UpdateOutfit(OnEntityResult callback, bool userOutfit, bool setActive)
        {
            OutfitDraft currentOutfit = Avatar.Active.Outfit;
            // The new draft is built from the avatar's current item hierarchy and is given the
            // current outfit's GUID.
            OutfitDraft generatedOutfit = Avatar.Active.CreateOutfitFromItemHierarchy(currentOutfit.GUID);

            if (!userOutfit)
            {
                // This branch uploads the draft without passing a GUID, and passes setActive
                // through.
                var uploadOutfitAsset = AvatarBuilder.Instance.Provider.UploadOutfitAsset(generatedOutfit, setActive, null);

                RequestOperator.Instance.ScheduleSingle(
                    uploadOutfitAsset, (status, entity) =>
                    {
                        if (status == EntityStatus.Complete)
                        {
                            SetNewOutfitProperties(uploadOutfitAsset, generatedOutfit);
                        }
                        // In this branch the draft is added to storage and made the active outfit
                        // whether or not the upload completed. Only its GUID and image depend on
                        // success.
                        OutfitStorage.AddOutfit(generatedOutfit);

                        Avatar.Active.Outfit = generatedOutfit;
                        callback(status, generatedOutfit);
                   });
            }
            else
            {
                // For a user outfit, the draft is stored before the request runs. It is then
                // uploaded with setActive false and with its GUID.
                OutfitStorage.AddOutfit(generatedOutfit);
                var uploadOutfitAsset = AvatarBuilder.Instance.Provider.UploadOutfitAsset(generatedOutfit, false, generatedOutfit.GUID);
                RequestOperator.Instance.ScheduleSingle(
                    uploadOutfitAsset, (status, entity) =>
                {
                    if (status == EntityStatus.Complete)
                    {
                        // Only after a completed upload is the previous outfit's entry dropped
                        // from storage.
                        OutfitStorage.RemoveOutfit(currentOutfit);
                        SetNewOutfitProperties(uploadOutfitAsset, generatedOutfit);
                    }
                    Avatar.Active.Outfit = generatedOutfit;
                    callback(status, generatedOutfit);
                });

            }
        }

        public static void ShareAvatar(string shareOutfitXml, OnEntityResult callback)
        {
            var shareOutfitAsset = AvatarBuilder.Instance.Provider.ShareAvatarAsset(shareOutfitXml);

            RequestOperator.Instance.ScheduleSingle(
                shareOutfitAsset, (status, entity) =>
                {
                    callback(status, entity);
                });
        }

        public static void SelectProfileOutfit(OutfitDraft outfit, OnEntityResult callback)
        {
            var selectOutfitAsset = AvatarBuilder.Instance.Provider.SetOutfitAsset(outfit.GUID);

            RequestOperator.Instance.ScheduleSingle(
                selectOutfitAsset, (status, entity) =>
                {
                    // TargetUserOutfit changes only on success, but the callback always runs with
                    // the request's own status and entity.
                    if (status == EntityStatus.Complete)
                    {
                        TargetUserOutfit = outfit;
                    }
                    callback(status, entity);
                });
        }

        public static void UploadNewRandomOutfit(OutfitDraft outfit, OnEntityResult callback = null)
        {
            // The outfit itself is scheduled first. Only when that completes is it loaded onto the
            // active avatar and then uploaded.
            RequestOperator.Instance.ScheduleSingle(
                outfit, (status, entity) =>
                {
                    if (status == EntityStatus.Complete)
                    {
                        Avatar.Active.LoadOutfit(true);

                        var uploadRandomOutfitAsset = AvatarBuilder.Instance.Provider.UploadOutfitAsset(outfit, false);

                        RequestOperator.Instance.ScheduleSingle(
                            uploadRandomOutfitAsset, (status2, entity2) =>
                            {
                                if (status2 == EntityStatus.Complete)
                                {
                                    // After the upload completes, the outfit gets its GUID and
                                    // image and is added to storage. The callback reports status2
                                    // from the upload, or the first step's status if loading
                                    // failed.
                                    SetNewOutfitProperties(uploadRandomOutfitAsset, outfit);
                                    OutfitStorage.AddOutfit(outfit);
                                }
                                callback?.Invoke(status2, outfit);
                            });
                    }
                    else
                    {
                        callback?.Invoke(status, outfit);
                    }
                });
        }

        public static void UploadOutfit(OutfitDraft outfit, OnEntityResult callback = null)
        {
            var uploadOutfitAsset = AvatarBuilder.Instance.Provider.UploadOutfitAsset(outfit, false);
            RequestOperator.Instance.ScheduleSingle(
                uploadOutfitAsset, (status, entity) =>
                {
                    if (status == EntityStatus.Complete)
                    {
                        // Unlike UploadNewRandomOutfit, this fills in GUID and image but does not
                        // add the outfit to storage.
                        SetNewOutfitProperties(uploadOutfitAsset, outfit);
                    }
                    callback?.Invoke(status, outfit);
                });
        }

        /// <summary>
        /// Deletes deleteOutfit only after nextOutfit has finished loading. If deleteOutfit is the
        /// current profile outfit, the profile is switched to nextOutfit first, so the profile
        /// never points at a removed outfit. Any failing step reports its entity status with
        /// deleteOutfit.
        /// </summary>
        public static void GuardedDeleteOutfit(OutfitDraft nextOutfit, OutfitDraft deleteOutfit, OnEntityResult callback)
        {
            RequestOperator.Instance.ScheduleSingle(
                nextOutfit, (status, entity) =>
                {
                    if (entity.IsComplete())
                    {
                        if (Avatar.Profile.Outfit == deleteOutfit)
                        {
                            SelectProfileOutfit(nextOutfit, (status2, entity2) =>
                            {
                                if (entity2.IsComplete())
                                {
                                    DeleteOutfit(callback, deleteOutfit);
                                }
                                else
                                {
                                    callback(entity2.EntityStatus, deleteOutfit);
                                }
                            });
                        }
                        else
                        {
                            DeleteOutfit(callback, deleteOutfit);
                        }
                    }
                    else
                    {
                        callback(entity.EntityStatus, deleteOutfit);
                    }
                });

        }

        public static void LoadNewRandomOutfit(OnEntityResult callback)
        {
            var avatar = Avatar.Active;
            // The random outfit uses the same figure type as the avatar's current outfit.
            var newOutfit = OutfitStorage.GenerateNewRandomOutfit(avatar.Outfit.FigureType);

            RequestOperator.Instance.ScheduleSingle(newOutfit, (status, entity) =>
            {
                if (status == EntityStatus.Complete)
                {
                    // On completion the skin colour is applied, secondary items are removed and
                    // main items are replaced. The callback always receives newOutfit, even on
                    // failure.
                    avatar.SetNewOutfitSkinColor(newOutfit);
                    avatar.RemoveSecondaryItems();
                    avatar.ReplaceMainItemsFromOutfit(newOutfit);
                }
                callback(status, newOutfit);
            });
        }

        public static void DeleteMarkedOutfits(OnEntityResult callback)
        {
            var deleteOutfitAssetList = new List<Asset>();
            var outfitsToDelete = OutfitStorage.GetAllMarkedForDeleteOutfits();

            foreach (var outfit in outfitsToDelete)
            {
                // One delete request is built per outfit marked for deletion, using its GUID.
                deleteOutfitAssetList.Add(AvatarBuilder.Instance.Provider.DeleteOutfitAsset(outfit.GUID));
            }

            RequestOperator.Instance.ScheduleMany(deleteOutfitAssetList, null, 1, (status) =>
            {
                if (status == EntityStatus.Complete)
                {
                    // Local entries are purged only when the whole batch reports Complete. The
                    // callback's entity is always null.
                    OutfitStorage.PurgeInvalidOutfits(outfitsToDelete);
                }
                callback(status, null);
            });
        }

        public static void DeleteOutfit(OnEntityResult callback, OutfitDraft deleteOutfit)
        {
            var deleteOutfitAsset = AvatarBuilder.Instance.Provider.DeleteOutfitAsset(deleteOutfit.GUID);

            RequestOperator.Instance.ScheduleSingle(
                deleteOutfitAsset, (status2, entity2) =>
                {
                    if(status2 == EntityStatus.Complete)
                    {
                        // The storage entry is removed only after the server confirms the delete.
                        OutfitStorage.RemoveOutfit(deleteOutfit);
                    }
                    callback(status2, deleteOutfit);
                });
        }
    }
}
