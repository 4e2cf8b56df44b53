// Stand-in for the engine's TextAsset: a file's bytes under its name; text is the bytes read as UTF-8,
// a byte order mark dropped.
using System.Text;

namespace UnityEngine
{
    public class TextAsset : Object
    {
        readonly byte[] data;

        public TextAsset(string text) : this(Encoding.UTF8.GetBytes(text ?? string.Empty), string.Empty) { }
        internal TextAsset(byte[] data, string name) { this.data = data; this.name = name; }

        public byte[] bytes => (byte[])data.Clone();
        public string text => new System.IO.StreamReader(new System.IO.MemoryStream(data), Encoding.UTF8, true).ReadToEnd();
    }
}
