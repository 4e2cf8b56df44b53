/*
 * Draft for one avatar item that loads its assets in stages. PopulateBaseEntities gets the item
 * asset, from the cache or else from the provider, and pairs it with a thumbnail. ReadRecipe then
 * parses that asset's metadata XML into transform effects and a skin colour change, and after that
 * its LXFML. PopulateDataEntities needs the LXFML, because it requests one geometry asset per
 * unique design ID and one decoration asset per unique non-zero decoration. ImportConnectomeInfo
 * separately fills per-part connection transforms, which IsValidForConnection and
 * GetTransformation read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using UnityEngine;

using LEGO.Base;
using LEGO.Base.Assets;
using LEGO.AB.Storage;

namespace LEGO.AB.Model
{
    public class ItemDraft : AvatarDraftObject
    {
        public Lxfml lxfml;
        public ItemAsset itemData;

        public CustomItemEffects customItemSettings;
        public BaseItem.ItemType itemType;

        /// <summary>
        /// Part name → connection field ID → (position, rotation). The key "default" is used for
        /// fields without a parent or fields that sit on an Avatar.
        /// </summary>
        public Dictionary<string, Dictionary<int, KeyValuePair<Vector3, Vector3>>> transformations;

        public ItemDraft(
            string guid,
            BaseItem.ItemType itemType,
            AvatarType itemFigureType,
            bool externalIP,
            DateTime timeStamp,
            string serverPath,
            string thumbnailPath)
            : base(AvatarBuilder.Instance.Provider, guid, timeStamp, itemFigureType, externalIP, thumbnailPath)
        {
            // Starts empty so that lookups simply report no match before ImportConnectomeInfo
            // runs.
            this.transformations = new Dictionary<string, Dictionary<int, KeyValuePair<Vector3, Vector3>>>();
            this.serverPath = serverPath;
            this.itemType = itemType;
        }

        public bool Supported { get; set; }
        public string serverPath { get; private set; }

        public string itemName { get; set; }

        /// <summary>
        /// Null unless the metadata has a SkinColorChange node; the key is the LXFML colour change
        /// number and the value is the FBX mesh name.
        /// </summary>
        public KeyValuePair<int, string>? SkinColorChange { get; set; }

        protected override void PopulateBaseEntities()
        {
            this.itemData = AssetCache.GetAsset<ItemAsset>(this.GUID);

            if (this.itemData == null)
            {
                this.itemData = AvatarBuilder.Instance.Provider.ItemBundleAsset(this.GUID, this.serverPath) as ItemAsset;
                // Adds the item asset to the cache so later drafts with the same GUID skip the
                // provider.
                AssetCache.AddAsset<ItemAsset>(this.itemData);
            }

            // The order is relied on: the Thumbnail property reads index 1.
            baseEntities =
            new Entity[] {
                itemData,
                this.MakeThumbnail()
            };
        }

        protected override void PopulateDataEntities()
        {
            // The sets remove repeated design and decoration IDs across all bricks, so each asset
            // is requested once.
            var uniqueGeometry = new HashSet<int>();
            var uniqueDecos = new HashSet<int>();
            GetUniqueItemResources(ref uniqueGeometry, ref uniqueDecos);

            var entitiesList = new List<Entity>();
            var geometryTuples = uniqueGeometry.Select(x => Convert.ToString(x)).ToArray();
            var geometryWrappers = new List<Tuple<string, string>>();
            foreach (var tuple in geometryTuples)
            {
                // Each asset is requested as an (ID, null) pair, with the ID as a decimal string.
                geometryWrappers.Add(new Tuple<string, string>(tuple, null));
            }
            entitiesList.AddRange(AssetCache.GetAddBundleAssets<BrickGeometryAsset>(assetProvider, geometryWrappers.ToArray()));

            if (!(this is FaceItemDraft))
            {
                var decoTuples = uniqueDecos.Select(x => Convert.ToString(x)).ToArray();
                var decoWrappers = new List<Tuple<string, string>>();
                foreach (var tuple in decoTuples)
                {
                    decoWrappers.Add(new Tuple<string, string>(tuple, null));
                }
                entitiesList.AddRange(AssetCache.GetAddBundleAssets<DecorationAsset>(assetProvider, decoWrappers.ToArray()));
            }

            // Distinct drops repeated entity references returned by the cache.
            dataEntities = entitiesList.Distinct().ToArray();
        }

        /// <summary>
        /// Requires itemData from PopulateBaseEntities. The metadata root must be
        /// "AvatarBuilderItem".
        /// </summary>
        private void ReadItemInfo()
        {
            XmlDocument xmlDoc = itemData.itemMetaXml.XmlText.GetXmlDocument();
            XmlNode wrapper = xmlDoc.SelectSingleNode("AvatarBuilderItem");
            customItemSettings = new CustomItemEffects();
            XmlNode customEffects = wrapper.SelectSingleNode("CustomItemEffects");
            if (customEffects != null)
            {
                foreach (XmlNode effect in customEffects.ChildNodes)
                {
                    var translate = Vector3.zero;
                    // translate, rotate, applyEveryFrame and animRotate are optional and default
                    // to zero or false; fieldType and affectsFieldParent are read without a null
                    // check, so they must be present.
                    if (effect.Attributes["translate"] != null)
                    {
                        translate = Utils.ReadVector3((effect.Attributes["translate"]).Value);
                    }
                    var rotate = Vector3.zero;
                    if (effect.Attributes["rotate"] != null)
                    {
                        rotate = Utils.ReadVector3((effect.Attributes["rotate"]).Value);
                    }
                    bool applyEveryFrame = false;
                    if (effect.Attributes["applyEveryFrame"] != null)
                    {
                        applyEveryFrame = Utils.ConvertStringToBool((effect.Attributes["applyEveryFrame"]).Value);
                    }

                    var animRotate = Vector3.zero;
                    if (effect.Attributes["animRotate"] != null)
                    {
                        animRotate = Utils.ReadVector3((effect.Attributes["animRotate"]).Value);
                    }

                    var transformEffect = new TransformEffect
                    {
                        fieldType = Utils.TryParseEnum<BaseItem.ItemType>((effect.Attributes["fieldType"]).Value),
                        affectsFieldParent = Utils.ConvertStringToBool((effect.Attributes["affectsFieldParent"]).Value),

                        translate = translate * CollisionItem.Tolerance,

                        rotate = rotate,
                        animRotate = animRotate,
                        applyEveryFrame = applyEveryFrame
                    };

                    customItemSettings.transformEffects.Add(transformEffect);
                }
            }

            // The node name includes the "_2.2" suffix exactly; any other name is ignored.
            XmlNode customSkinnedParent = wrapper.SelectSingleNode("CustomSkinnedParent_2.2");
            if (customSkinnedParent != null)
            {
                customItemSettings.customSkinnedParentPath = (customSkinnedParent.Attributes["path"]).Value;
            }

            XmlNode skinChange = wrapper.SelectSingleNode("SkinColorChange");
            if(skinChange != null)
            {
                int lxfmlIndex = Convert.ToInt32((skinChange.Attributes["lxfmlColorChangeNr"]).Value);
                string fbxMesh = (skinChange.Attributes["fbxColorChangeMesh"]).Value;
                SkinColorChange = new KeyValuePair<int, string>(lxfmlIndex, fbxMesh);
            }
        }

        protected override void ReadRecipe()
        {
            // Item info comes before the LXFML; both read from itemData.
            this.ReadItemInfo();
            this.ReadLxfml();
        }

        public override float Progress()
        {
            return 0f;
        }

        /// <summary>
        /// Looks up the XML by itemName; null or empty text leaves the transformations unchanged.
        /// </summary>
        public void ImportConnectomeInfo()
        {
            //at this points the connectomeDatabse must be ready
            XmlDocument xmlDoc = new XmlDocument();
            var xmlText = ConnectivityDatabase.GetItemConnectionXML(this.itemName);
            if (!string.IsNullOrEmpty(xmlText))
            {
                xmlDoc.LoadXml(xmlText);
                XmlNodeList TransformNodes = xmlDoc.SelectSingleNode("Item").SelectNodes("Transformation");
                foreach (XmlNode node in TransformNodes)
                {
                    string partID = (node.Attributes["partID"]).Value;
                    // Replaces any earlier entries for this part ID, so a part that repeats keeps
                    // only its last Transformation node; a repeated SubField ID also keeps the
                    // last value.
                    this.transformations[partID] = new Dictionary<int, KeyValuePair<Vector3, Vector3>>();
                    XmlNodeList SubFieldNodes = node.SelectNodes("SubField");
                    foreach (XmlNode n in SubFieldNodes)
                    {
                        int ID = int.Parse((n.Attributes["ID"]).Value);
                        Vector3 position = Utils.FloatArrayToVector3(Utils.StringToFloatArray((n.Attributes["position"]).Value));
                        Vector3 rotation = Utils.FloatArrayToVector3(Utils.StringToFloatArray((n.Attributes["rotation"]).Value));
                        this.transformations[partID][ID] = new KeyValuePair<Vector3, Vector3>(position, rotation);
                    }
                }
            }
        }

        /// <summary>
        /// Returns zero position and rotation when nothing is stored, which cannot be told apart
        /// from a stored zero; IsValidForConnection checks presence.
        /// </summary>
        public KeyValuePair<Vector3, Vector3> GetTransformation(string partName, int id)
        {
            return transformations.ContainsKey(partName) && transformations[partName].ContainsKey(id) ? transformations[partName][id] : new KeyValuePair<Vector3, Vector3>(Vector3.zero, Vector3.zero);
        }

        public void ReadLxfml()
        {
            this.lxfml = new Lxfml();

            // On a failed read lxfml becomes null, and PopulateDataEntities would then fail when
            // it iterates its bricks.
            if (!LxfmlReader.ReadLxfml(this.itemData.itemLxfml.XmlText.GetXmlDocument(), ref this.lxfml, true))
            {
                this.lxfml = null;
            }
        }

        /// <summary>
        /// Valid only when the item type matches and a transform exists for this field's key and
        /// ID.
        /// </summary>
        public bool IsValidForConnection(ConnectionField field)
        {
            //type check
            if (field.FieldItemType == itemType)
            {
                //search for transform key
                string key = "default";
                Transform parent = field.ParentTransform;
                // Fields on the avatar itself, or without a parent, use the "default" key; others
                // use their parent's GameObject name, which must match the partID keys from
                // ImportConnectomeInfo.
                if(field.gameObject.GetComponent<Avatar>() == null && parent != null)
                {
                    key = parent.gameObject.name;
                }

                //check if transform key is in the transformation database
                //and if there is an transform for the key id
                return transformations.ContainsKey(key) && transformations[key].ContainsKey(field.ID);
            }
            return false;
        }

        public override LEGO.Base.Assets.TextureAsset Thumbnail
        {
            get
            {
                // Index 1 is the thumbnail from PopulateBaseEntities; before that this returns
                // null.
                return this.baseEntities != null ? this.baseEntities[1] as TextureAsset : null;
            }
            set
            {
                // Null values are ignored, so the thumbnail cannot be cleared through this setter.
                if (value != null)
                {
                    this.baseEntities[1] = value;
                }
            }
        }

        public override void CreateThumbnail(bool force = false)
        {
            // Item thumbnails come with the item; this logs an error instead of making one.
            LEGOLogger.LogError<NotSupportedException>("Not supposed to make new Thumbnails of items");
        }

        #region Used to get needed Assets and params
        private void GetUniqueItemResources(ref HashSet<int> uniqueGeometry, ref HashSet<int> uniqueDecos)
        {
            foreach (var brick in this.lxfml.bricks)
            {
                GetUniqueItemResources_Parts(brick.parts, ref uniqueGeometry, ref uniqueDecos);
            }
        }

        private void GetUniqueItemResources_Parts(Lxfml.Brick.Part[] parts, ref HashSet<int> uniqueGeometry, ref HashSet<int> uniqueDecos)
        {
            foreach (var part in parts)
            {
                // Design IDs must be numeric, because int.Parse throws on any other text.
                uniqueGeometry.Add(int.Parse(part.designId));
                if (part.decorations != null)
                {
                    foreach (var deco in part.decorations)
                    {
                        // 0 means no decoration, matching how EquippedItem hides surfaces whose ID
                        // is 0.
                        if (deco != 0)
                        {
                            uniqueDecos.Add(deco);
                        }
                    }
                }
            }
        }
        #endregion

        /// <summary>
        /// A translate-and-rotate adjustment that an item applies to a connection field of type
        /// fieldType.
        /// </summary>
        public struct TransformEffect
        {
            public BaseItem.ItemType fieldType;
            public Vector3 translate;
            public Vector3 rotate;
            public Vector3 animRotate;
            public bool applyEveryFrame;
            public bool affectsFieldParent;

            /// <summary>
            /// Translates, then rotates, both in the target's local space and both scaled by sign,
            /// so -1 applies them negated. animRotate, applyEveryFrame and affectsFieldParent are
            /// not used here.
            /// </summary>
            public void Perform(GameObject target, int sign = 1)
            {
                if (target != null)
                {
                    target.transform.Translate(translate * sign, Space.Self);
                    target.transform.Rotate(rotate * sign, Space.Self);
                }
            }
        }

        public class CustomItemEffects
        {
            public List<TransformEffect> transformEffects = new List<TransformEffect>();
            /// <summary>
            /// Set only when the metadata has a CustomSkinnedParent_2.2 node.
            /// </summary>
            public string customSkinnedParentPath = null;

            /// <summary>
            /// True when at least one transform effect was read.
            /// </summary>
            public bool TransformEffects()
            {
                return transformEffects.Count > 0 ? true : false;
            }
        }
    }
}
