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
            if (!shaders.TryGetValue(name, out Shader s) || !s) shaders[name] = s = new Shader { name = name };
            return s;
        }

        public static int PropertyToID(string name)
        {
            if (!propertyIds.TryGetValue(name, out int id)) propertyIds[name] = id = propertyIds.Count + 1;
            return id;
        }
    }

    public class Material : Object
    {
        public Shader shader { get; set; }

        public Material(Shader shader) { this.shader = shader; name = string.Empty; }
        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
        }
    }

    public sealed class Font : Object { }

    public static class Graphics
    {
        public static void Blit(Texture source, RenderTexture dest, Material mat) { }
    }
}
