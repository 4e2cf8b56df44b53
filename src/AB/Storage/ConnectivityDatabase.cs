/*
 * Parses a connectome XML asset into static tables and uses them to attach connection points to
 * item parts. PopulateConnectome fills partConnections from FieldConnectome, keyed by part design
 * ID, and fills two item-name maps from ItemConnectome. CreateFieldsForItem then walks an item's
 * bricks and parts, and for each part whose GameObject name matches a design ID it adds child
 * GameObjects carrying ConnectionField components. GetItemConnectionXML resolves an item name to
 * stored transformation XML. Both lookups return nothing until PopulateConnectome has run, and all
 * three tables are shared for the whole process.
 */
using System.Collections.Generic;
using System.Xml;
using System.Globalization;
using UnityEngine;
using LEGO.AB.Model;
using LEGO.Base;
using LEGO.Base.Assets;

namespace LEGO.AB.Storage
{
    public static class ConnectivityDatabase
    {
        /// <summary>
        /// Describes one connection point on a part: the item type it accepts, an ID that for
        /// HandAccessory selects the hand side, a local position, two angles and a distance.
        /// </summary>
        public struct ConnectionInfo
        {
            public BaseItem.ItemType itemType;
            public int ID;
            public Vector3 localPosition;
            public float XZ;
            public float XY;
            public float dist;
        }
        

        /// <summary>
        /// Keyed by part design ID, which CreateFieldsForItem compares with each part's GameObject
        /// name.
        /// </summary>
        public static readonly Dictionary<string, List<ConnectionInfo>> partConnections;

        //Map from item instance name to "clone aspect" instance name and values
        private static readonly Dictionary<string, string> itemTransformationLookup;
        /// <summary>
        /// Keyed by the lowercased item name of an item that has its own Transformation elements,
        /// with that Item element's full OuterXml as the value.
        /// </summary>
        private static readonly Dictionary<string, string> itemTransformationValues;

        static ConnectivityDatabase()
        {
            partConnections = new Dictionary<string, List<ConnectionInfo>>();
            itemTransformationLookup = new Dictionary<string, string>();
            itemTransformationValues = new Dictionary<string, string>();
        }

        /// <summary>
        /// The torso connection is built in code rather than read from XML. It uses dist 5 instead
        /// of the XML default of 3.5.
        /// </summary>
        public static ConnectionInfo TorsoInfo()
        {
            ConnectionInfo info = new ConnectionInfo();
            info.itemType = BaseItem.ItemType.Torso;
            info.ID = 0;
            info.localPosition = new Vector3(0, -0.6f, 0);
            info.XZ = 180.0f;
            info.XY = 0.0f;
            info.dist = 5.0f;
            return info;
        }


