/*
 * Picks a loader from the version on the lxfml node: major version 5 gets Lxfml5Loader, and any
 * other major version throws VersionException.
 */
using System.Xml;

namespace LEGO.DBILib.Internal.Loader
{
    internal class LoaderFactory
    {
        public static ILoader Create(XmlNode lxfmlNode)
        {
            LxfmlVersion version = new LxfmlVersion(lxfmlNode);
            if (version.Major == 5)
            {
                return new Lxfml5Loader();
            }
            throw new VersionException(version.Major, version.Minor);
        }
    }
}
