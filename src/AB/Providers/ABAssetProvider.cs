/*
 * Builds the XML request bodies and LXFML metadata shared by the concrete providers, and declares
 * the asset accessors they must supply. The static factory picks the web or offline subclass from
 * the load method. Each request builder writes through a writer over an in-memory stream, closes
 * the writer, rewinds the stream and reads the whole stream back as the returned string.
 */
using System;
using System.IO;
using System.Xml;
using LEGO.AB.Model;
using LEGO.Base;
using LEGO.Base.Assets;
using UnityEngine;

namespace LEGO.AB.Providers
{
	public abstract class ABAssetProvider : AssetProvider
	{
		protected ABAssetProvider(LoadMethod loadMethod, WebBackend env) : base(loadMethod, env) { }

		public static ABAssetProvider MakeInstance(LoadMethod loadMethod, WebBackend environment, ICacheManifest manifest = null)
		{
			// Only LoadMethod.WEB gets the web provider with the environment and manifest; every
			// other load method gets the offline provider, which receives neither.
			return loadMethod == LoadMethod.WEB ? (ABAssetProvider)new ABWebAssetProvider(environment, manifest) : new ABOfflineAssetProvider(loadMethod);
		}

		public abstract Asset ConfigurationAsset(string configXml = null);
		public abstract Asset ConnectomeAsset(string connectomeXml = null);
		public abstract Asset PublicItemListAsset(string itemListXml = null);
		public abstract Asset UserOutfitsAsset { get; }
		public abstract Asset CurrentOutfitForUserAsset { get; }
		public abstract Asset UploadOutfitAsset(OutfitDraft outfit, bool setActive, string updateID = null);
		public abstract Asset DeleteOutfitAsset(string outfitId);
		public abstract Asset SetOutfitAsset(string id);
		public abstract Asset ThumbnailAsset(string url);
		public abstract Asset ItemBundleAsset(string guid, string url);
		public abstract Asset ShareAvatarAsset(string shareOutfitXml);
		/// <summary>
		/// Re-declares the base BundleAsset as abstract, so each subclass must implement it.
		/// </summary>
		public abstract override Asset BundleAsset<T>(Tuple<string, string> description);

		protected string GenerateAddOutfitRequest(OutfitDraft outfit, bool setActive, string updateID)
		{
			var memoryStream = new MemoryStream();
			var xmlWriter = Utils.CreateXmlWriter(memoryStream);
			xmlWriter.WriteStartElement("AddOutfitRequest", "http://schemas.datacontract.org/2004/07/LEGO.AvatarInventory.Service.Version2.Models.Requests");
			xmlWriter.WriteAttributeString("xmlns", "i", null, "http://www.w3.org/2001/XMLSchema-instance");
			xmlWriter.WriteStartElement("Experience");
			xmlWriter.WriteValue("LEGO Life Avatar Builder");
			xmlWriter.WriteEndElement();
			xmlWriter.WriteStartElement("Items");
			// The outfit's item XML and LXFML are written as CDATA, so they are carried as text
			// inside the request rather than as child elements.
			xmlWriter.WriteCData(outfit.XmlAsset.XmlText);
			xmlWriter.WriteEndElement();
			xmlWriter.WriteStartElement("Lxfml");
			xmlWriter.WriteCData(outfit.OutfitLxfml);
			xmlWriter.WriteEndElement();

			// A null updateID leaves the OutfitId element out entirely.
			if (updateID != null)
			{
				xmlWriter.WriteStartElement("OutfitId");
				xmlWriter.WriteValue(updateID);
				xmlWriter.WriteEndElement();
			}

			xmlWriter.WriteStartElement("SetActive");
			// bool.ToString gives "True" or "False", so it is lowercased to "true" or "false".
			xmlWriter.WriteValue(setActive.ToString().ToLower());
			xmlWriter.WriteEndElement();
			xmlWriter.WriteEndElement();
			// Closing flushes buffered output into the stream, so it must come before the stream
			// is rewound and read.
			xmlWriter.Close();
			// Rewinds to the start because writing left the position at the end, and ReadToEnd
			// would return nothing.
			memoryStream.Position = 0L;
			return new StreamReader(memoryStream).ReadToEnd();
		}

		protected string GenerateSetOutfitRequest(string id)
		{
			var memoryStream = new MemoryStream();
			var xmlWriter = Utils.CreateXmlWriter(memoryStream);
			xmlWriter.WriteStartElement("SetActiveOutfitRequest", "http://schemas.datacontract.org/2004/07/LEGO.AvatarInventory.Service.Version2.Models.Requests");
			xmlWriter.WriteAttributeString("xmlns", "i", null, "http://www.w3.org/2001/XMLSchema-instance");
			xmlWriter.WriteStartElement("OutfitId");
			// The outfit id is sent lowercased, so "ABC-1" goes out as "abc-1".
			xmlWriter.WriteValue(id.ToLower());
			xmlWriter.WriteEndElement();
			xmlWriter.WriteEndElement();
			xmlWriter.Close();
			memoryStream.Position = 0L;
			return new StreamReader(memoryStream).ReadToEnd();
		}

		protected string GenerateShareAvatarRequest(string outfitXml, string culture)
		{
			var xmlDocument = outfitXml.GetXmlDocument();
			// The XmlNodeList indexer yields null when no AABB element exists. In that case the
			// input string is used unchanged.
			var xmlNode = xmlDocument.GetElementsByTagName("AABB")[0];
			if (xmlNode != null)
			{
				// Only the first AABB element is removed. The outfit XML is then re-serialized
				// from the edited document.
				xmlNode.ParentNode.RemoveChild(xmlNode);
				outfitXml = xmlDocument.InnerXml;
			}

			var memoryStream = new MemoryStream();
			var xmlWriter = Utils.CreateXmlWriter(memoryStream);
			xmlWriter.WriteStartElement("ShareOutfitRequest", "http://schemas.datacontract.org/2004/07/LEGO.AvatarInventory.Service.Version3.Models.Requests");
			xmlWriter.WriteAttributeString("xmlns", "i", null, "http://www.w3.org/2001/XMLSchema-instance");
			xmlWriter.WriteStartElement("Culture");
			xmlWriter.WriteValue(culture);
			xmlWriter.WriteEndElement();
			xmlWriter.WriteStartElement("OutfitXml");
			xmlWriter.WriteCData(outfitXml);
			xmlWriter.WriteEndElement();
			xmlWriter.WriteEndElement();
			xmlWriter.Close();
			memoryStream.Position = 0L;
			return new StreamReader(memoryStream).ReadToEnd();
		}

		/// <summary>
		/// Adds attributes to an element the caller has already opened. That element must have no
		/// content written yet, and the caller must close it afterwards. The format version is
		/// fixed at 5.0, while the Application element carries the given version's major and minor
		/// numbers, so 2.3 gives "2" and "3".
		/// </summary>
		public static void WriteLxfmlMeta(XmlWriter xmlWriter, Version version, string name)
		{
			xmlWriter.WriteAttributeString("versionMajor", "5");
			xmlWriter.WriteAttributeString("versionMinor", "0");
			xmlWriter.WriteAttributeString("name", name);
			xmlWriter.WriteStartElement("Meta");
			xmlWriter.WriteStartElement("Application");
			xmlWriter.WriteAttributeString("name", "LEGO Avatar Builder");
			xmlWriter.WriteAttributeString("versionMajor", version.Major.ToString());
			xmlWriter.WriteAttributeString("versionMinor", version.Minor.ToString());
			xmlWriter.WriteEndElement();
			xmlWriter.WriteEndElement();
		}
	}
}
