using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;
using UnityEngine;

using LEGO.AB.Storage;
using LEGO.Base;
using LEGO.Base.Assets;

namespace LEGO.AB.Model
{
    /// <summary>
    /// A saved figure: its outfit XML, as Avatar.GenerateOutfitXmlFromItemHierarchy writes it, read
    /// into a tree of item drafts, each with the field ID it hangs on. Loading the outfit loads
    /// its item drafts; the tree itself is read at construction, so the figure type and the
    /// support of the items are known before.
    /// </summary>
    public class OutfitDraft : AvatarDraftObject
    {
        public class OutfitItemInfo
        {
            public ItemDraft ItemDraft;
            public int FieldID;
        }

        /// <summary>
        /// The box a figure takes in the wardrobe, used to lay the figures out side by side.
        /// </summary>
        public static readonly Vector3 DefaultBoundsSize = new Vector3(0.45f, 0.9f, 0.45f);

        private bool _missingItems;

        public OutfitDraft(AssetProvider provider, string guid, string theme, AvatarType figureType, bool externalIP, DateTime timeStamp,
            string outfitXml, string imagePath, bool isCustomUserOutfit)
            : base(provider, guid, timeStamp, figureType, externalIP, imagePath)
        {
            Theme = theme;
            IsCustomUserOutfit = isCustomUserOutfit;
            XmlAsset = new XmlAsset(null, outfitXml);
            ReloadOutfitData();
        }

        /// <summary>
        /// Theme and figure type come from the XML.
        /// </summary>
        public OutfitDraft(AssetProvider provider, string guid, string outfitXml)
            : this(provider, guid, null, AvatarType.Undefined, false, DateTime.Now, outfitXml, string.Empty, false)
        {
        }

        public string Name { get; private set; }
        public XmlAsset XmlAsset { get; private set; }
        public string OutfitLxfml { get; set; }
        public int OutfitSkinMat { get; private set; }

        /// <summary>
        /// Null when the XML has no item or its root item is not in the item storage.
        /// </summary>
        public Node<OutfitItemInfo> OutfitItemTree { get; private set; }

        /// <summary>
        /// False once a change to the figure failed to upload.
        /// </summary>
        public bool IsSaved { get; set; } = true;
        public bool IsCustomUserOutfit { get; private set; }

        /// <summary>
        /// True when an item of the outfit has no bundle for this platform; the wardrobe leaves
        /// such outfits out.
        /// </summary>
        public bool UnsupportedOutfit { get; private set; }

        public override TextureAsset Thumbnail { get; set; }

        /// <summary>
        /// Reads the name, skin material and item tree from the XML, and the theme and figure type
        /// when it has them. Items unknown to the item storage are left out with their subtrees,
        /// which makes the outfit invalid.
        /// </summary>
        public void ReloadOutfitData()
        {
            XmlElement root = XmlAsset.XmlText.GetXmlDocument().DocumentElement;
            Name = root.GetAttribute("name");
            if (root.HasAttribute("theme"))
                Theme = root.GetAttribute("theme");
            if (root.HasAttribute("type"))
                FigureType = Utils.TryParseEnum<AvatarType>(root.GetAttribute("type"));
            int.TryParse(root.GetAttribute("skinMaterial"), NumberStyles.Integer, CultureInfo.InvariantCulture, out int skinMat);
            OutfitSkinMat = skinMat;

            _missingItems = false;
            UnsupportedOutfit = false;
            XmlElement rootItem = root["Item"];
            OutfitItemTree = rootItem != null ? ReadItemNode(rootItem) : null;
        }

        private Node<OutfitItemInfo> ReadItemNode(XmlElement itemNode)
        {
            ItemDraft draft = ItemStorage.GetDraft(itemNode.GetAttribute("itemID"));
            if (draft == null)
            {
                _missingItems = true;
                return null;
            }
            UnsupportedOutfit |= !draft.Supported;

            // subSlotID is written only for fields other than 0.
            int.TryParse(itemNode.GetAttribute("subSlotID"), NumberStyles.Integer, CultureInfo.InvariantCulture, out int fieldID);
            var node = new Node<OutfitItemInfo>(new OutfitItemInfo { ItemDraft = draft, FieldID = fieldID });
            foreach (XmlElement childItem in itemNode.SelectNodes("Item"))
            {
                var child = ReadItemNode(childItem);
                if (child != null)
                    node.Add(child);
            }
            return node;
        }

        /// <summary>
        /// Valid when every item is known, the root item is a torso (it hangs on the figure's
        /// torso field) and the essential item types are all there. Invalid outfits are deleted.
        /// </summary>
        public bool IsValid()
        {
            return !_missingItems && OutfitItemTree != null &&
                   OutfitItemTree.Value.ItemDraft.itemType == BaseItem.ItemType.Torso &&
                   Avatar.EssentialItemTypes.All(type => GetItemDrafts().Any(d => d.itemType == type));
        }

        /// <summary>
        /// Marks the outfit as not loaded, so the next schedule goes through its items again; the
        /// items themselves stay loaded, since other outfits share them.
        /// </summary>
        public void Reset()
        {
            EntityStatus = EntityStatus.Init;
        }

        public IEnumerable<ItemDraft> GetItemDrafts()
        {
            return OutfitItemTree == null ? Enumerable.Empty<ItemDraft>() : OutfitItemTree.SelfAndDescendants.Values().Select(info => info.ItemDraft);
        }

        /// <summary>
        /// The outfit XML with a Pose element added to its root: the pose's name, the expression
        /// and the frame of the expression the figure shows.
        /// </summary>
        public string AugmentOutfitXmlWithPoseData(AvatarPoseGenerator.AvatarPose pose, string expression, int frame)
        {
            XmlDocument document = XmlAsset.XmlText.GetXmlDocument();
            XmlElement poseNode = document.CreateElement("Pose");
            poseNode.SetAttribute("name", pose.ToString());
            poseNode.SetAttribute("expression", expression);
            poseNode.SetAttribute("frame", frame.ToString(CultureInfo.InvariantCulture));
            document.DocumentElement.AppendChild(poseNode);
            return document.OuterXml;
        }

        /// <summary>
        /// Makes the thumbnail asset from ImagePath when there is none yet, or always with force;
        /// the caller schedules it.
        /// </summary>
        public override void CreateThumbnail(bool force = false)
        {
            if (force || Thumbnail == null)
                Thumbnail = MakeThumbnail();
        }

        /// <summary>
        /// An outfit that includes its thumbnail loads it with its items, as an item draft does.
        /// </summary>
        protected override void PopulateBaseEntities()
        {
            var entities = GetItemDrafts().Distinct().ToList<Entity>();
            if (IncludeThumbnail)
            {
                CreateThumbnail();
                entities.Add(Thumbnail);
            }
            baseEntities = entities.ToArray();
        }

        protected override void ReadRecipe()
        {
        }

        protected override void PopulateDataEntities()
        {
            dataEntities = new Entity[0];
        }

        public override float Progress()
        {
            return RequestOperator.GetNormalizedEntityProgress(baseEntities);
        }
    }
}
