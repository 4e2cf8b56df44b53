/*
 * Extensions for loaders that read required parts of a file: a missing node or attribute becomes a
 * FormatException naming it, instead of a null the caller must check.
 */
using System;
using System.Xml;

namespace LEGO.DBILib.Internal
{
    internal static class XmlExtensions
    {
        /// <summary>
        /// Like SelectSingleNode, but a missing node is an error in the file.
        /// </summary>
        internal static XmlNode SelectRequiredNode(this XmlNode node, string xpath)
        {
            XmlNode result = node.SelectSingleNode(xpath);
            if (result == null)
                throw new FormatException(String.Format("Required element {0} is missing in {1}", xpath, node.Name));
            return result;
        }

        internal static XmlAttribute SelectRequiredAttribute(this XmlAttributeCollection attributes, string name)
        {
            // A node without attributes has a null collection; this counts as the attribute
            // missing, not as a null reference.
            XmlAttribute result = attributes == null ? null : attributes[name];
            if (result == null)
                throw new FormatException(String.Format("Required attribute {0} is missing", name));
            return result;
        }
    }
}
