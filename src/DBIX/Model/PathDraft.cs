using System;
using System.Collections.Generic;
using System.Linq;
using LEGO.Base;
using LEGO.Base.Assets;
using LEGO.Base.Model;
using LEGO.Base.Storage;
using LEGO.DBILib;
using UnityEngine;
using StickerSheetAsset = LEGO.Base.Assets.StickerSheetAsset;

namespace LEGO.DBIX.Model
{
    // Implemented to contain data for a path, for playback of the path from sequentialBI project
    public class PathDraft : CompoundEntity
    {
        //Stores stickersheet list of all sheets required before loading the bricks
        private Dictionary<string, StickerSheetAsset> _stickerSheets;
        private readonly string _skuID;
        private readonly string _vxID;

        // Properties
        public Dictionary<Brick, BrickDraft> PathBricksMap { get; private set; } = new Dictionary<Brick, BrickDraft>();

        // Fields
        private List<Brick> _pathBricks = new List<Brick>();

        /// <summary>
        /// PathDraft constructor
        /// </summary>
        /// <param name="provider">Provides asset requests</param>
        /// <param name="pathBI">SubBuild that has the bricks in the path</param>
        public PathDraft(AssetProvider provider, SubBuild pathBI, string skuID, string modelVxID)
            : base(provider, DbixApplication.InterruptProgressOnFail)
        {
            PathBI = pathBI;
            _skuID = skuID;
            _vxID = modelVxID;
            _stickerSheets = new Dictionary<string, StickerSheetAsset>();
            _pathBricks = PathBI.GetSubBuildBricks();
        }

        public SubBuild PathBI { get; private set; }
        public ExplosionsDraft ExplosionDraft { get; private set; }
        public string SKUID { get { return _skuID; } }
        public string VXID { get { return _vxID; } }

        // Populate things such as mesh and textures (files), prefabs (engine support), 
        // maybe even procedures/steps
        protected override void PopulateBaseEntities()
        {
            // Populate StickerSheets
            foreach (var brick in _pathBricks)
            {
                if (brick.IsStickerBrick())
                {
                    // Get the IDs (the string form of the id tag coupled with the sku id)
                    // And assets via key from bricks
                    var sheetId = brick.GetStickerSheet().Id.ToString();

                    // Create a new bundleId that is unique to individual instances of steps (a single page of a full build)
                    var bundleId = _skuID + "_" + _vxID + "_" + sheetId;

                    // The asset version is based on the revision of the brick
                    var assetVersion = new Tuple<string, string>(bundleId,brick.GetStickerSheet().Revision);

                    // The sticker sheet asset is requested once per sticker brick, so repeated
                    // sheets hit the asset cache; only the first asset per sheet id is kept below.
                    var stickerSheetAsset = AssetCache.GetAddBundleAssets<StickerSheetAsset>(assetProvider, new[] { assetVersion })[0];
                    // Place CPDs in dictionary if they haven't already
                    if (!_stickerSheets.ContainsKey(sheetId))
                    {
                        _stickerSheets[sheetId] = stickerSheetAsset as StickerSheetAsset;
                    }
                }
            }

            // Base entities hold only the distinct sticker sheets, so they load before any
            // StickerDraft in PopulateDataEntities needs its sheet.
            baseEntities = _stickerSheets.Values.ToArray();
        }

        protected override void ReadRecipe()
        {
            // The explosion data is built from the same SubBuild and is added to the data entities
            // after the brick drafts.
            ExplosionDraft = new ExplosionsDraft(assetProvider, PathBI);
        }

        protected override void PopulateDataEntities()
        {
            // Populate bricks of type BrickDraft or CPDraft and others into a prefab format
            // based on engine requirements
            if (PathBI != null)
            {
                foreach (var brick in _pathBricks)
                {
                    string tag = brick.ResourceTag();
                    BrickDraft b = null;
                    // If the store already has a draft that matches we reuse that one
                    if (!BrickStore.GetBrickDraft(tag, out b))
                    {
                        // The sheet lookup relies on PopulateBaseEntities having stored every
                        // sheet id used by a sticker brick in this path; otherwise the indexer
                        // throws.
                        if (brick.IsStickerBrick())
                        {
                            // SheetTag should match that of the StickerSheet after passing the file name through ResourceTag
                            b = new StickerDraft(assetProvider, _stickerSheets[brick.GetStickerSheet().Id.ToString()], brick);
                        }
                        else
                        {
                            b = new BrickDraft(assetProvider, brick);
                        }
                        BrickStore.AddBrickDraft(tag, b);
                    }
                    PathBricksMap[brick] = b;
                }
            }

            // The store is emptied after each path, so draft reuse only happens between bricks of
            // the same path.
            BrickStore.ClearStore();

            // Distinct keeps a shared draft from being listed, and loaded, more than once.
            var temp = new List<Entity>(PathBricksMap.Values.Distinct());
            temp.Add(ExplosionDraft);
            dataEntities = temp.ToArray();
        }

        public override float Progress()
        {
            // Progress is measured over the data entities only, not over the sticker sheets.
            return RequestOperator.GetNormalizedEntityProgress(dataEntities);
        }
    }
}
