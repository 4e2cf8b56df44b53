/*
 * Wraps a Texture2D that is downloaded through a UnityWebRequest, supplied at construction or
 * forced in later, and encodes it back to bytes for upload. OnFinishedSuccessful takes the decoded
 * texture from the request, optionally trims it, then compresses it. GetPostData turns the current
 * Texture into PNG or uncompressed 24-bit TGA bytes. UnloadResources destroys the texture, leaving
 * Texture null until a new download or ForceTexture.
 */
using UnityEngine;
using UnityEngine.Networking;
using System;
using System.Linq;

namespace LEGO.Base.Assets
{
    /// <summary>
    /// 
    /// A texture web request operator. Simply downloads a texture from the internet using the unity api.
    /// 
    /// The texture can also be loaded from a filesystem
    /// </summary>
    public sealed class TextureAsset : Asset
    {

        /// <summary>
        /// Chooses the encoding GetPostData uses; PNG is the default value because it is the first
        /// member.
        /// </summary>
        public enum UploadFormat
        {
            PNG,
            TGA
        }

        public UnityEngine.Texture2D Texture { get; private set; }
        
        /// <summary>
        /// When set, OnFinishedSuccessful replaces the downloaded texture with the result of
        /// Utils.TrimImage before compressing it.
        /// </summary>
        public bool DoTrimming;
        public UploadFormat UpFormat;

        public TextureAsset(AssetArgs args, Texture2D tex = null) : base(args)
        {
            Texture = tex;
        }

        public override void CreateRequest(string url)
        {

            WebRequest = UnityWebRequestTexture.GetTexture(url);

        }

        public override byte[] GetPostData()
        {
            return UpFormat == UploadFormat.TGA ? EncodeToTGA() : Texture.EncodeToPNG();
        }

        public void ForceTexture(Texture2D tex)
        {
            Texture = tex;
        }

        public override bool OnFinishedSuccessful()
        {

            try
            {

                // If GetContent throws, the catch below records a wrong-asset error and reports
                // failure.
                Texture = DownloadHandlerTexture.GetContent(WebRequest);

                if (Texture == null) // we still could not get simple raw data
                {

                    if (Tracking != null)
                    {
                        Tracking.RecordWrongAssetError(GetType(), Args);
                    }

                    return false;
                }

                // Memory optimization
                if (DoTrimming)
                {
                    Texture = Utils.TrimImage(Texture);
                }

                // Runs after trimming, so the trimmed texture is the one that gets compressed.
                Texture.Compress(true);
                
                return true;

            }
            catch
            {

                if (Tracking != null)
                {
                    Tracking.RecordWrongAssetError(GetType(), Args);
                }

            }

            return false;


        }

        public override void UnloadResources()
        {

            if (Texture != null)
            {
                // The true argument also allows asset objects to be destroyed. Clearing Texture
                // lets later calls see that no texture is loaded.
                UnityEngine.Object.DestroyImmediate(Texture, true);
                Texture = null;
            }

        }

        public byte[] EncodeToTGA()
        {
            // Header (18 bytes)
            // [0,0] Image ID Length
            // [0,0] ColorMapType
            // [2,0] ImageType
            // [0,0] ColorMapSpecification
            // [0,0]
            // [0,0]
            // [0,0]  ColorMapLength
            // [0,0] ColorMapEntrySize
            // [0,0] X-origin
            // [0,0]
            // [0,0] Y-origin
            // [0,0]
            // [xx,xx] Width
            // [xx,xx] Height
            // [24,0] ImagePixelSize
            // [0,0]  ImageDescriptor

            var colors = Texture.GetPixels();
            // Three bytes per pixel plus the 18-byte header, with alpha dropped. For example, a 4
            // by 2 texture gives 4*2*3+18 = 42 bytes.
            var data = new byte[(Texture.width * Texture.height * 3) + 18];

            //this is the 18-byte header
            data[0] = 0;
            data[1] = 0;
            data[2] = 2;
            data[3] = 0;
            data[4] = 0;
            data[5] = 0;
            data[6] = 0;
            data[7] = 0;
            data[8] = 0;
            data[9] = 0;
            data[10] = 0;
            data[11] = 0;
            // Width and height are stored as two-byte values at offsets 12 and 14, so only sizes
            // up to 65535 fit.
            Buffer.BlockCopy(BitConverter.GetBytes((ushort)Texture.width), 0, data, 12, 2); // Width
            Buffer.BlockCopy(BitConverter.GetBytes((ushort)Texture.height), 0, data, 14, 2);// Height
            data[16] = 24;
            data[17] = 0;


            //this writes the pixel data into the byte[] array
            int count = 18;
            // GetPixels returns rows from the bottom up, which matches the bottom-left origin set
            // by descriptor byte 0. Each channel in 0..1 is scaled to 0..255 and written in blue,
            // green, red order.
            foreach (var color in colors)
            {
                data[count] = (byte)(color.b * 255);
                data[count + 1] = (byte)(color.g * 255);
                data[count + 2] = (byte)(color.r * 255);
                count += 3;
            }
            return data;

        }
    }
}
