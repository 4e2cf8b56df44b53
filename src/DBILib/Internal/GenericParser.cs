/*
 * Reads typed values out of XML attributes for the loaders, including strings, integers, floats,
 * booleans, enums, vectors, quaternions, matrices, boxes and comma-separated lists. Most readers
 * first check for a null node or a missing attribute and then return a fixed default, such as
 * null, 0, -1, false, a zero vector or an identity rotation, so callers can read optional
 * attributes without checks of their own. Floats and the numbers inside vectors, matrices and
 * boxes are parsed with the invariant culture, so a dot is always the decimal separator.
 * ReadTransformation and the list readers build on the single-value readers, and the class keeps
 * no state.
 */
using System;
using System.Xml;
using System.Globalization;
using System.Collections.Generic;
using System.Numerics;

namespace LEGO.DBILib.Internal
{
    internal static class GenericParser
    {
        #region Parse Primitives
        /// <summary>
        /// Returns null, not an empty string, when the node or attribute is missing, so callers can
        /// tell an absent attribute from an empty one.
        /// </summary>
        internal static string ReadString(XmlNode node, string attributeName)
        {
            if (node == null || node.Attributes[attributeName] == null)
                return null;
            else
                return node.Attributes.SelectRequiredAttribute(attributeName).Value;
        }

        /// <summary>
        /// Null separates a missing attribute from an explicit 0. A value that is present but not
        /// numeric throws from Convert.ToInt32 instead of falling back to null.
        /// </summary>
        internal static int? ReadOptionalInt(XmlNode node, string attributeName)
        {
            if (node == null || node.Attributes[attributeName] == null)
                return null;
            return Convert.ToInt32(node.Attributes[attributeName].Value);
        }

        /// <summary>
        /// A missing attribute reads as 0, so callers cannot tell an absent value from "0".
        /// </summary>
        internal static int ReadInt(XmlNode node, string attributeName)
        {
            int? val = ReadOptionalInt(node, attributeName);
            return val.HasValue ? val.Value : 0;
        }

        /// <summary>
        /// A missing reference reads as -1, which keeps it apart from a refID of 0.
        /// </summary>
        internal static int ReadReference(XmlNode node, string attributeName)
        {
            int? val = ReadOptionalInt(node, attributeName);
            return val.HasValue ? val.Value : -1;
        }

        /// <summary>
        /// Splits on commas, so "3,7,12" gives [3, 7, 12]. A missing attribute gives a new empty
        /// list, never null.
        /// </summary>
        internal static List<int> ReadIntList(XmlNode node, string attributeName)
        {
            if (node == null || node.Attributes[attributeName] == null)
                return new List<int>();

            List<int> results = new List<int>();
            string[] tokens = node.Attributes[attributeName].Value.Split(',');
            foreach (string token in tokens)
            {
                results.Add(Convert.ToInt32(token));
            }
            return results;
        }

        /// <summary>
        /// A null node gives the origin with no rotation. With prefix "explosion" the attribute
        /// names become explosionTransformation, explosionPosition and explosionRotation, and
        /// without a prefix they are transformation, position and rotation.
        /// </summary>
        internal static Transformation ReadTransformation(XmlNode node, string prefix = null)
        {
            if (node == null)
            {
                return new Transformation(Vector3.Zero, Quaternion.Identity);
            }

            string transformationAttribute = "transformation";
            string posAttribute = "position";
            string rotAttribute = "rotation";
            if (!String.IsNullOrEmpty(prefix))
            {
                transformationAttribute = prefix + "Transformation";
                posAttribute = prefix + "Position";
                rotAttribute = prefix + "Rotation";
            }

            // A full matrix attribute takes precedence, and position and rotation are read only
            // when it is absent.
            if (node.Attributes[transformationAttribute] != null)
            {
                Matrix4x4 mtx = ReadMatrix(node, transformationAttribute);
                return new Transformation(mtx);
            }

            // Each half falls back on its own: no position gives the origin, and no rotation gives
            // the identity quaternion.
            return new Transformation(ReadVector3(node, posAttribute), ReadQuaternion(node, rotAttribute));
        }
        #endregion

        #region Parse Objects

        /// <summary>
        /// Accepts either the enum's integer value or a member name, with the name matched
        /// case-insensitively. A numeric string must be a defined value of T, so "2" works only if
        /// some member equals 2, and otherwise the FormatException below is thrown. A name that
        /// matches no member throws from Enum.Parse instead.
        /// </summary>
        internal static T ParseEnum<T>(string value)
        {
            int intValue;
            if (Int32.TryParse(value, out intValue))
            {
                if (Enum.IsDefined(typeof(T), intValue))
                    return (T)Enum.ToObject(typeof(T), intValue);
            }
            else
            {
                return (T)Enum.Parse(typeof(T), value, true);
            }

            throw new FormatException(String.Format("String ({0}) is not an ecoded enum of type ({1})", value, typeof(T).FullName));
        }

