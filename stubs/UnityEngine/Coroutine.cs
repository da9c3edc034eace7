// Stand-in for UnityEngine.Coroutine and the yield instructions (YieldInstruction, WaitForSeconds,
// WaitForSecondsRealtime): an IEnumerator stepped once per frame by its MonoBehaviour.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class YieldInstruction
    {
    }

    public sealed partial class WaitForSeconds : YieldInstruction
    {
        internal readonly float m_Seconds;
        public WaitForSeconds(float seconds) { m_Seconds = seconds; }
    }

    public sealed partial class WaitForSecondsRealtime
    {
        internal readonly float m_Seconds;
        public WaitForSecondsRealtime(float time) { m_Seconds = time; }
    }

    public sealed partial class Coroutine : YieldInstruction
    {
        // A yielded IEnumerator runs inside this coroutine, on top of the one that yielded it.
        readonly Stack<IEnumerator> m_Stack = new Stack<IEnumerator>();
        internal bool m_Done;
        int m_LastFrame = -1;
        float m_WaitUntil;
        double m_WaitUntilReal;
        Coroutine m_WaitFor;

        internal Coroutine(IEnumerator routine) { m_Stack.Push(routine); }

        // At most one step a frame, and only once what it waits for is over.
        internal bool Ready => !m_Done && m_LastFrame != Time.frameCount && Time.time >= m_WaitUntil
            && Time.realtimeSinceStartupAsDouble >= m_WaitUntilReal && (m_WaitFor == null || m_WaitFor.m_Done);

        internal void Advance()
        {
            m_LastFrame = Time.frameCount;
            m_WaitFor = null;
            while (m_Stack.Count > 0)
            {
                IEnumerator top = m_Stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    break;
                }
                if (!more)
                {
                    m_Stack.Pop();
                    continue;
                }
                switch (top.Current)
                {
                    case IEnumerator inner: m_Stack.Push(inner); continue;
                    case WaitForSeconds wait: m_WaitUntil = Time.time + wait.m_Seconds; break;
                    case WaitForSecondsRealtime wait: m_WaitUntilReal = Time.realtimeSinceStartupAsDouble + wait.m_Seconds; break;
                    case Coroutine other: m_WaitFor = other; break;
                }
                return;
            }
            m_Stack.Clear();
            m_Done = true;
        }
    }
}
