/*
 * Gathers the brick geometry assets for the part variants that a sub-build reports across its
 * steps. ReadRecipe fills the variant list from PathBI, PopulateDataEntities turns each variant
 * into a bundle request through the asset cache, and Progress reports how far those assets have
 * loaded. PopulateDataEntities reads the list that ReadRecipe fills, so ReadRecipe must run first.
 */
using LEGO.Base;
using LEGO.Base.Assets;
using LEGO.DBILib;
using System;
using System.Collections.Generic;
using System.Linq;

namespace LEGO.DBIX.Model 
{
    public class ExplosionsDraft : CompoundEntity {

        public SubBuild PathBI { get; private set; }

        private List<Identifier> _variants;

        public ExplosionsDraft(AssetProvider provider, SubBuild pathBI) : base(provider, true) {
            PathBI = pathBI;
        }

        /// <summary>
        /// Set up base entities
        /// </summary>
        protected override void PopulateBaseEntities() {
            // No base entities required
            baseEntities = new Entity[0];
        }

        protected override void ReadRecipe() {
            // Parse out the BI data
            this._variants = PathBI.GetVariantsInSteps();
        }

        protected override void PopulateDataEntities() {
            var variants = new List<Entity>();
            foreach (Identifier variant in _variants) {
                // The bundle key pairs the variant's id, as text, with its revision.
                var bundles = new Tuple<string, string>(variant.Id.ToString(), variant.Revision);
                // One variant can yield several assets, so they are appended as a range.
                var brick = AssetCache.GetAddBundleAssets<BrickGeometryAsset>(assetProvider, bundles);
                variants.AddRange(brick);
            }

            // Only include each brick asset once
            dataEntities = variants.Distinct().ToArray();
        }

        public override float Progress() {
            return RequestOperator.GetNormalizedEntityProgress(dataEntities);
        }
    }
}
