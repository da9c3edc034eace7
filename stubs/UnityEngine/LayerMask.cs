// Stand-in for UnityEngine.LayerMask, a type of the Unity engine: a bit mask of layers, with the engine's named layers.
namespace UnityEngine
{
    public partial struct LayerMask
    {
        int m_Mask;

        public int value { get => m_Mask; set => m_Mask = value; }

        public static implicit operator int(LayerMask mask) => mask.m_Mask;
        public static implicit operator LayerMask(int intVal) => new LayerMask { m_Mask = intVal };

        // Layer names by index (the project's layer settings): the engine's own and the game's that the mod names.
        static readonly string[] s_names = MakeNames();

        static string[] MakeNames()
        {
            var names = new string[32];
            for (int i = 0; i < names.Length; i++) names[i] = string.Empty;
            names[0] = "Default"; names[1] = "TransparentFX"; names[2] = "Ignore Raycast"; names[4] = "Water"; names[5] = "UI";
            names[10] = "piece"; names[11] = "terrain"; names[12] = "item"; names[13] = "ghost"; names[15] = "static_solid";
            names[16] = "piece_nonsolid"; names[20] = "Default_small"; names[23] = "blocker"; names[28] = "vehicle";
            return names;
        }

        public static int NameToLayer(string layerName) => string.IsNullOrEmpty(layerName) ? -1 : System.Array.IndexOf(s_names, layerName);

        public static string LayerToName(int layer) => layer >= 0 && layer < 32 ? s_names[layer] : string.Empty;

        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string name in layerNames)
            {
                int layer = NameToLayer(name);
                if (layer != -1) mask |= 1 << layer;
            }
            return mask;
        }
    }
}
