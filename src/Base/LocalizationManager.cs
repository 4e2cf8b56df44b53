using System.Xml;
using UnityEngine;

namespace LEGO.Base
{
    /// <summary>
    /// An app's texts for one locale, from the XML resource `APPNAME/Localization/LOCALE` (en-US
    /// when the locale has none); a text is found by its path below the root element, and a
    /// missing one reads as its path.
    /// </summary>
    public class LocalizationManager
    {
        const string DefaultLocale = "en-US";

        private readonly string _appName;
        private XmlDocument _texts;

        public LocalizationManager(string appName)
        {
            _appName = appName;
        }

        public void LoadLocalization(string locale)
        {
            TextAsset texts = Resources.Load<TextAsset>(_appName + "/Localization/" + locale)
                ?? Resources.Load<TextAsset>(_appName + "/Localization/" + DefaultLocale);
            _texts = texts != null ? texts.text.GetXmlDocument() : null;
            if (_texts == null)
                LEGOLogger.LogWarning("No texts for locale '{0}' of {1}", locale, _appName);
        }

        public string GetLocalizedString(string path)
        {
            XmlNode node = _texts?.DocumentElement?.SelectSingleNode(path);
            return node != null ? node.InnerText : path;
        }
    }
}
