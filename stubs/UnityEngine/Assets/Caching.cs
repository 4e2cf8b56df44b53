// Stand-in for the engine's bundle cache (Caching, Hash128, CachedAssetBundle): nothing is cached,
// bundles are always fetched; a Hash128 is 32 hex digits.
using System;
using System.Linq;

namespace UnityEngine
{
    public static class Caching
    {
        public static bool ClearCache() => true;
    }

    public struct Hash128 : IEquatable<Hash128>
    {
        readonly string hex;

        // The hex digits of the text, the first 32 of them, padded with zeros.
        public static Hash128 Parse(string hashString)
        {
            string digits = new string((hashString ?? string.Empty).Where(Uri.IsHexDigit).Take(32).ToArray()).ToLowerInvariant();
            return new Hash128(digits.PadRight(32, '0'));
        }

        Hash128(string hex) { this.hex = hex; }

        public bool isValid => ToString().Any(c => c != '0');
        public override string ToString() => hex ?? new string('0', 32);
        public bool Equals(Hash128 other) => ToString() == other.ToString();
        public override bool Equals(object obj) => obj is Hash128 h && Equals(h);
        public override int GetHashCode() => ToString().GetHashCode();
        public static bool operator ==(Hash128 a, Hash128 b) => a.Equals(b);
        public static bool operator !=(Hash128 a, Hash128 b) => !a.Equals(b);
    }

    public struct CachedAssetBundle
    {
        public string name { get; set; }
        public Hash128 hash { get; set; }

        public CachedAssetBundle(string name, Hash128 hash) { this.name = name; this.hash = hash; }
    }
}