        /// <summary>
        /// The asset must be an XmlAsset whose text contains a Connectome root with both
        /// FieldConnectome and ItemConnectome children, because each is dereferenced directly.
        /// </summary>
        public static void PopulateConnectome( Asset connectomeAsset )
        {
            XmlDocument doc = (connectomeAsset as XmlAsset).XmlText.GetXmlDocument();

            XmlNode connectome = doc.SelectSingleNode("Connectome");

            XmlNode fieldConnectome = connectome.SelectSingleNode("FieldConnectome");
            XmlNodeList lptFields = fieldConnectome.SelectNodes("Part");

            foreach (XmlNode lpt in lptFields)
            {
                string designID = lpt.Attributes["designID"].Value;
                XmlNodeList connections = lpt.SelectNodes("Connection");
             
                // A repeated designID replaces the earlier list rather than appending to it.
                partConnections[designID] = new List<ConnectionInfo>();
                foreach (XmlNode connection in connections)
                {
                    // int.Parse follows the current culture's number format; float.Parse uses the invariant culture.
                    int ID = int.Parse(connection.Attributes["ID"].Value);
                    BaseItem.ItemType type = LEGO.Base.Utils.TryParseEnum<BaseItem.ItemType>(connection.SelectSingleNode("Type").InnerText);
                    XmlNode position = connection.SelectSingleNode("Position");
                    Vector3 localPosition = LEGO.Base.Utils.ReadVector3(position.Attributes["UI"].Value);
                    // These defaults apply when the Position element lacks the matching attribute.
                    float xz = 180f;
                    float xy = 0f;
                    float dist = 3.5f;


                    XmlAttribute xyAttr = position.Attributes["XY"];
                    XmlAttribute xzAttr = position.Attributes["XZ"];
                    XmlAttribute distAttr = position.Attributes["dist"];

                    if (xyAttr != null)
                    {
                        xy = float.Parse(xyAttr.Value, CultureInfo.InvariantCulture);
                    }
                    
                    if (xzAttr != null)
                    {
                        // XZ read from XML is offset by 180 to match the default. For example,
                        // XZ="90" stores 270, and no attribute stores 180.
                        xz = float.Parse(xzAttr.Value, CultureInfo.InvariantCulture) + 180f;
                    }

                    if (distAttr != null)
                    {
                        dist = float.Parse(distAttr.Value, CultureInfo.InvariantCulture);
                    }

                    partConnections[designID].Add (new ConnectionInfo{ ID = ID, itemType = type, localPosition = localPosition, XY = xy, XZ = xz, dist = dist });

                }
                
            }

            XmlNode itemConnectome = connectome.SelectSingleNode("ItemConnectome");
            XmlNodeList itemConnections = itemConnectome.SelectNodes("Item");
            foreach (XmlNode itemTransform in itemConnections)
            {
                // Names are lowercased before storing, so GetItemConnectionXML matches only
                // lowercase item names.
                string cloneItemInstanceName = itemTransform.Attributes["name"].Value.ToLowerInvariant();

                XmlNodeList transformations = itemTransform.SelectNodes("Transformation");
                // An item with its own Transformation elements maps to itself and stores its XML.
                // Any other item maps to its CloneTransformation target, which must then be
                // present.
                if (transformations != null && transformations.Count > 0) {
                    itemTransformationValues[cloneItemInstanceName] = itemTransform.OuterXml;
                    itemTransformationLookup[cloneItemInstanceName] = cloneItemInstanceName;
                }else{
                    // For example, an item "HelmetB" with target="HelmetA" stores "helmetb" →
                    // "helmeta" and no XML of its own.
                    itemTransformationLookup[cloneItemInstanceName] = itemTransform.SelectSingleNode("CloneTransformation").Attributes["target"].Value.ToLowerInvariant();
                }
            }
        }

        /// <summary>
        /// Follows exactly one hop through the lookup. For example, "helmetb" resolves to "helmeta"
        /// and returns the XML stored under "helmeta". Unknown names return an empty string.
        /// </summary>
        public static string GetItemConnectionXML( string itemName ){
            if( itemTransformationLookup.ContainsKey( itemName ) ){
                return itemTransformationValues[itemTransformationLookup[itemName]];
            }

            return string.Empty;
        }
        
        /// <summary>
        /// Parts are matched by their GameObject name against design IDs loaded by
        /// PopulateConnectome. Parts without an entry get no fields.
        /// </summary>
        public static void CreateFieldsForItem(BaseItem item)
        {
            foreach (ItemBrick brick in item.bricks)
            {
                foreach (ItemPart part in brick.parts)
                {
                    if(partConnections.ContainsKey(part.gameObject.name))
                    {
                        List<ConnectionInfo> connections = partConnections[part.gameObject.name];
                        // The hand side is computed once per part, and only when its first
                        // HandAccessory connection is seen.
                        int handSide = -1;
                        for (int i = 0; i < connections.Count; i++)
                        {
                            ConnectionInfo connection = connections[i];
                            if(connection.itemType == BaseItem.ItemType.HandAccessory)
                            {
                                if(handSide < 0)
                                {
                                    //world space to local
                                    handSide = item.transform.InverseTransformPoint(part.transform.position).x > 0 ? 0 : 1;
                                }
                                // A part whose position in the item's local space has x greater
                                // than 0 gets side 0, otherwise side 1. For example, local x = 0.4
                                // keeps only the HandAccessory connection with ID 0, while
                                // connections of other types are always created.
                                if(handSide != connection.ID)
                                {
                                    continue;
                                }
                            }

                            // Each connection gets its own child node at the part's origin with
                            // zero rotation. The offsets stay in the ConnectionField's Info.
                            GameObject connectionNode = new GameObject();
                            connectionNode.transform.parent = part.gameObject.transform;
                            connectionNode.transform.localPosition = Vector3.zero;
                            connectionNode.transform.localEulerAngles = Vector3.zero;

                            var connectionField = connectionNode.AddComponent<ConnectionField>();
                            connectionField.Info = connection;
                            // Node names combine type and ID, so a Torso connection with ID 0 is
                            // named "Torso_CN_0".
                            connectionNode.name = connection.itemType.ToString() + "_CN_" + connection.ID;
                            part.childFields.Add(connectionField);


                        }
                    }
                }
            }
        }
        
    }
}
