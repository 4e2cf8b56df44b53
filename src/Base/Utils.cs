using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using UnityEngine;

namespace LEGO.Base
{
    public static class Utils
    {
        /// <summary>
        /// Reads "x,y,z"; anything else gives zero.
        /// </summary>
        public static Vector3 ReadVector3(string value)
        {
            string[] parts = (value ?? String.Empty).Split(',');
            if (parts.Length != 3)
                return Vector3.zero;
            return new Vector3(float.Parse(parts[0], CultureInfo.InvariantCulture), float.Parse(parts[1], CultureInfo.InvariantCulture), float.Parse(parts[2], CultureInfo.InvariantCulture));
        }

        public static void ScaleDownTransform(GameObject gameObject, float scale)
        {
            gameObject.transform.localScale *= scale;
        }

        /// <summary>
        /// Cuts away the fully transparent border; a texture with no visible pixel stays as it is.
        /// </summary>
        public static Texture2D TrimImage(Texture2D texture)
        {
            Color32[] pixels = texture.GetPixels32();
            int minX = texture.width, minY = texture.height, maxX = -1, maxY = -1;
            for (int y = 0; y < texture.height; y++)
            {
                for (int x = 0; x < texture.width; x++)
                {
                    if (pixels[y * texture.width + x].a == 0)
                        continue;
                    minX = Math.Min(minX, x);
                    maxX = Math.Max(maxX, x);
                    minY = Math.Min(minY, y);
                    maxY = Math.Max(maxY, y);
                }
            }
            if (maxX < 0 || (minX == 0 && minY == 0 && maxX == texture.width - 1 && maxY == texture.height - 1))
                return texture;
            var trimmed = new Texture2D(maxX - minX + 1, maxY - minY + 1);
            trimmed.SetPixels(texture.GetPixels(minX, minY, trimmed.width, trimmed.height));
            trimmed.Apply();
            return trimmed;
        }

        /// <summary>
        /// A new texture with the same name and pixels.
        /// </summary>
        public static Texture2D CopyTexture(Texture2D source)
        {
            var copy = new Texture2D(source.width, source.height);
            copy.SetPixels(source.GetPixels());
            copy.Apply();
            copy.name = source.name;
            return copy;
        }

        /// <summary>
        /// "true" or "1", ignoring case; anything else is false.
        /// </summary>
        public static bool ConvertStringToBool(this string value)
        {
            return String.Equals(value, "true", StringComparison.OrdinalIgnoreCase) || value == "1";
        }

        /// <summary>
        /// Pairs keys and values by position.
        /// </summary>
        public static Dictionary<string, string> PackToDictionary(string[] keys, string[] values)
        {
            var result = new Dictionary<string, string>();
            for (int i = 0; i < keys.Length && i < values.Length; i++)
                result[keys[i]] = values[i];
            return result;
        }

        /// <summary>
        /// Maps value from the range from1..to1 onto from2..to2, without clamping.
        /// </summary>
        public static float Remap(float value, float from1, float to1, float from2, float to2)
        {
            return (value - from1) / (to1 - from1) * (to2 - from2) + from2;
        }

        /// <summary>
        /// The screen's dots per inch, or 160 when the device does not tell.
        /// </summary>
        public static float GetScreenDpi()
        {
            return Screen.dpi > 0 ? Screen.dpi : 160f;
        }

        /// <summary>
        /// The screen's diagonal in inches.
        /// </summary>
        public static float GetPhysicalScreenDiagonalSize()
        {
            return Mathf.Sqrt(Screen.width * Screen.width + Screen.height * Screen.height) / GetScreenDpi();
        }

        public static IEnumerator WaitCO(float seconds)
        {
            yield return new WaitForSeconds(seconds);
        }

        public static IEnumerator WaitAndActionCo(float seconds, Action action)
        {
            yield return new WaitForSeconds(seconds);
            action?.Invoke();
        }

        /// <summary>
        /// The member named by value, ignoring case, or the enum's default when none is.
        /// </summary>
        public static T TryParseEnum<T>(this string value) where T : struct
        {
            return Enum.TryParse(value, true, out T result) ? result : default(T);
        }

        /// <summary>
        /// Reads "1.5,2,3" (invariant culture); spaces around the numbers are allowed.
        /// </summary>
        public static float[] StringToFloatArray(string value)
        {
            return value.Split(',').Select(v => float.Parse(v, CultureInfo.InvariantCulture)).ToArray();
        }

        public static Vector3 FloatArrayToVector3(float[] values)
        {
            return new Vector3(values[0], values[1], values[2]);
        }

        /// <summary>
        /// "21,0,5"; null gives an empty string.
        /// </summary>
        public static string IntArrayToString(int[] values)
        {
            return values == null ? string.Empty : string.Join(",", values.Select(v => v.ToString(CultureInfo.InvariantCulture)));
        }

