// Stand-in for UnityEngine.Material, a type of the Unity engine: a shader and the property values set on it.
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Material : Object
    {
        // Every value set, by property name; a property counts as present once it holds a value.
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();
        private readonly HashSet<string> _keywords = new HashSet<string>();

        public Material(Shader shader)
        {
            this.shader = shader;
        }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            _values = new Dictionary<string, object>(source._values);
            _keywords = new HashSet<string>(source._keywords);
        }

        public Shader shader { get; set; }

        public bool HasProperty(string name) => _values.ContainsKey(name);
        public void SetInt(string name, int value) => _values[name] = value;
        public void SetFloat(string name, float value) => _values[name] = value;
        public void SetColor(string name, Color value) => _values[name] = value;
        public void SetTexture(string name, Texture value) => _values[name] = value;
        public void EnableKeyword(string keyword) => _keywords.Add(keyword);

        // Readies a pass for drawing; nothing is drawn, so this only says whether the pass can exist.
        public bool SetPass(int pass) => pass >= 0 && shader != null;
    }
}
