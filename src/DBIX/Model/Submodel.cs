using LEGO.Base.Assets;
using System.Collections.Generic;

namespace LEGO.DBIX.Model
{
    // Holds the data from the XML sku recipe that describes each build step and their paths and textures
    public class Submodel
    {
        // This is an ordered list of step paths and their cover URLs
        public List<Path> Paths;

        //File names of all the different URL references we need to construct AssetBundleRequests
        public string LxfmlURL;
        /// <summary>
        /// Optional; null when the recipe model has no imageUrl attribute.
        /// </summary>
        public string CoverURL;
        public string VXID;
        /// <summary>
        /// Holds the text "Missing!" when the recipe omits the attribute, as does Revision.
        /// </summary>
        public string LastModifiedDate;
        public string Revision;
        public string Name;
        /// <summary>
        /// Zero-based position of the model in the recipe, in document order.
        /// </summary>
        public int Index;

        // The lxfml containing the model the path is displaying
        public XmlAsset LxfmlAsset;

        // The image url that has the snapshot of the entire build step for this model cover
        public TextureAsset CoverAsset;

        // Path item is what list of below steps are path elements aggregated together
        public class Path
        {
            /// <summary>
            /// Taken from the name attribute of each child node of the model; the order matches the
            /// recipe.
            /// </summary>
            public string PathName;

            // The step level image snapshot
            public string CoverURL;

            // The texture asset for the URL
            public TextureAsset CoverAsset;
        }
    }
}
