/*
 * Names a behavior and keeps its XML attributes, both set only within this assembly.
 */
using System.Xml;

namespace LEGO.DBILib
{
    public class Behavior
    {
        public Behavior() { }

        public string Name { get; internal set; }

        public XmlAttributeCollection Attributes { get; internal set; }
    }
}
