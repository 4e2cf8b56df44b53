// Stand-in for the engine's textures (Texture, Texture2D, RenderTexture). A Texture2D
// holds real RGBA pixels, row 0 at the bottom as in the engine; EncodeToPNG and LoadImage go through
// the PNG codec in ImageCodec.cs. Rendering is not simulated: a RenderTexture is a size only.
using System;
using System.Linq;

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4, ARGB32 = 5 }

    public enum TextureWrapMode { Repeat, Clamp }

    public class Texture : Object
    {
        public virtual int width { get; protected set; }
        public virtual int height { get; protected set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
    }

    public class Texture2D : Texture
    {
        internal Color32[] pixels;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
            => Resize(width, height);

        internal void Resize(int w, int h)
        {
            width = w;
            height = h;
            pixels = new Color32[w * h];
        }

        public Color[] GetPixels() => pixels.Select(p => (Color)p).ToArray();
        public Color[] GetPixels(int x, int y, int blockWidth, int blockHeight)
        {
            var block = new Color[blockWidth * blockHeight];
            for (int j = 0; j < blockHeight; j++)
                for (int i = 0; i < blockWidth; i++) block[j * blockWidth + i] = pixels[(y + j) * width + x + i];
            return block;
        }
        public Color32[] GetPixels32() => (Color32[])pixels.Clone();
        public void SetPixels(Color[] colors)
        {
            if (colors.Length != pixels.Length) throw new ArgumentException("Array size must be at least width*height");
            for (int i = 0; i < colors.Length; i++) pixels[i] = colors[i];
        }

        // Nothing is rendered, so what is read is blank: the block is set to clear.
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps)
        {
            for (int j = 0; j < (int)source.height && destY + j < height; j++)
                for (int i = 0; i < (int)source.width && destX + i < width; i++) pixels[(destY + j) * width + destX + i] = new Color32(0, 0, 0, 0);
        }

        // Pixels are kept as set; nothing is uploaded or compressed.
        public void Apply() { }
        public void Compress(bool highQuality) { }

        public byte[] EncodeToPNG() => ImageCodec.EncodePng(width, height, pixels);

        // Takes the size (and, for 8-bit RGB/RGBA PNGs, the pixels) of a PNG or JPEG image; false for other bytes.
        public bool LoadImage(byte[] data) => ImageCodec.Decode(data, this);
    }

    public class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth) { this.width = width; this.height = height; }
        public void MarkRestoreExpected() { }

        public static RenderTexture active { get; set; }
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format) => new RenderTexture(width, height, depthBuffer);
        public static void ReleaseTemporary(RenderTexture temp) { }
        public bool Create() => true;
        public void DiscardContents() { }
    }
}
