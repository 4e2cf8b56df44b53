using System;
using System.Collections.Generic;
using LEGO.Base.Assets;
using LEGO.DBILib;

namespace LEGO.Base.Model
{
    /// <summary>
    /// Loads what one brick needs: the geometry bundle of each part, as placed in a model and as
    /// it comes in the box where the two differ, and the brick's decoration bundle. Bricks with the
    /// same ResourceTag share one draft.
    /// </summary>
    public class BrickDraft : CompoundEntity
    {
        public Brick Brick { get; private set; }

        private readonly bool _preloaded;

        public BrickDraft(AssetProvider provider, Brick brick) : base(provider)
        {
            Brick = brick;
        }

        /// <summary>
        /// A draft over assets already loaded, usable at once.
        /// </summary>
        public BrickDraft(AssetProvider provider, Brick brick, Entity[] preloaded) : this(provider, brick)
        {
            dataEntities = preloaded;
            _preloaded = true;
        }

        protected override void PopulateBaseEntities()
        {
            baseEntities = new Entity[0];
        }

        protected override void ReadRecipe()
        {
        }

        protected override void PopulateDataEntities()
        {
            if (_preloaded)
                return;
            var geometries = new List<Tuple<string, string>>();
            foreach (Part part in Brick.Parts)
            {
                foreach (bool inModel in new[] { true, false })
                {
                    Identifier source = inModel && part.Variant.HasValue ? part.Variant.Value : part.Design;
                    var bundle = Tuple.Create(Brick.GetBrickPartInstanceID(part, inModel), source.Revision);
                    if (!geometries.Contains(bundle))
                        geometries.Add(bundle);
                }
            }
            List<Asset> assets = AssetCache.GetAddBundleAssets<BrickGeometryAsset>(assetProvider, geometries.ToArray());
            if (Brick.DecorationBrief.Id != 0)
                assets.AddRange(AssetCache.GetAddBundleAssets<CompoundDecorationAsset>(assetProvider, Tuple.Create(Brick.DecorationBrief.Id.ToString(), Brick.DecorationBrief.Revision)));
            dataEntities = assets.ToArray();
        }

        public override float Progress()
        {
            return RequestOperator.GetNormalizedEntityProgress(dataEntities);
        }
    }
}
