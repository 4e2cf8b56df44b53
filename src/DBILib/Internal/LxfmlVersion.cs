using System;
using System.Xml;

namespace LEGO.DBILib.Internal
{
    /// <summary>
    /// The format version that the root element states in versionMajor and versionMinor.
    /// </summary>
    internal class LxfmlVersion
    {
        internal LxfmlVersion(XmlNode lxfmlNode)
        {
            Major = Convert.ToInt32(lxfmlNode.Attributes.SelectRequiredAttribute("versionMajor").Value);
            Minor = Convert.ToInt32(lxfmlNode.Attributes.SelectRequiredAttribute("versionMinor").Value);
        }

        internal int Major { get; }

        internal int Minor { get; }
    }
}
