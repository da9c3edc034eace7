// Stand-in for UnityEngine.MonoBehaviour, a type of the Unity engine: a script component whose messages (Awake, OnEnable,
// Start, Update, ..., OnDestroy, found by reflection also when private) the frame loop (EngineLoop) sends; coroutines
// and Invoke.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public partial class MonoBehaviour : Behaviour
    {
        // Every awoken, not yet destroyed script, in the order they woke.
        internal static readonly List<MonoBehaviour> s_Live = new List<MonoBehaviour>();
        static readonly Dictionary<(Type, string), MethodInfo> s_Messages = new Dictionary<(Type, string), MethodInfo>();

        internal bool m_Awoken;
        internal bool m_Started;
        bool m_OnEnableSent;
        readonly List<Coroutine> m_Coroutines = new List<Coroutine>();
        readonly List<(string method, float at, float repeat)> m_Invokes = new List<(string, float, float)>();

        // Brings Awake/OnEnable/OnDisable up to date with the object's active flag and this script's enabled flag.
        internal void Refresh()
        {
            if (m_Destroyed || m_GameObject == null) return;
            bool active = m_GameObject.activeInHierarchy;
            if (active && !m_Awoken)
            {
                m_Awoken = true;
                s_Live.Add(this);
                Send("Awake");
                if (m_Destroyed) return;
                active = m_GameObject.activeInHierarchy;
            }
            bool on = active && m_Enabled;
            if (on && !m_OnEnableSent)
            {
                m_OnEnableSent = true;
                Send("OnEnable");
            }
            else if (!on && m_OnEnableSent)
            {
                m_OnEnableSent = false;
                Send("OnDisable");
            }
            // An inactive object's coroutines stop; a disabled script's go on.
            if (!active) m_Coroutines.Clear();
        }

        // Destroyed: OnDisable, OnDestroy (if it ever woke), and out of the loop.
        internal void Retire()
        {
            if (m_OnEnableSent)
            {
                m_OnEnableSent = false;
                Send("OnDisable");
            }
            if (m_Awoken) Send("OnDestroy");
            s_Live.Remove(this);
            m_Coroutines.Clear();
            m_Invokes.Clear();
        }

        // Calls the parameterless message method of that name, if the script has one; an exception is logged, as the
        // engine does, and the frame goes on.
        internal void Send(string message)
        {
            Type type = GetType();
            if (!s_Messages.TryGetValue((type, message), out MethodInfo method))
            {
                for (Type t = type; method == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                        null, Type.EmptyTypes, null);
                s_Messages[(type, message)] = method;
            }
            if (method == null) return;
            object result;
            try { result = method.Invoke(this, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); return; }
            if (result is IEnumerator routine) StartCoroutine(routine);
        }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var coroutine = new Coroutine(routine);
            coroutine.Advance();
            if (!coroutine.m_Done) m_Coroutines.Add(coroutine);
            return coroutine;
        }

        public void Invoke(string methodName, float time) => m_Invokes.Add((methodName, Time.time + time, -1f));
        public void InvokeRepeating(string methodName, float time, float repeatRate) => m_Invokes.Add((methodName, Time.time + time, repeatRate));

        // One frame of waiting work: due invokes, then coroutines that are ready to go on.
        internal void StepWaiting()
        {
            for (int i = 0; i < m_Invokes.Count && !m_Destroyed; i++)
            {
                var (method, at, repeat) = m_Invokes[i];
                if (at > Time.time) continue;
                if (repeat >= 0f) m_Invokes[i] = (method, at + Math.Max(repeat, 0.0001f), repeat);
                else m_Invokes.RemoveAt(i--);
                Send(method);
            }
            foreach (Coroutine coroutine in m_Coroutines.ToArray())
            {
                if (m_Destroyed) return;
                if (coroutine.Ready) coroutine.Advance();
            }
            m_Coroutines.RemoveAll(c => c.m_Done);
        }
    }
}
