using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;

using LEGO.Base;

namespace LEGO.AB
{
    /// <summary>
    /// Reads LXFML 5.x into an Lxfml: Bricks/Brick/Part/Bone, and the groups of
    /// GroupSystems/BrickGroupSystem/Group. Minor 5 writes design ids as "id;revision", earlier
    /// minors the bare id. Materials are "colour:shader" tokens or bare colour ids, decorations
    /// "id:surface" tokens or bare ids. A bone's pose is a "transformation" of twelve numbers (three
    /// rotation rows, then the translation) or a "position" and a "rotation" quaternion (x,y,z,w);
    /// it is turned from the file's right-handed system into the engine's by mirroring along X, the
    /// inverse of ItemPart.GetBoneTransformationString.
    /// </summary>
    public static class LxfmlReader
    {
        /// <summary>
        /// Returns false when the document has no LXFML root, when checkVersion is set and the
        /// major version is not 5, or when a number or a brick reference does not read; lxfml may
        /// then be partly filled. Groups are read only with readGroups.
        /// </summary>
        public static bool ReadLxfml(XmlDocument document, ref Lxfml lxfml, bool readGroups, bool checkVersion = true)
        {
            XmlNode root = document.SelectSingleNode("LXFML");
            if (root == null || (checkVersion && Attribute(root, "versionMajor") != "5"))
                return false;

            try
            {
                // A group names bricks; the item code wants the refIDs of their parts.
                var partRefsOfBrick = new Dictionary<string, int[]>();
                var bricks = new List<Lxfml.Brick>();
                foreach (XmlNode brickNode in root.SelectNodes("Bricks/Brick"))
                {
                    var brick = new Lxfml.Brick
                    {
                        designId = ReadDesignId(brickNode),
                        parts = brickNode.SelectNodes("Part").Cast<XmlNode>().Select(ReadPart).ToArray()
                    };
                    bricks.Add(brick);
                    partRefsOfBrick[Attribute(brickNode, "refID") ?? string.Empty] = brick.parts.Select(p => p.refId).ToArray();
                }
                lxfml.bricks = bricks.ToArray();

                if (readGroups)
                {
                    var groupNodes = root.SelectNodes("GroupSystems/BrickGroupSystem/Group").Cast<XmlNode>().ToList();
                    lxfml.groups = groupNodes.Count == 0 ? null : groupNodes.Select(g => new Lxfml.BrickGroup
                    {
                        partRefs = Tokens(Attribute(g, "brickRefs")).SelectMany(brickRef => partRefsOfBrick[brickRef]).ToArray()
                    }).ToArray();
                }
                return true;
            }
            catch (Exception e) when (e is FormatException || e is KeyNotFoundException || e is IndexOutOfRangeException)
            {
                LEGOLogger.LogWarning("Couldn't read LXFML: {0}", e.Message);
                return false;
            }
        }

        static Lxfml.Brick.Part ReadPart(XmlNode partNode)
        {
            string refId = Attribute(partNode, "refID");
            return new Lxfml.Brick.Part
            {
                designId = ReadDesignId(partNode),
                refId = refId != null ? int.Parse(refId, CultureInfo.InvariantCulture) : -1,
                materials = ReadIds(partNode, "materials") ?? new int[0],
                decorations = ReadIds(partNode, "decoration"),
                materialLocked = Utils.ConvertStringToBool(Attribute(partNode, "materialLocked")),
                applyMouldColor = Utils.ConvertStringToBool(Attribute(partNode, "applyMouldColor")),
                bones = partNode.SelectNodes("Bone").Cast<XmlNode>().Select(ReadBone).ToArray()
            };
        }

        static Lxfml.Brick.Part.Bone ReadBone(XmlNode boneNode)
        {
            // The instruction reader's pose; UnityValue mirrors it along X.
            LEGO.DBILib.Transformation transformation = LEGO.DBILib.Internal.GenericParser.ReadTransformation(boneNode);
            return new Lxfml.Brick.Part.Bone
            {
                position = transformation.Position.UnityValue.ToUnityVector3(),
                rotation = transformation.Rotation.UnityValue.ToUnityQuaternion()
            };
        }

        static string ReadDesignId(XmlNode node)
        {
            return (Attribute(node, "designID") ?? string.Empty).Split(';')[0];
        }

        /// <summary>
        /// "26:0,0:0" and "26,0" both give {26, 0}; a missing attribute gives null.
        /// </summary>
        static int[] ReadIds(XmlNode node, string attributeName)
        {
            string value = Attribute(node, attributeName);
            return value == null ? null : Tokens(value).Select(t => int.Parse(t.Split(':')[0], CultureInfo.InvariantCulture)).ToArray();
        }

        static IEnumerable<string> Tokens(string value)
        {
            return (value ?? string.Empty).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(t => t.Trim());
        }

        static string Attribute(XmlNode node, string name)
        {
            return node.Attributes[name]?.Value;
        }
    }
}
