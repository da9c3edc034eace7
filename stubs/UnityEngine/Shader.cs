// Stand-in for UnityEngine.Shader, a type of the Unity engine: a shader known by name.
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Shader : Object
    {
        private static readonly Dictionary<string, Shader> Known = new Dictionary<string, Shader>();

        // The stand-in compiles no shaders: asking for one by name gives the same shader object
        // each time.
        public static Shader Find(string name)
        {
            if (!Known.TryGetValue(name, out Shader shader) || shader == null)
                Known[name] = shader = new Shader { name = name };
            return shader;
        }
    }
}
