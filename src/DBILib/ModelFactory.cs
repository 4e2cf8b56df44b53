using System.IO;
using System.Xml;
using LEGO.DBILib.Internal;
using LEGO.DBILib.Internal.Loader;

namespace LEGO.DBILib
{
    /// <summary>
    /// Reads a model file: its bricks, parts and bones, without building steps.
    /// </summary>
    public static class ModelFactory
    {
        public static Model Create(Stream stream)
        {
            XmlNode lxfml = ReadLxfmlNode(stream);
            return LoaderFactory.Create(lxfml).CreateModel(lxfml);
        }

        internal static XmlNode ReadLxfmlNode(Stream stream)
        {
            var document = new XmlDocument();
            document.Load(stream);
            return document.SelectRequiredNode("LXFML");
        }
    }
}
