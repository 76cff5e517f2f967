// Stand-in for UnityEngine's Shader, Material and MaterialPropertyBlock as data: a shader per name, named material
// properties (colours, floats, textures), keywords and render queue; nothing is drawn.
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        static readonly Dictionary<string, Shader> byName = new Dictionary<string, Shader>();

        Shader() { }

        // Every name is a shader here; asking twice gives the same one.
        public static Shader Find(string name)
        {
            lock (byName)
            {
                if (!byName.TryGetValue(name, out Shader s)) byName[name] = s = new Shader { name = name };
                return s;
            }
        }
    }

    public class Material : Object
    {
        Dictionary<string, object> props = new Dictionary<string, object>();
        HashSet<string> keywords = new HashSet<string>();
        int queue = -1;

        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            props = new Dictionary<string, object>(source.props);
            keywords = new HashSet<string>(source.keywords);
            queue = source.queue;
        }

        public Shader shader { get; set; }
        // -1 stands for "the shader's own queue", as in Unity; 2000 is the default geometry queue.
        public int renderQueue { get { return queue < 0 ? 2000 : queue; } set { queue = value; } }
        public Color color { get { return Get("_Color", Color.white); } set { SetColor("_Color", value); } }
        public Texture mainTexture { get { return Get<Texture>("_MainTex", null); } set { props["_MainTex"] = value; } }

        // The stand-in shaders take any property.
        public bool HasProperty(string name) { return true; }

        public void SetColor(string name, Color value) { props[name] = value; }
        public void SetFloat(string name, float value) { props[name] = value; }
        public float GetFloat(string name) { return Get(name, 0f); }
        public void SetInt(string name, int value) { props[name] = (float)value; }
        public void SetTexture(string name, Texture value) { props[name] = value; }
        public void EnableKeyword(string keyword) { keywords.Add(keyword); }

        T Get<T>(string name, T fallback) { object v; return props.TryGetValue(name, out v) && v is T t ? t : fallback; }
    }

    // Per-renderer overrides of material properties; the renderer keeps a copy of what it is given.
    public sealed class MaterialPropertyBlock
    {
        internal Dictionary<string, object> values = new Dictionary<string, object>();

        public void SetColor(string name, Color value) { values[name] = value; }
        public void SetFloat(string name, float value) { values[name] = value; }
    }
}
