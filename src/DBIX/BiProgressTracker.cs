/*
 * Keeps one product's build progress in memory and saves it to PlayerPrefs. LoadSkuProgress must
 * run first, because every other member reads _currentSku or _skuPath. SaveSkuProgress also writes
 * a separate whole-number percentage under a public key. BagOpened saves straight away, while
 * ClearBagsProgress only changes the in-memory state until the next save.
 */
using System;
using LEGO.Base;
using LEGO.DBIX.Model;
using UnityEngine;

namespace LEGO.DBIX
{
    public class BiProgressTracker
    {
        private SkuProgress _currentSku;
        private SkuDraft _skuDraft;
        private string _skuPath;
        /// <summary>
        /// Prefix for the overall-percentage key, which is separate from the serialized progress
        /// stored under _skuPath.
        /// </summary>
        private const string publicLLSkuProgressKey = "DBIX_LL_SKU_PROGRESS_";

        /// <summary>
        /// Builds the storage key from the SKU id. When nothing is stored yet it starts fresh
        /// progress from the draft. Otherwise it checks the loaded data against the draft and saves
        /// the result right away.
        /// </summary>
        public void LoadSkuProgress(SkuDraft skuDraft)
        {
            _skuPath = "DBIX_BIPROGRESS_SKU_" + skuDraft.SkuId;
            _skuDraft = skuDraft;
            _currentSku = PlayerPrefsSerializer.Load<SkuProgress>(_skuPath);
            if (_currentSku == null)
            {
                _currentSku = new SkuProgress(skuDraft);
            }
            else
            {
                _currentSku.ValidateData(skuDraft);
                SaveSkuProgress();
            }
        }

        /// <summary>
        /// Averages Progress over every path of every submodel. For paths at 1.0, 0.5 and 0.0 the
        /// average is 0.5, stored as 50. The int cast truncates, so 0.999 is stored as 99.
        /// </summary>
        public void SaveSkuProgress()
        {
            if (_skuDraft != null)
            {
                int totalPaths = 0;
                float totalProgress = 0f;
                for (var i = 0; i < _skuDraft.Submodels.Count; i++)
                {
                    SubmodelProgress submodelProgress = GetSubmodelProgress(_skuDraft.Submodels[i]);
                    totalPaths += submodelProgress.pathsProgressList.Count;
                    for (var j = 0; j < submodelProgress.pathsProgressList.Count; j++)
                    {
                        totalProgress += submodelProgress.pathsProgressList[j].Progress;
                    }
                }

                float progress = totalProgress / totalPaths;
                PlayerPrefs.SetInt(publicLLSkuProgressKey + _skuDraft.SkuId, (int)(progress * 100));
            }
            
            // Before LoadSkuProgress has run the path is empty, so nothing is serialized.
            if(!string.IsNullOrEmpty(_skuPath))
                PlayerPrefsSerializer.Save<SkuProgress>(_skuPath, _currentSku);
        }

        public SubmodelProgress GetSubmodelProgress(Submodel submodel)
        {
            return _currentSku.GetSubmodel(submodel);
        }

        public PathProgress GetPathProgress(Submodel submodel, Submodel.Path path)
        {
            return _currentSku.GetSubmodel(submodel).GetPath(path);
        }

        public bool IsBagOpened(int bagNo)
        {
            return _currentSku.IsBagOpened(bagNo);

        }

        public void BagOpened(int bagId)
        {
            _currentSku.BagOpened(bagId);
            SaveSkuProgress();
        }

        /// <summary>
        /// Does not persist anything; the cleared bags reach PlayerPrefs only on a later
        /// SaveSkuProgress.
        /// </summary>
        public void ClearBagsProgress()
        {
            _currentSku.ClearBags();
        }
    }
}
