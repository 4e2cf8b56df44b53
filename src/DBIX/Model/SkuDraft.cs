using System.Collections.Generic;
using System.Linq;
using System.Xml;
using LEGO.Base;
using LEGO.Base.Assets;
using UnityEngine;

namespace LEGO.DBIX.Model
{
    // Implemented to contain the recipes of a product (Sku - stock keeping unit)
    // A Sku is a like a repository for the descriptors of how a set should be built and all the steps required, 
    // as well as the dependencies needed
    public class SkuDraft : CompoundEntity
    {
        /// <summary>
        /// SkuDraft constructor
        /// </summary>
        /// <param name="provider">Provides asset requests</param>
        /// <param name="id">The Sku ID (object type specification (122363))</param>
        public SkuDraft(AssetProvider provider, string ID)
            : base(provider, false)
        {
            _skuID = ID;
            // The cover flags are read once here, so config changes after construction don't
            // affect this draft.
            _loadSubmodelCovers = DbixApplication.Instance.DbixAppConfig.LoadSubmodelCover;
            _loadPathCovers = DbixApplication.Instance.DbixAppConfig.LoadPathCover;
            Submodels = new List<Submodel>();
        }

        //The list of submodels of this Sku
        public List<Submodel> Submodels { get; private set; }

        /// <summary>
        /// ID of the Sku
        /// </summary>
        public string SkuId { get { return _skuID; } }

        private readonly string _skuID;

        private bool _loadSubmodelCovers;
        private bool _loadPathCovers;

        protected override void PopulateBaseEntities()
        {
            // The recipe XML is the only base entity; ReadRecipe reads it as baseEntities[0].
            baseEntities = new[] { DbixApplication.Instance.Provider.SkuRecipeAsset(_skuID) };
        }

        //Read the contents of the selected recipe (SkuXML) and instantiate objects with all
        //the data needed to construct a model (and cover and skeleton, ect)
        protected override void ReadRecipe()
        {
            //Get the xml asset and deserialize it 
            XmlDocument doc = (baseEntities[0] as XmlAsset).XmlText.GetXmlDocument();
            // Expects a root "sku" element with a "models" child; if either is missing the next
            // step throws a null reference.
            XmlNode sku = doc.SelectSingleNode("sku");
            XmlNode models = sku.SelectSingleNode("models");

            //Create a Submodel for each model in the xml and store their instances in a list
            int index = 0;
            // Every child node is read as a model, so name, biUrl and vxId must be present or
            // reading throws.
            foreach (XmlNode model in models.ChildNodes)
            {
                var paths = new List<Submodel.Path>();

                // Do a null check here since these are not active yet.
                string coverURL = null;
                if (model.Attributes["imageUrl"] != null)
                {
                     // Only imageUrl, lastModifiedDate and revision are optional on a model.
                     coverURL = model.Attributes["imageUrl"].Value;
                }

                Submodel submodel = new Submodel
                {
                    Name = model.Attributes["name"].Value,
                    Index = index,
                    CoverURL = coverURL,
                    LxfmlURL = model.Attributes["biUrl"].Value,
                    VXID = model.Attributes["vxId"].Value.ToUpperInvariant(),
                    LastModifiedDate = model.Attributes["lastModifiedDate"] != null ? model.Attributes["lastModifiedDate"].Value : "Missing!",
                    Revision = model.Attributes["revision"] != null ? model.Attributes["revision"].Value : "Missing!",
                    Paths = paths
                };

                // Unlike the model, every path node must carry both name and imageUrl.
                foreach (XmlNode path in model.ChildNodes)
                {
                    paths.Add(new Submodel.Path
                    {
                        PathName = path.Attributes["name"].Value,
                        CoverURL = path.Attributes["imageUrl"].Value
                    });
                }

                Submodels.Add(submodel);
                index++;
            }
        }

        // Populate assets with all data from the Skurecipe (EXCEPT models)
        protected override void PopulateDataEntities()
        {
            //Iterate over each model in the list and add the corresponding Asset to our entity array 
            List<Entity> assetList = new List<Entity>();
            foreach (var submodel in Submodels)
            {
                //Create and set an actual Xml Asset to the submodel 
                Asset lxfml;

                //STREAMING_ASSETS run in editor setups does not currently support path from sku lxfml. This hack
                //extracts path names from the names and creates the SkuID_BIName.lxfml naming convention...
                if (DbixApplication.Instance.Provider.Method == LoadMethod.STREAMING_ASSETS)
                {
                    // In streaming-assets mode the file name is built instead, e.g. sku 122363 and
                    // submodel "A" give "122363_A.lxfml"; biUrl is ignored.
                    lxfml = DbixApplication.Instance.Provider.SubmodelAsset(_skuID + "_" + submodel.Name + ".lxfml", _skuID);
                }
                else
                {
                    lxfml = DbixApplication.Instance.Provider.SubmodelAsset(submodel.LxfmlURL, _skuID);
                }
                
                // Becomes null if the provider returns something other than an XmlAsset, though
                // the asset is still added to the list.
                submodel.LxfmlAsset = lxfml as XmlAsset;
                assetList.Add(lxfml);

                //Get the cover texture for the submodel (if applicapable)
                if (_loadSubmodelCovers &&
                    !string.IsNullOrEmpty(submodel.CoverURL))
                {
                    var texture = DbixApplication.Instance.Provider.SkuTextureAsset(submodel.CoverURL, _skuID);
                    submodel.CoverAsset = texture as TextureAsset;
                    assetList.Add(texture);
                }

                // Path covers are requested without an empty-URL check, unlike submodel covers.
                if (_loadPathCovers)
                {
                    //Fetch all path covers
                    foreach (var path in submodel.Paths)
                    {
                        var texture = DbixApplication.Instance.Provider.PathTextureAsset(path.CoverURL, _skuID);
                        path.CoverAsset = texture as TextureAsset;
                        assetList.Add(texture);
                    }
                }
            }

            // Distinct drops repeated entries so the same asset isn't counted twice in progress.
            dataEntities = assetList.Distinct().ToArray();
        }

        public override float Progress()
        {
            return RequestOperator.GetNormalizedEntityProgress(dataEntities);
        }
    }
}
