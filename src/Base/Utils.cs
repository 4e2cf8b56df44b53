using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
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
        public static bool ConvertStringToBool(string value)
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

        public static Stream GenerateStreamFromString(this string value)
        {
            return new MemoryStream(Encoding.UTF8.GetBytes(value ?? String.Empty));
        }
    }
}