        /// <summary>
        /// The value cut (not rounded) to four decimals, written in the invariant culture, as the
        /// LXFML the builder writes holds it: 0.123456 gives "0.1234".
        /// </summary>
        public static string TruncateDecimalFloat(float value)
        {
            return (Math.Truncate(value * 10000.0) / 10000.0).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The rotation matrix of q in the row layout LXFML files use: each row is the image of an
        /// axis, so this is the transpose of the engine's Matrix4x4.Rotate(q).
        /// </summary>
        public static Matrix4x4 RotationQuarternion(Quaternion q)
        {
            return Matrix4x4.Rotate(q).transpose;
        }

        /// <summary>
        /// A writer for the builder's XML documents: UTF-8 without byte order mark, no XML
        /// declaration, leaving the stream open when closed so it can be read back.
        /// </summary>
        public static XmlWriter CreateXmlWriter(Stream stream)
        {
            return XmlWriter.Create(stream, new XmlWriterSettings { Encoding = new UTF8Encoding(false), OmitXmlDeclaration = true, CloseOutput = false });
        }

        /// <summary>
        /// The first T on the transform or one of its ancestors, nearest first; null when none has
        /// one.
        /// </summary>
        public static T FindRecursivelyUpward<T>(Transform transform) where T : Component
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T component = t.GetComponent<T>();
                if (component != null)
                    return component;
            }
            return null;
        }

        /// <summary>
        /// Puts the object and all its descendants on the layer.
        /// </summary>
        public static void SetLayer(GameObject gameObject, int layer)
        {
            gameObject.layer = layer;
            foreach (Transform child in gameObject.transform)
                SetLayer(child.gameObject, layer);
        }

        /// <summary>
        /// Drops the "(Clone)" that instantiation adds to a name, so the object is named after its
        /// asset again.
        /// </summary>
        public static void SanitizeName(this GameObject gameObject)
        {
            gameObject.name = gameObject.name.Replace("(Clone)", string.Empty).Trim();
        }

        /// <summary>
        /// The asset at path under Resources, or null; a missing asset is logged as a warning when
        /// warnIfMissing is set.
        /// </summary>
        public static T LoadObjectFromResources<T>(string path, bool warnIfMissing = true) where T : UnityEngine.Object
        {
            T result = Resources.Load<T>(path);
            if (result == null && warnIfMissing)
                LEGOLogger.LogWarning("Missing resource {0}", path);
            return result;
        }

        public static T RandomFromList<T>(IList<T> list)
        {
            return list[UnityEngine.Random.Range(0, list.Count)];
        }

        /// <summary>
        /// True when any pixel is not fully opaque.
        /// </summary>
        public static bool HasAlpha(this Texture2D texture)
        {
            return texture.GetPixels32().Any(p => p.a < 255);
        }

        /// <summary>
        /// A sprite showing the whole texture, pivot in its middle.
        /// </summary>
        public static Sprite CreateSpriteFromTexture(this Texture2D texture)
        {
            return Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), new Vector2(0.5f, 0.5f));
        }

        /// <summary>
        /// A new texture of the source drawn through the material (whose shader tints it with its
        /// _BaseColor), the size of the source.
        /// </summary>
        public static Texture2D BlitTextureWithColor(Texture2D source, Material material)
        {
            return BlitToNewTexture(source, material, source.width, source.height);
        }

        /// <summary>
        /// A new texture of the background drawn through the material, whose shader lays its
        /// _DetailTex over it; the size of the background.
        /// </summary>
        public static Texture2D BlitTextures(Texture2D background, Material material)
        {
            return BlitToNewTexture(background, material, background.width, background.height);
        }

        /// <summary>
        /// A new texture of the source stretched to width x height.
        /// </summary>
        public static Texture2D ScaleTexture(Texture2D source, int width, int height)
        {
            return BlitToNewTexture(source, null, width, height);
        }

        private static Texture2D BlitToNewTexture(Texture source, Material material, int width, int height)
        {
            RenderTexture target = RenderTexture.GetTemporary(width, height, 0, RenderTextureFormat.ARGB32);
            RenderTexture previous = RenderTexture.active;
            Graphics.Blit(source, target, material);
            RenderTexture.active = target;
            var result = new Texture2D(width, height, TextureFormat.ARGB32, false);
            result.ReadPixels(new Rect(0, 0, width, height), 0, 0, false);
            result.Apply();
            RenderTexture.active = previous;
            RenderTexture.ReleaseTemporary(target);
            return result;
        }

        /// <summary>
        /// The screen rectangle, in pixels, that a screen-space UI rectangle covers.
        /// </summary>
        public static Rect GetScreenRect(RectTransform rectTransform)
        {
            Rect rect = rectTransform.rect;
            Vector3 position = rectTransform.position, scale = rectTransform.lossyScale;
            return new Rect(position.x + rect.x * scale.x, position.y + rect.y * scale.y, rect.width * scale.x, rect.height * scale.y);
        }

        /// <summary>
        /// A pointer position, in pixels, kept inside the screen.
        /// </summary>
        public static Vector2 InputToScreen(Vector3 inputPosition)
        {
            return new Vector2(Mathf.Clamp(inputPosition.x, 0f, Screen.width), Mathf.Clamp(inputPosition.y, 0f, Screen.height));
        }

        public static Stream GenerateStreamFromString(this string value)
        {
            return new MemoryStream(Encoding.UTF8.GetBytes(value ?? String.Empty));
        }
    }
}
