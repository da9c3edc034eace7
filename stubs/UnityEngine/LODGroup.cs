// Stand-in for UnityEngine.LODGroup, a type of the Unity engine: the detail levels of a model, each with its renderers.
namespace UnityEngine
{
    public partial class LODGroup : Component
    {
        private readonly LOD[] _lods = new LOD[0];

        // A copy, as the engine hands out; the stand-in's models carry no levels.
        public LOD[] GetLODs() => (LOD[])_lods.Clone();
    }
}
