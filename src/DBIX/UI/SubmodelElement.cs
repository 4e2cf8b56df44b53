/*
 * A submodel tile in the path list. Init stores the submodel and its progress record, shows the
 * cover texture, hides both name labels and makes the button report the submodel with its list
 * index. CheckTriggerConfetti plays the just-completed trigger and sound once, setting and saving
 * the played flag so that later checks skip it. OnEnable re-applies the settled complete state to
 * a tile that has already played that animation.
 */
using UnityEngine;
using UnityEngine.UI;
using System;
using UnityEngine.Events;
using LEGO.DBIX.Model;

namespace LEGO.DBIX.UI
{
    /// <summary>
    /// Handles the functionality of a submodel element.
    /// </summary>
    public class SubmodelElement : BaseElement
    {
        public Submodel Submodel
        {
            get
            {
                return _submodel;
            }
        }

        private Submodel _submodel;

        private SubmodelProgress _submodelProgress;

        [SerializeField]
        private TMPro.TextMeshProUGUI submodelName;
        [SerializeField]
        private TMPro.TextMeshProUGUI submodelNameShadow;

        void OnEnable()
        {
            if (_submodelProgress != null && _submodelProgress.IsSubmodelCompleted() && _submodelProgress.playedCompletedAnimation)
            {
                animator.SetTrigger(completeTriggerID);
            }
        }

        public void Init(Submodel submodel, SubmodelProgress submodelProgress, RectTransform parentRect, Action<Submodel, int, bool> buttonAction, Color primaryColor, Color secondaryColor, GameObject particleCamera)
        {
            SetColors(primaryColor, secondaryColor);

            _submodel = submodel;
            _submodelProgress = submodelProgress;
            SetSprite(CreateSpriteFromTexture(submodel.CoverAsset.Texture));
            // Clears earlier listeners so that calling Init again does not stack click callbacks.
            button.onClick.RemoveAllListeners();
            button.onClick.AddListener(()=>
            {
                buttonAction(submodel, indexInList, false);
                DbixApplication.Instance.AudioManager.PlayGenericClickSound(false);
            });
            this.particleCamera = particleCamera;

            submodelName.gameObject.SetActive(false);
            submodelNameShadow.gameObject.SetActive(false);
        }

        public override void CheckTriggerConfetti()
        {
            base.CheckTriggerConfetti();
            // Relies on Init having set the progress record.
            if (_submodelProgress.IsSubmodelCompleted() && !_submodelProgress.playedCompletedAnimation)
            {       
                _submodelProgress.playedCompletedAnimation = true;
                DbixApplication.Instance.BiProgressTracker.SaveSkuProgress();
                animator.SetTrigger(justCompletedTriggerID);
                DbixApplication.Instance.AudioManager.PlayOnModelCompleteSound(true);
            }
        }
    }
}