        /// <summary>
        /// With the invariant culture, "0.5" parses as one half whatever the machine's locale.
        /// </summary>
        internal static float ReadFloat(XmlNode node, string attributeName)
        {
            if (node == null || node.Attributes[attributeName] == null)
                return 0f;
            return Single.Parse(node.Attributes[attributeName].Value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// "1.5,0,-2" gives (1.5, 0, -2). A missing or empty value, or one without exactly three
        /// comma parts, gives Vector3.Zero, but a part that is not a number still throws.
        /// </summary>
        internal static Vector3 ReadVector3(XmlNode node, string attributeName)
        {
            if (node == null || node.Attributes[attributeName] == null)
                return Vector3.Zero;
            string val = node.Attributes[attributeName].Value;
            if (String.IsNullOrEmpty(val))
                return Vector3.Zero;
            string[] parts = val.Split(',');
            if (parts.Length != 3)
                return Vector3.Zero;
            return new Vector3(Single.Parse(parts[0], CultureInfo.InvariantCulture), Single.Parse(parts[1], CultureInfo.InvariantCulture), Single.Parse(parts[2], CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Components are x, y, z, w in the order the System.Numerics constructor takes them, so
        /// "0,0,0,1" is the identity. A wrong part count falls back to the identity.
        /// </summary>
        internal static Quaternion ReadQuaternion(XmlNode node, string attributeName)
        {
            if (node == null || node.Attributes[attributeName] == null)
                return Quaternion.Identity;
            string val = node.Attributes[attributeName].Value;
            if (String.IsNullOrEmpty(val))
                return Quaternion.Identity;
            string[] parts = val.Split(',');
            if (parts.Length != 4)
                return Quaternion.Identity;
            return new Quaternion(Single.Parse(parts[0], CultureInfo.InvariantCulture), Single.Parse(parts[1], CultureInfo.InvariantCulture), Single.Parse(parts[2], CultureInfo.InvariantCulture), Single.Parse(parts[3], CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Expects twelve numbers: three rows of the rotation and scale block followed by the
        /// translation row, placed in the first three columns of a System.Numerics matrix whose
        /// fourth column is fixed at (0, 0, 0, 1). For example, "1,0,0,0,1,0,0,0,1,5,6,7" is no
        /// rotation with a translation of (5, 6, 7), because System.Numerics keeps translation in
        /// M41 to M43.
        /// </summary>
        internal static Matrix4x4 ReadMatrix(XmlNode node, string attributeName)
        {
            if (node == null || node.Attributes[attributeName] == null)
                return Matrix4x4.Identity;
            string val = node.Attributes[attributeName].Value;
            if (String.IsNullOrEmpty(val))
                return new Matrix4x4();
            string[] parts = val.Split(',');
            if (parts.Length != 12)
                return new Matrix4x4();
            Matrix4x4 mtx = new Matrix4x4(
                Single.Parse(parts[0], CultureInfo.InvariantCulture),
                Single.Parse(parts[1], CultureInfo.InvariantCulture),
                Single.Parse(parts[2], CultureInfo.InvariantCulture),
                0,
                Single.Parse(parts[3], CultureInfo.InvariantCulture),
                Single.Parse(parts[4], CultureInfo.InvariantCulture),
                Single.Parse(parts[5], CultureInfo.InvariantCulture),
                0,
                Single.Parse(parts[6], CultureInfo.InvariantCulture),
                Single.Parse(parts[7], CultureInfo.InvariantCulture),
                Single.Parse(parts[8], CultureInfo.InvariantCulture),
                0,
                Single.Parse(parts[9], CultureInfo.InvariantCulture),
                Single.Parse(parts[10], CultureInfo.InvariantCulture),
                Single.Parse(parts[11], CultureInfo.InvariantCulture),
                1
                );
            return mtx;
        }

        /// <summary>
        /// Six numbers, min x, y, z and then max x, y, z, so "0,0,0,1,2,3" spans from the origin to
        /// (1, 2, 3). A missing attribute or a wrong count gives a zero-size box at the origin, and
        /// min and max are not compared.
        /// </summary>
        internal static Box ReadBox(XmlNode node, string attributeName)
        {
            if (node == null || node.Attributes[attributeName] == null)
                return new Box(Vector3.Zero, Vector3.Zero);
            string val = node.Attributes[attributeName].Value;
            string[] parts = val.Split(',');
            if (parts.Length != 6)
                return new Box(Vector3.Zero, Vector3.Zero);

            Vector3 vmin = new Vector3(Single.Parse(parts[0], CultureInfo.InvariantCulture), Single.Parse(parts[1], CultureInfo.InvariantCulture), Single.Parse(parts[2], CultureInfo.InvariantCulture));

            Vector3 vmax = new Vector3(Single.Parse(parts[3], CultureInfo.InvariantCulture), Single.Parse(parts[4], CultureInfo.InvariantCulture), Single.Parse(parts[5], CultureInfo.InvariantCulture));

            return new Box(vmin, vmax);
        }

        /// <summary>
        /// Each comma token is colorId:shader, so "26:0,21:1" gives two surfaces. Tokens without
        /// exactly one colon are dropped without error, and the shader half may be a number or a
        /// name, as ParseEnum allows.
        /// </summary>
        internal static List<SurfaceDescription> ReadSurfaceDescriptions(XmlNode node, string attributeName)
        {
            if (node == null || node.Attributes[attributeName] == null)
                return new List<SurfaceDescription>();
            var results = new List<SurfaceDescription>();
            string val = node.Attributes[attributeName].Value;
            string[] tokens = val.Split(',');
            foreach (string token in tokens)
            {
                string[] parts = token.Split(':');
                if (parts.Length == 2)
                {
                    SurfaceDescription surface = new SurfaceDescription();
                    surface.ColorId = Int32.Parse(parts[0], CultureInfo.InvariantCulture);
                    surface.ShaderId = ParseEnum<SurfaceDescription.Shader>(parts[1]);
                    results.Add(surface);
                }
            }

            return results;
        }

        /// <summary>
        /// Uses the same token layout as surfaces, but both halves stay strings: "abc:front" gives
        /// ImageId "abc" and SurfaceName "front". Tokens without exactly one colon are dropped.
        /// </summary>
        internal static List<DecorationDescription> ReadDecorationDescriptions(XmlNode node, string attributeName)
        {
            if (node == null || node.Attributes[attributeName] == null)
                return new List<DecorationDescription>();
            var results = new List<DecorationDescription>();
            string val = node.Attributes[attributeName].Value;
            string[] tokens = val.Split(',');
            foreach (string token in tokens)
            {
                string[] parts = token.Split(':');
                if (parts.Length == 2)
                {
                    DecorationDescription deco = new DecorationDescription();
                    deco.ImageId = parts[0];
                    deco.SurfaceName = parts[1];
                    results.Add(deco);
                }
            }

            return results;
        }

        /// <summary>
        /// Accepts 1 and 0, yes and no, and true and false in any letter case.
        /// </summary>
        internal static bool ReadBoolean(XmlNode node, string attributeName)
        {
            if (node == null || node.Attributes[attributeName] == null)
                return false;
            string val = node.Attributes[attributeName].Value;

            if (String.IsNullOrEmpty(val))
                return false;
            if (String.Compare(val, "0", true) == 0)
                return false;
            if (String.Compare(val, "1", true) == 0)
                return true;
            if (String.Compare(val, "no", true) == 0)
                return false;
            if (String.Compare(val, "yes", true) == 0)
                return true;
            if (String.Compare(val, "false", true) == 0)
                return false;
            if (String.Compare(val, "true", true) == 0)
                return true;

            // All other values read as false (to be consistent with other viewers)
            return false;
        }

        /// <summary>
        /// When isStep is true and none of pivot, rotation and position is present, this returns
        /// null, so the step sets no orientation of its own. A non-step node always gets an object,
        /// with zero vectors for missing attributes.
        /// </summary>
        internal static BIOrientation ReadBIOrientation(XmlNode node, bool isStep)
        {
            if (isStep)
            {
                if (node.Attributes["pivot"] == null && node.Attributes["rotation"] == null && node.Attributes["position"] == null)
                    return null;
            }

            return new BIOrientation()
            {
                Pivot = ReadVector3(node, "pivot"),
                Rotation = (float)(Math.PI / 180) * ReadVector3(node, "rotation"),
                Translation = ReadVector3(node, "position")
            };
        }

        /// <summary>
        /// A missing cameraType means Inherited.
        /// </summary>
        internal static BICamera.Type ReadBICameraType(XmlNode node, string attributeName)
        {
            if (node == null || node.Attributes[attributeName] == null)
                return BICamera.Type.Inherited;

            return ParseEnum<BICamera.Type>(node.Attributes[attributeName].Value);
        }

        /// <summary>
        /// A missing partType means Rigid, so the loader gives flex or sticker handling only to
        /// parts that state that type.
        /// </summary>
        internal static Part.Type ReadPartType(XmlNode node, string attributeName)
        {
            if (node == null || node.Attributes[attributeName] == null)
                return Part.Type.Rigid;
            return ParseEnum<Part.Type>(node.Attributes[attributeName].Value);
        }
        #endregion
    }
}
