// Stand-in for UnityEngine.Animator, a type of the Unity engine: keeps the parameters set on it (bools and
// triggers); nothing animates, so it is never in a transition and its state is the empty one.
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Animator : Behaviour
    {
        static readonly Dictionary<int, string> s_Names = new Dictionary<int, string>();

        readonly Dictionary<int, (AnimatorControllerParameterType type, object value)> m_Parameters =
            new Dictionary<int, (AnimatorControllerParameterType, object)>();

        public AnimatorCullingMode cullingMode { get; set; }

        // The name's CRC-32, as the engine hashes parameter and state names.
        public static int StringToHash(string name)
        {
            uint crc = 0xFFFFFFFF;
            foreach (byte b in System.Text.Encoding.UTF8.GetBytes(name))
            {
                crc ^= b;
                for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320 : crc >> 1;
            }
            int hash = (int)~crc;
            s_Names[hash] = name;
            return hash;
        }

        public AnimatorControllerParameter[] parameters
        {
            get
            {
                var list = new List<AnimatorControllerParameter>();
                foreach (var pair in m_Parameters)
                    list.Add(new AnimatorControllerParameter(s_Names.TryGetValue(pair.Key, out string n) ? n : string.Empty, pair.Key, pair.Value.type));
                return list.ToArray();
            }
        }

        void Set(int id, AnimatorControllerParameterType type, object value) => m_Parameters[id] = (type, value);

        public void SetBool(int id, bool value) => Set(id, AnimatorControllerParameterType.Bool, value);
        public bool GetBool(int id) => m_Parameters.TryGetValue(id, out var p) && p.value is true;
        public void SetTrigger(int id) => Set(id, AnimatorControllerParameterType.Trigger, true);
        public void SetTrigger(string name) => SetTrigger(StringToHash(name));
        public void SetFloat(int id, float value) => Set(id, AnimatorControllerParameterType.Float, value);
        public float GetFloat(int id) => m_Parameters.TryGetValue(id, out var p) && p.value is float f ? f : 0f;
        public void ResetTrigger(int id) => Set(id, AnimatorControllerParameterType.Trigger, false);

        // Back to the default state: every parameter to its default (false).
        public void Rebind()
        {
            foreach (int id in new List<int>(m_Parameters.Keys))
                m_Parameters[id] = (m_Parameters[id].type, false);
        }

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) => default;
        public AnimatorStateInfo GetNextAnimatorStateInfo(int layerIndex) => default;
        public bool IsInTransition(int layerIndex) => false;
    }
}
