using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;

using LEGO.AB.Model;
using LEGO.Base;
using LEGO.Base.Assets;

namespace LEGO.AB.Storage
{
    /// <summary>
    /// The item catalogue: one draft per item of the item list, by item id. The item list is XML
    /// with one Item element per item, at any depth:
    /// &lt;Item id="…" name="…" type="Torso" figureType="Minifigure" externalIP="false"
    /// timeStamp="2020-01-31T12:00:00Z" url="…" thumbnail="…"/&gt;
    /// type names a BaseItem.ItemType and figureType an AvatarType (Universal fits every figure);
    /// url locates the item's bundle and thumbnail its image. An item without a url has no bundle
    /// for this platform and is unsupported.
    /// </summary>
    public static class ItemStorage
    {
        private static readonly Dictionary<string, ItemDraft> _drafts = new Dictionary<string, ItemDraft>();

        /// <summary>
        /// The connectome must be populated first, since each draft takes its field
        /// transformations from it by its lowercased name. Head items get a FaceItemDraft, for
        /// their facial expressions. An id imported again is replaced.
        /// </summary>
        public static void ImportInfoList(Asset itemListAsset)
        {
            XmlDocument document = (itemListAsset as XmlAsset).XmlText.GetXmlDocument();
            foreach (XmlElement node in document.GetElementsByTagName("Item"))
            {
                string id = node.GetAttribute("id");
                var itemType = Utils.TryParseEnum<BaseItem.ItemType>(node.GetAttribute("type"));
                var figureType = Utils.TryParseEnum<AvatarType>(node.GetAttribute("figureType"));
                bool externalIP = Utils.ConvertStringToBool(node.GetAttribute("externalIP"));
                DateTime.TryParse(node.GetAttribute("timeStamp"), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out DateTime timeStamp);
                string url = node.GetAttribute("url");
                string thumbnail = node.GetAttribute("thumbnail");

                ItemDraft draft = itemType == BaseItem.ItemType.Head
                    ? new FaceItemDraft(id, itemType, figureType, externalIP, timeStamp, url, thumbnail)
                    : new ItemDraft(id, itemType, figureType, externalIP, timeStamp, url, thumbnail);
                draft.itemName = node.GetAttribute("name").ToLowerInvariant();
                draft.Supported = !string.IsNullOrEmpty(url);
                draft.ImportConnectomeInfo();
                _drafts[id] = draft;
            }
        }

        /// <summary>
        /// Null for an unknown id.
        /// </summary>
        public static ItemDraft GetDraft(string id)
        {
            return id != null && _drafts.TryGetValue(id, out ItemDraft draft) ? draft : null;
        }

        /// <summary>
        /// The drafts of one item type that fit the figure type, in list order; unsupported ones
        /// only with includeUnsupported.
        /// </summary>
        public static List<ItemDraft> GetAllDraftsWithType(BaseItem.ItemType itemType, AvatarType figureType, bool includeUnsupported)
        {
            return _drafts.Values.Where(d => d.itemType == itemType &&
                                             (d.FigureType == figureType || d.FigureType == AvatarType.Universal) &&
                                             (includeUnsupported || d.Supported)).ToList();
        }

        public static int GetCountForDraftType(BaseItem.ItemType itemType)
        {
            return _drafts.Values.Count(d => d.itemType == itemType);
        }

        /// <summary>
        /// Unloads every draft's bundles and thumbnail; the drafts stay in the catalogue.
        /// </summary>
        public static void CompleteUnloadAllItems()
        {
            foreach (var draft in _drafts.Values)
                draft.UnloadResources();
        }

        public static void ClearItemMap()
        {
            _drafts.Clear();
        }
    }
}
