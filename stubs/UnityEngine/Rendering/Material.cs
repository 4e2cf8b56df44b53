// Stand-in for the engine's Material, Shader, Font and Graphics: plain values, nothing is drawn.
// Shader.Find gives a placeholder of the name asked for; PropertyToID numbers names in asking order.
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        static readonly Dictionary<string, Shader> shaders = new Dictionary<string, Shader>();
        static readonly Dictionary<string, int> propertyIds = new Dictionary<string, int>();

        public static Shader Find(string name)
        {
            // Unlike Unity, whose Shader.Find returns null for a name it has no shader for, this
            // stub never returns null.
            if (!shaders.TryGetValue(name, out Shader s) || !s) shaders[name] = s = new Shader { name = name };
            return s;
        }

        public static int PropertyToID(string name)
        {
            if (!propertyIds.TryGetValue(name, out int id)) propertyIds[name] = id = propertyIds.Count + 1;
            return id;
        }
    }

    // Holds the values set on it (or copied into it) by property id; a value never set reads as
    // zero (a colour as white), and HasProperty tells whether one is held. Keywords are kept as a set.
    public class Material : Object
    {
        Dictionary<int, object> values = new Dictionary<int, object>();
        List<string> keywords = new List<string>();

        public Shader shader { get; set; }
        public int renderQueue { get; set; } = 2000;

        public Material(Shader shader) { this.shader = shader; name = string.Empty; }
        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            CopyPropertiesFromMaterial(source);
        }

        public void CopyPropertiesFromMaterial(Material source)
        {
            values = new Dictionary<int, object>(source.values);
            keywords = new List<string>(source.keywords);
            renderQueue = source.renderQueue;
        }

        T Get<T>(int id, T unset) => values.TryGetValue(id, out object v) && v is T t ? t : unset;
        static int Id(string name) => Shader.PropertyToID(name);

        /// <summary>
        /// Unlike Unity, where HasProperty asks whether the material's shader declares the
        /// property, this stub only tells whether a value was set or copied in under that id.
        /// </summary>
        public bool HasProperty(int nameID) => values.ContainsKey(nameID);
        public void SetFloat(int nameID, float value) => values[nameID] = value;
        public void SetFloat(string name, float value) => SetFloat(Id(name), value);
        public float GetFloat(int nameID) => Get(nameID, 0f);
        public void SetInt(int nameID, int value) => SetFloat(nameID, value);
        public void SetInt(string name, int value) => SetFloat(Id(name), value);
        public void SetColor(int nameID, Color value) => values[nameID] = value;
        public void SetColor(string name, Color value) => SetColor(Id(name), value);
        public Color GetColor(int nameID) => Get(nameID, Color.white);
        public void SetTexture(int nameID, Texture value) => values[nameID] = value;
        public void SetTexture(string name, Texture value) => SetTexture(Id(name), value);
        public Texture GetTexture(int nameID) => Get<Texture>(nameID, null);

        public Color color { get => GetColor(Id("_Color")); set => SetColor(Id("_Color"), value); }
        public Texture mainTexture { get => GetTexture(Id("_MainTex")); set => SetTexture(Id("_MainTex"), value); }
        public Vector2 mainTextureOffset { get; set; }
        public Vector2 mainTextureScale { get; set; } = Vector2.one;

        public string[] shaderKeywords { get => keywords.ToArray(); set => keywords = new List<string>(value); }
        public void EnableKeyword(string keyword) { if (!keywords.Contains(keyword)) keywords.Add(keyword); }
        public void DisableKeyword(string keyword) => keywords.Remove(keyword);
    }

    public sealed class Font : Object { }

    public enum GraphicsTier { Tier1, Tier2, Tier3 }

    public static class Graphics
    {
        public static GraphicsTier activeTier => GraphicsTier.Tier3;

        public static void Blit(Texture source, RenderTexture dest, Material mat) { }
        public static void Blit(Texture source, RenderTexture dest, Material mat, int pass) { }
    }
}
