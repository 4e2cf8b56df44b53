/*
 * Wraps an XML string and reads values by XPath relative to the document's last top-level node,
 * converting them to float, int, Vector3, string or string array. A missing node reads as empty
 * text, which the number getters turn into a warning and 0.
 */
using System.Globalization;
using System.Xml;
using UnityEngine;

namespace LEGO.Base {
    public class Preferences {
        XmlDocument prefsDoc;

        public Preferences(string xml) {
            prefsDoc = xml.GetXmlDocument();
        }

        /// <summary>
        /// Missing or unparsable values log a warning and return 0; parsing uses the invariant
        /// culture's number format.
        /// </summary>
        public float GetPrefAsFloat(string prefPath) {
            float result = 0f;
            if (float.TryParse(GetPrefAsString(prefPath), NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out result)) {
                return result;
            }
            DisplayPrefWarning(prefPath);
            return 0f;
        }

        public int GetPrefAsInt(string prefPath) {
            int result = 0;
            // Unlike the float getter, this uses the current culture and integer style, so text
            // such as "2.5" fails and yields 0.
            if (int.TryParse(GetPrefAsString(prefPath), out result)) {
                return result;
            }
            DisplayPrefWarning(prefPath);
            return 0;
        }

        public Vector3 GetPrefAsVector3(string prefPath) {
            return Utils.ReadVector3(GetPrefAsString(prefPath));
        }

        public string GetPrefAsString(string prefPath) {
            // prefPath is evaluated relative to the last top-level node, and only the first
            // matching node is read.
            var theNode = prefsDoc.LastChild.SelectSingleNode(prefPath);      // 'LastChild' is to skip header
            if (theNode != null) {
                return theNode.InnerText;
            }
            return string.Empty;
        }

        public string[] GetPrefAsStringArr(string prefPath) {
            var theNode = prefsDoc.LastChild.SelectSingleNode(prefPath);      // 'LastChild' is to skip header
            if (theNode != null) {
                // Splits on commas without trimming, so "a, b" gives "a" and " b"; a missing node
                // returns null rather than an empty array.
                return theNode.InnerText.Split(',');
            }
            return null;
        }

        void DisplayPrefWarning(string val) {
            LEGOLogger.LogWarning("Couldn't find pref at '{0}'", val);
        }
    }
}
