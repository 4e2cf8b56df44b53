/*
 * Loads the steps of one building-instruction path. LoadBI finds the named sub-build, wraps it in
 * a PathDraft and schedules that draft with the request operator. On completion, unused assets are
 * unloaded and the success callback runs. On failure, the error is turned into a popup name and a
 * flag for the fail callback, and tracking events are logged. Callbacks live in fields, so a later
 * LoadBI call replaces those of an earlier one.
 */
using System;
using UnityEngine;
using LEGO.Base;

namespace LEGO.DBIX
{
    public class BiLoader
    {
        private Action _successAction;
        private Action<string, bool> _failAction;
        private DBIX.Model.Submodel.Path _path;
        private DBILib.SubBuild _pathSubBuild;

        public Model.PathDraft PathDraft { get; private set; }

        public Model.PathDraft LoadBI(DBIX.Model.Submodel.Path path, Action onSuccess, Action<string, bool> onFail)
        {
            _path = path;
            _successAction = onSuccess;
            _failAction = onFail;

            // GetPathDraft sets _pathSubBuild and PathDraft as side effects. When the sub-build is
            // missing, the fail callback has already fired with false and nothing is scheduled.
            if (GetPathDraft(_path.PathName) != null)
            {
                RequestOperator.Instance.ScheduleSingle(PathDraft, (status, caller) =>
                {
                    if (status == EntityStatus.Complete)
                        OnLoadSuccess();
                    else
                        OnLoadFail(caller);
                }, 1);
            }

            return PathDraft;
        }

        private Model.PathDraft GetPathDraft(string name)
        {
            _pathSubBuild = DbixApplication.Instance.BuildingInstruction.RootSubBuild.GetSubBuildWithName(name);
            if (_pathSubBuild == null)
            {
                LEGOLogger.LogWarning("Problem loading steps for current subbuild : {0}", name);
                _failAction?.Invoke(Constants.LXFML_DATA_DAMAGED, false);
                return null;
            }
            // The draft combines the application's provider, the found sub-build, the current SKU
            // id and the submodel's VXID.
            PathDraft = new Model.PathDraft(DbixApplication.Instance.Provider, _pathSubBuild, DbixApplication.Instance.SkuDraft.SkuId, DbixApplication.Instance.Submodel.VXID);

            return PathDraft;
        }

        private void OnLoadSuccess()
        {
            Resources.UnloadUnusedAssets();
            _successAction?.Invoke();
        }

        private void OnLoadFail(Entity caller)
        {
            // Non-complete statuses that do not report failure trigger no callback at all.
            if (caller.IsFailed())
            {
                // A network failure while offline leads to the internet-lost popup. Any other
                // failure, including a network failure while still online, is reported as damaged
                // data.
                if (caller.IsFailedNetwork() && !LEGOApplication.HasInternetConnection())
                {
                    _failAction?.Invoke(Constants.INTERNET_LOST_POPUP_NAME, true);
                    Tracking.Instance.TrackStateMissingInternetConnection(DbixApplication.Instance.SkuDraft.SkuId, _pathSubBuild.Parent.Name);
                }
                else
                {
                    _failAction?.Invoke(Constants.LXFML_DATA_DAMAGED, true);
                    Tracking.Instance.TrackCustomMissingAsset(DbixApplication.Instance.SkuDraft.SkuId, _pathSubBuild.Parent.Name, _path.PathName);
                    Tracking.Instance.TrackCustomWrongAssetData(DbixApplication.Instance.SkuDraft.SkuId, _pathSubBuild.Parent.Name, _path.PathName);
                }

                LEGO.Base.LEGOLogger.LogWarning("Couldn't download brick data for BI");
            }
        }
    }
}
