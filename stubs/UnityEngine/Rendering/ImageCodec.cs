// Stand-in for the engine's image import and export behind Texture2D.EncodeToPNG/LoadImage: writes
// 8-bit RGBA PNGs (zlib stream, CRC32); reads a PNG's size, and its pixels when it is 8-bit RGB or
// RGBA and not interlaced, and a JPEG's size (its pixels stay blank white).
using System;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace UnityEngine
{
    internal static class ImageCodec
    {
        static readonly byte[] Signature = { 137, 80, 78, 71, 13, 10, 26, 10 };
        static readonly uint[] CrcTable = new uint[256];

        static ImageCodec()
        {
            for (uint n = 0; n < 256; n++)
            {
                uint c = n;
                for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                CrcTable[n] = c;
            }
        }

        static uint Crc(byte[] data, int offset, int count, uint crc = 0xFFFFFFFFu)
        {
            for (int i = offset; i < offset + count; i++) crc = CrcTable[(crc ^ data[i]) & 0xFF] ^ (crc >> 8);
            return crc;
        }

        static int ReadInt(byte[] d, int at) => d[at] << 24 | d[at + 1] << 16 | d[at + 2] << 8 | d[at + 3];

        static void WriteInt(Stream s, int v) { s.WriteByte((byte)(v >> 24)); s.WriteByte((byte)(v >> 16)); s.WriteByte((byte)(v >> 8)); s.WriteByte((byte)v); }

        static void WriteChunk(Stream s, string type, byte[] data)
        {
            byte[] chunk = new byte[4 + data.Length];
            Encoding.ASCII.GetBytes(type, 0, 4, chunk, 0);
            Buffer.BlockCopy(data, 0, chunk, 4, data.Length);
            WriteInt(s, data.Length);
            s.Write(chunk, 0, chunk.Length);
            WriteInt(s, (int)(Crc(chunk, 0, chunk.Length) ^ 0xFFFFFFFFu));
        }

        // PNG rows run top to bottom, the texture's from the bottom up.
        internal static byte[] EncodePng(int width, int height, Color32[] pixels)
        {
            var raw = new MemoryStream();
            for (int row = height - 1; row >= 0; row--)
            {
                raw.WriteByte(0);
                for (int x = 0; x < width; x++)
                {
                    Color32 p = pixels[row * width + x];
                    raw.WriteByte(p.r); raw.WriteByte(p.g); raw.WriteByte(p.b); raw.WriteByte(p.a);
                }
            }
            var packed = new MemoryStream();
            using (var z = new ZLibStream(packed, CompressionLevel.Optimal, true)) raw.WriteTo(z);

            var png = new MemoryStream();
            png.Write(Signature, 0, Signature.Length);
            var header = new MemoryStream();
            WriteInt(header, width); WriteInt(header, height);
            header.Write(new byte[] { 8, 6, 0, 0, 0 }, 0, 5);
            WriteChunk(png, "IHDR", header.ToArray());
            WriteChunk(png, "IDAT", packed.ToArray());
            WriteChunk(png, "IEND", new byte[0]);
            return png.ToArray();
        }

        internal static bool Decode(byte[] data, Texture2D tex)
        {
            if (data == null) return false;
            if (data.Length > 24 && data.AsSpan(0, 8).SequenceEqual(Signature) && Encoding.ASCII.GetString(data, 12, 4) == "IHDR")
                return DecodePng(data, tex);
            if (data.Length > 4 && data[0] == 0xFF && data[1] == 0xD8)
                return DecodeJpegSize(data, tex);
            return false;
        }

        static bool DecodePng(byte[] d, Texture2D tex)
        {
            int width = ReadInt(d, 16), height = ReadInt(d, 20);
            if (width <= 0 || height <= 0) return false;
            byte depth = d[24], colorType = d[25], interlace = d[28];
            tex.Resize(width, height);
            int channels = colorType == 6 ? 4 : colorType == 2 ? 3 : 0;
            // A PNG of another depth, color type or interlacing still succeeds here, resized but
            // filled white, whereas Unity decodes its pixels.
            if (depth != 8 || channels == 0 || interlace != 0)
            {
                Fill(tex, new Color32(255, 255, 255, 255));
                return true;
            }
            var packed = new MemoryStream();
            for (int at = 8; at + 8 <= d.Length;)
            {
                int length = ReadInt(d, at);
                string type = Encoding.ASCII.GetString(d, at + 4, 4);
                if (type == "IDAT") packed.Write(d, at + 8, length);
                if (type == "IEND") break;
                at += 12 + length;
            }
            packed.Position = 0;
            int stride = width * channels;
            byte[] prev = new byte[stride], cur = new byte[stride];
            try
            {
                using var z = new ZLibStream(packed, CompressionMode.Decompress);
                for (int row = 0; row < height; row++)
                {
                    int filter = z.ReadByte();
                    z.ReadExactly(cur, 0, stride);
                    Unfilter(filter, cur, prev, channels);
                    for (int x = 0; x < width; x++)
                    {
                        int i = x * channels;
                        tex.pixels[(height - 1 - row) * width + x] = new Color32(cur[i], cur[i + 1], cur[i + 2], channels == 4 ? cur[i + 3] : (byte)255);
                    }
                    (prev, cur) = (cur, prev);
                }
            }
            catch (Exception e) when (e is InvalidDataException || e is EndOfStreamException) { return false; }
            return true;
        }

        static void Unfilter(int filter, byte[] cur, byte[] prev, int bpp)
        {
            for (int i = 0; i < cur.Length; i++)
            {
                int a = i >= bpp ? cur[i - bpp] : 0, b = prev[i], c = i >= bpp ? prev[i - bpp] : 0;
                int add = filter switch
                {
                    1 => a,
                    2 => b,
                    3 => (a + b) / 2,
                    4 => Paeth(a, b, c),
                    _ => 0
                };
                cur[i] = (byte)(cur[i] + add);
            }
        }

        static int Paeth(int a, int b, int c)
        {
            int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
            return pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
        }

        // The size comes from the first start-of-frame marker (C0..CF but for C4, C8 and CC).
        static bool DecodeJpegSize(byte[] d, Texture2D tex)
        {
            for (int at = 2; at + 9 < d.Length;)
            {
                if (d[at] != 0xFF) return false;
                byte marker = d[at + 1];
                int length = d[at + 2] << 8 | d[at + 3];
                if (marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC)
                {
                    tex.Resize(d[at + 7] << 8 | d[at + 8], d[at + 5] << 8 | d[at + 6]);
                    Fill(tex, new Color32(255, 255, 255, 255));
                    return true;
                }
                at += 2 + length;
            }
            return false;
        }

        internal static void Fill(Texture2D tex, Color32 color) => Array.Fill(tex.pixels, color);

        // A new texture with the image in these bytes (see Decode), or null when they hold none.
        internal static Texture2D Load(byte[] data, string name = null)
        {
            var tex = new Texture2D(2, 2) { name = name };
            return tex.LoadImage(data) ? tex : null;
        }
    }
}
