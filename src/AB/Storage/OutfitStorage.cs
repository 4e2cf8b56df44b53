using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

using LEGO.AB.Model;
using LEGO.Base;
using LEGO.Base.Assets;

namespace LEGO.AB.Storage
{
    /// <summary>
    /// The user's outfits. The outfit list is XML with one Outfit element per outfit, at any depth:
    /// &lt;Outfit&gt;&lt;OutfitId&gt;…&lt;/OutfitId&gt;&lt;ImageUrl&gt;…&lt;/ImageUrl&gt;&lt;Created&gt;2020-01-31T12:00:00Z&lt;/Created&gt;
    /// &lt;IsCustom&gt;true&lt;/IsCustom&gt;&lt;Items&gt;outfit XML&lt;/Items&gt;&lt;/Outfit&gt;
    /// where the outfit XML (escaped or in CDATA) is what Avatar.GenerateOutfitXmlFromItemHierarchy
    /// writes, and IsCustom marks an outfit the user made. The user's current outfit, and the
    /// answer to an upload, carry its OutfitId (and ImageUrl) the same way.
    /// </summary>
    public static class OutfitStorage
    {
        private static readonly List<OutfitDraft> _outfits = new List<OutfitDraft>();

        /// <summary>
        /// The item list must be imported first, since each outfit reads its items from it.
        /// </summary>
        public static void ImportAvatarInventoryWardrobe(Asset outfitListAsset)
        {
            XmlDocument document = (outfitListAsset as XmlAsset).XmlText.GetXmlDocument();
            foreach (XmlElement node in document.GetElementsByTagName("Outfit"))
            {
                DateTime.TryParse(node["Created"]?.InnerText, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out DateTime created);
                _outfits.Add(new OutfitDraft(AvatarBuilder.Instance.Provider, node["OutfitId"]?.InnerText, null, AvatarType.Undefined, false, created,
                    node["Items"]?.InnerText, node["ImageUrl"]?.InnerText ?? string.Empty, Utils.ConvertStringToBool(node["IsCustom"]?.InnerText)) { IncludeThumbnail = true });
            }
        }

        /// <summary>
        /// The stored outfit whose id the answer names, ignoring case; null when it names none.
        /// </summary>
        public static OutfitDraft LoadLoggedUserOutfit(Asset userOutfitAsset)
        {
            string xml = (userOutfitAsset as XmlAsset).XmlText;
            string id = string.IsNullOrEmpty(xml) ? null : FirstText(xml.GetXmlDocument(), "OutfitId");
            return id == null ? null : _outfits.FirstOrDefault(o => string.Equals(o.GUID, id, StringComparison.OrdinalIgnoreCase));
        }

        public static OutfitDraft GetFirstValidOutfit()
        {
            return _outfits.FirstOrDefault(o => o.IsValid());
        }

        public static OutfitDraft GetRandomOutfitFromStorage()
        {
            return Utils.RandomFromList(_outfits.Where(o => o.IsValid()).ToList());
        }

        /// <summary>
        /// Universal gives every outfit.
        /// </summary>
        public static List<OutfitDraft> GetAllTypedOutfits(AvatarType figureType)
        {
            return _outfits.Where(o => figureType == AvatarType.Universal || o.FigureType == figureType).ToList();
        }

        /// <summary>
        /// A new custom outfit, not stored: a random supported torso holding random legs and a
        /// random head, which holds a random head accessory, all on field 0; a random theme of the
        /// figure type, and the skin material of a random stored outfit of that type (0 without).
        /// </summary>
        public static OutfitDraft GenerateNewRandomOutfit(AvatarType figureType)
        {
            XElement Item(BaseItem.ItemType slot, params XElement[] children) =>
                new XElement("Item", new XAttribute("slot", slot),
                    new XAttribute("itemID", Utils.RandomFromList(ItemStorage.GetAllDraftsWithType(slot, figureType, false)).GUID), children);

            var skins = GetAllTypedOutfits(figureType).Select(o => o.OutfitSkinMat).ToList();
            string theme = Utils.RandomFromList(AvatarBuilder.Themes[figureType]);
            var outfitXml = new XElement("OutfitDraft",
                new XAttribute("name", "Custom" + figureType), new XAttribute("theme", theme), new XAttribute("type", figureType),
                new XAttribute("skinMaterial", skins.Count > 0 ? Utils.RandomFromList(skins) : 0),
                Item(BaseItem.ItemType.Torso, Item(BaseItem.ItemType.Legs), Item(BaseItem.ItemType.Head, Item(BaseItem.ItemType.HeadAccessory))));

            return new OutfitDraft(AvatarBuilder.Instance.Provider, Guid.NewGuid().ToString(), theme, figureType, false, DateTime.Now,
                outfitXml.ToString(), string.Empty, true);
        }

        public static void AddOutfit(OutfitDraft outfit)
        {
            _outfits.Add(outfit);
        }

        public static void RemoveOutfit(OutfitDraft outfit)
        {
            _outfits.Remove(outfit);
        }

        /// <summary>
        /// The invalid outfits, which are deleted from the user's inventory.
        /// </summary>
        public static List<OutfitDraft> GetAllMarkedForDeleteOutfits()
        {
            return _outfits.Where(o => !o.IsValid()).ToList();
        }

        public static void PurgeInvalidOutfits(IEnumerable<OutfitDraft> outfits)
        {
            foreach (var outfit in outfits)
                _outfits.Remove(outfit);
        }

        public static void ReadNewOutfitResponse(Asset uploadOutfitAsset, out string guid, out string imagePath)
        {
            XmlDocument document = (uploadOutfitAsset as XmlAsset).XmlText.GetXmlDocument();
            guid = FirstText(document, "OutfitId");
            imagePath = FirstText(document, "ImageUrl");
        }

        public static void ClearStorage()
        {
            _outfits.Clear();
        }

        private static string FirstText(XmlDocument document, string elementName)
        {
            return document.GetElementsByTagName(elementName).Cast<XmlNode>().FirstOrDefault()?.InnerText;
        }
    }
}
