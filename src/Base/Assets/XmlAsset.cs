/*
 * Holds XML as text and returns it as UTF-8 bytes for posting. The text is either given at
 * construction or downloaded through a UnityWebRequest whose HTTP method comes from
 * Args.operationType. A successful download strips a leading UTF-8 byte order mark before the text
 * is stored.
 */
using UnityEngine;
using UnityEngine.Networking;
using System.Collections.Generic;
using System;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace LEGO.Base.Assets
{

	/// <summary>
	/// 
	/// A simple implementation of an BaseAsset, Loads Xml from a given url
	/// 		
	/// </summary>
    public sealed class XmlAsset : Asset
    {


        public XmlAsset(AssetArgs args) : base(args)
        {
            
        }

        public XmlAsset(AssetArgs args, string xmlText) : base(args)
        {
            // Given text marks the asset Complete at once, so no request is needed. A null text
            // leaves the status at Init and clears Args.
            if (xmlText != null)
            {
                XmlText = xmlText;
                EntityStatus = EntityStatus.Complete;
            }
            else
            {
                Args = null;
            }
        }

        public string XmlText { get; set; }

        public override void CreateRequest(string url)
        {
            WebRequest = new UnityWebRequest(url, Args.operationType.ToString());
            WebRequest.downloadHandler = new DownloadHandlerBuffer();
        }

	    public override bool OnFinishedSuccessful()
	    {

		    try
		    {

			    // A null data buffer makes GetString throw, and the catch turns that into a
			    // recorded error and false.
			    var text = Encoding.UTF8.GetString(WebRequest.downloadHandler.data);

                if (string.IsNullOrEmpty(text))
                {
                    if (Tracking != null)
                    {
                        Tracking.RecordWrongAssetError(GetType(), Args);
                    }

                    return false;
                }
                

                // hack for UTF8 files who still have bom on it, causing error on document.Load
                var utf8_bom = Encoding.UTF8.GetString(Encoding.UTF8.GetPreamble());
				// The UTF-8 preamble decodes to the single character U+FEFF, so one leading
				// character is removed when it is present.
				if (text.StartsWith(utf8_bom, StringComparison.Ordinal))
				{
				    text = text.Remove(0, utf8_bom.Length);
				}

                XmlText = text;

			    return true;

		    }
		    catch
		    {

			    if (Tracking != null)
			    {
				    Tracking.RecordWrongAssetError(GetType(),Args);
			    }


		    }

		    return false;

	    }

		public override byte[] GetPostData()
	    {
		    var enc = new UTF8Encoding();

		    return XmlText != null ? enc.GetBytes(XmlText) : null;
	    }

        public override void UnloadResources()
        {
            XmlText = null;
            // Resetting to Init lets the asset be processed again after its text is dropped.
            EntityStatus = EntityStatus.Init;
        }
    }
}
