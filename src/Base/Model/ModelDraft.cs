/*
 * Builds a model from an LXFML asset in three stages that must run in order: the LXFML asset
 * becomes the only base entity, its XML text is parsed into a DBILib model, and each brick of that
 * model is given a draft. Drafts are looked up in BrickStore by resource tag and created on a
 * miss, so bricks of the same type share one draft within a single pass. BricksMap records each
 * brick's draft, while status changes and progress act on the distinct drafts only.
 */
using LEGO.Base.Assets;
using LEGO.Base.Storage;
using LEGO.DBILib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace LEGO.Base.Model
{
    public class ModelDraft : CompoundEntity
    {
        public Dictionary<Brick, BrickDraft> BricksMap { get; private set; } = new Dictionary<Brick, BrickDraft>();
        private LoadMethod _loadMethod;
        private readonly string _lxfmlUrl;
        private LEGO.DBILib.Model _dbiModel;
        private readonly string _skuID;
        private readonly string _vxID;

        /// <summary>
        /// Both skuID and modelVxID must be non-empty for sticker bricks to get any draft.
        /// </summary>
        public ModelDraft(AssetProvider provider, LoadMethod loadMethod, string lxfmlUrl, string skuID = "", string modelVxID = "") : base(provider, true)
        {
            this._loadMethod = loadMethod;
            this._lxfmlUrl = lxfmlUrl;
            this._skuID = skuID;
            this._vxID = modelVxID;
        }

        protected override void PopulateBaseEntities()
        {
            Asset lxfmlAsset = (this.assetProvider as BaseAssetProvider).LxfmlAsset(this._lxfmlUrl, _loadMethod);
            this.baseEntities = new Entity[] { lxfmlAsset };
        }

        protected override void ReadRecipe()
        {
            using (Stream stream = Utils.GenerateStreamFromString((this.baseEntities[0] as XmlAsset).XmlText))
            {
                try
                {
                    // On any parse failure _dbiModel stays null and the error is only logged, so
                    // PopulateDataEntities then returns early without setting dataEntities.
                    _dbiModel = ModelFactory.Create(stream);
                }
                catch (Exception ex)
                {
                    if (ex is VersionException)
                    {
                        LEGOLogger.LogWarning("LXFML version is not supported!");
                    }
                    else
                    {
                        LEGOLogger.LogError<Exception>(ex.ToString());
                    }
                }
            }
        }

        protected override void PopulateDataEntities()
        {
            if (_dbiModel == null)
            {
                return;
            }
            foreach (Brick brick in _dbiModel.Bricks)
            {
                var brickType = brick.ResourceTag();
                BrickDraft brickDraft = null;
                // A hit reuses the stored draft, so a repeated brick type maps to the same
                // instance.
                if (!BrickStore.GetBrickDraft(brickType, out brickDraft))
                {
                    if (brick.IsStickerBrick())
                    {
                        if (!string.IsNullOrEmpty(_skuID) && !string.IsNullOrEmpty(_vxID))
                        {
                            var textureId = brick.GetStickerSheet().Id.ToString();
                            // For example, sku "A", vx "B" and sticker sheet id 7 give the asset
                            // id "A_B_7".
                            var assetId = _skuID + "_" + _vxID + "_" + textureId;
                            Tuple<string, string> assetIdAndRevision = new Tuple<string, string>(assetId, brick.GetStickerSheet().Revision);
                            brickDraft = new StickerDraft(this.assetProvider, assetIdAndRevision, brick);
                        }
                    }
                    else
                    {
                        brickDraft = new BrickDraft(this.assetProvider, brick);
                    }

                    if (brickDraft != null)
                    {
                        // Registering here lets later bricks of this type in the same loop take
                        // the hit branch.
                        BrickStore.AddBrickDraft(brickType, brickDraft);
                    }
                }
                // A sticker brick without both ids gets no draft, so it maps to null here; the
                // null is left out of dataEntities.
                BricksMap[brick] = brickDraft;
            }

            // Clearing after the loop means drafts are shared only within this model, not with the
            // next one built.
            BrickStore.ClearStore();

            //Get Unique bricks to create bricksCreators only once
            this.dataEntities = this.BricksMap.Values.Where(d => d != null).Distinct().ToArray();
        }

        /// <summary>
        /// Each distinct draft is set once, however many bricks map to it.
        /// </summary>
        public void SetBrickDraftsState(EntityStatus targetStatus)
        {
            foreach (var brickDraft in this.dataEntities)
            {
                brickDraft.EntityStatus = targetStatus;
            }
        }

        public override float Progress()
        {
            // Progress is averaged over the distinct drafts, so a shared draft counts once.
            return RequestOperator.GetNormalizedEntityProgress(this.dataEntities);
        }
    }
}
