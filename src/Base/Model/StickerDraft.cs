/*
 * Draft for a sticker brick whose geometry and decoration come from a sticker sheet asset instead
 * of per-part bundles. The sheet is either given ready-made or fetched by its ID tuple in
 * PopulateBaseEntities. It is the only base entity, so its loading drives Progress. ReadRecipe
 * extracts the sticker number used in warnings. PopulateDataEntities then pulls three items from
 * the sheet in a fixed order.
 */
using LEGO.Base.Assets;
using LEGO.DBILib;
using System;
using System.Linq;

namespace LEGO.Base.Model
{
    public class StickerDraft : BrickDraft
    {
        private StickerSheetAsset _stickerSheet;
        /// <summary>
        /// Used only when no sheet asset was passed in, to fetch the sheet lazily.
        /// </summary>
        private Tuple<string, string> _stickerSheetID;

        public string StickerNumber { get; private set; }

        public StickerDraft(AssetProvider provider, StickerSheetAsset stickerSheet, Brick brick) : base(provider, brick)
        {
            this._stickerSheet = stickerSheet;
        }

        public StickerDraft(AssetProvider provider, Tuple<string,string> stickerSheetID, Brick brick) : base(provider, brick)
        {
            this._stickerSheetID = stickerSheetID;
        }

        /// <summary>
        /// With the ID-tuple constructor the sheet is only set after PopulateBaseEntities, so this
        /// throws before that.
        /// </summary>
        public string GetStickerSheetID()
        {
            return _stickerSheet.Args.ID;
        }

        protected override void PopulateBaseEntities()
        {
            if( _stickerSheet == null)
            {
                // The sheet is requested as a one-element batch and the first result is taken.
                _stickerSheet = AssetCache.GetAddBundleAssets<StickerSheetAsset>(base.assetProvider, new Tuple<string, string>[] { _stickerSheetID })[0] as StickerSheetAsset;
            }
            baseEntities = new Entity[] { _stickerSheet };
        }

        protected override void ReadRecipe()
        {
            // The sticker number is the second underscore-separated token of the sticker's
            // ImageId; an ImageId without an underscore makes the index throw.
            StickerNumber = Brick.GetStickerDecorationDescription().ImageId.Split('_')[1];
        }

        /// <summary>
        /// Returns true whenever the sheet has any rotation table, even if this sheet/sticker pair
        /// has no entry; outAngle then keeps the value the caller passed in.
        /// </summary>
        public bool GetLocalRotation(string sheetID, string stickerNr, ref float outAngle)
        {
            if (_stickerSheet.StickerRotations != null && _stickerSheet.StickerRotations.Count > 0)
            {
                if (_stickerSheet.StickerRotations.ContainsKey(sheetID) && _stickerSheet.StickerRotations[sheetID].ContainsKey(stickerNr))
                {
                    outAngle = _stickerSheet.StickerRotations[sheetID][stickerNr];
                }
                return true;
            }
            return false;
        }

        protected override void PopulateDataEntities()
        {
            // Fixed slots: 0 die-cut geometry, 1 sticker geometry keyed by the brick's
            // PersistentId, 2 sticker decoration.
            dataEntities = new Entity[3];

            // direct from sticker sheet (S2)
            var diecutStickerID = Brick.Parts.First().Design.Id.ToString();
            var diecutGo = _stickerSheet.GetStickerGeometry(diecutStickerID);

            // created in the studio (S1)
            var customStickerGo = _stickerSheet.GetStickerGeometry(Brick.PersistentId);

            // from sticker sheet (associated with ID from recipe)
            var stickerDecoId = Brick.GetStickerDecorationDescription().ImageId;
            var stickerDeco = _stickerSheet.GetStickerDeco(stickerDecoId);

            // Missing items are only logged; each slot is still filled, wrapping the null result.
            if (diecutGo == null)
            {
                LEGOLogger.LogWarning("Diecut '{0}' of sticker ID '{1}' missing in sticker sheet '{2}'", diecutStickerID, StickerNumber, _stickerSheet.Args.ID);
            }

            if (customStickerGo == null)
            {
                LEGOLogger.LogWarning("Deformed sticker '{0}' of sticker ID '{1}' missing in sticker sheet '{2}'", Brick.PersistentId, StickerNumber, _stickerSheet.Args.ID);
            }

            if(stickerDeco == null)
            {
                LEGOLogger.LogWarning("Sticker Deco '{0}' of sticker ID '{1}' missing in sticker sheet '{2}'", stickerDecoId, StickerNumber, _stickerSheet.Args.ID);
            }

            dataEntities[0] = new BrickGeometryAsset(diecutGo);
            dataEntities[1] = new BrickGeometryAsset(customStickerGo);
            dataEntities[2] = new DecorationAsset(stickerDeco);
        }

        /// <summary>
        /// Reports the sheet's loading progress, or complete (1) before the base entities exist.
        /// </summary>
        public override float Progress()
        {
            if(baseEntities != null)
            {
                return baseEntities[0].Progress();
            }
            else
            {
                return 1;
            }
        }
    }
}
