/*
 * Extends the item draft for face items: after the base data entities it appends a facial
 * expression asset, keyed by the first decoration ID, and exposes that asset's animation frames
 * grouped by name.
 */
using System;
using System.Collections.Generic;
using LEGO.AB.Storage;
using LEGO.Base;
using LEGO.Base.Assets;

namespace LEGO.AB.Model
{
    public class FaceItemDraft : ItemDraft
    {
        public FaceItemDraft(
            string guid,
            BaseItem.ItemType itemType,
            AvatarType itemFigureType,
            bool externalIP,
            DateTime timeStamp,
            string serverPath,
            string thumbnailPath) : base(guid, itemType, itemFigureType, externalIP, timeStamp, serverPath, thumbnailPath)
        {
        }

        public Dictionary<string, List<UnityEngine.Texture2D>> GetExpressionMap()
        {
            return ExpressionAsset.AnimationFrames;
        }

        /// <summary>
        /// Depends on PopulateDataEntities having appended the expression asset as the last entity.
        /// </summary>
        public FacialExpressionAsset ExpressionAsset { get { return this.dataEntities[this.dataEntities.Length - 1] as FacialExpressionAsset; } }
        /// <summary>
        /// Needs the LXFML to be read, and reads only the first decoration of the first part of the
        /// first brick.
        /// </summary>
        public string DecorationID { get { return this.lxfml.bricks[0].parts[0].decorations[0].ToString(); } }

        protected override void PopulateDataEntities()
        {
            base.PopulateDataEntities();

            var expressionTuple = new Tuple<string, string>("expression_" + this.DecorationID, null);
            // The base class skips decoration assets for face drafts, so the expression asset is
            // the only decoration-derived entity.
            dataEntities = new List<Entity>(dataEntities) { AssetCache.GetAddBundleAssets<FacialExpressionAsset>(this.assetProvider, new[] { expressionTuple })[0] }.ToArray();
        }
    }
}
