// Part of the Unity stand-in: the stand-in's frame loop for the host. Step(deltaTime) advances Time and runs one
// frame of every live MonoBehaviour (Start once, then FixedUpdate, Update, invokes and coroutines, LateUpdate,
// OnRenderObject for the main camera, OnGUI), then the Destroy calls that are due; Press/Release/MoveMouse are what
// Input reports; Quit raises Application.quitting.
namespace UnityEngine
{
    public static class EngineLoop
    {
        public static void Step(float deltaTime)
        {
            Time.Advance(deltaTime);
            MonoBehaviour[] live = MonoBehaviour.s_Live.ToArray();
            foreach (MonoBehaviour b in live)
                if (!b.m_Started && b.isActiveAndEnabled && !b.m_Destroyed)
                {
                    b.m_Started = true;
                    b.Send("Start");
                }
            Send(live, "FixedUpdate");
            Send(live, "Update");
            foreach (MonoBehaviour b in live)
                if (!b.m_Destroyed && b.gameObject.activeInHierarchy) b.StepWaiting();
            Send(live, "LateUpdate");
            Render(live);
            Send(live, "OnGUI");
            Object.FlushDestroys();
            Input.EndFrame();
        }

        static void Send(MonoBehaviour[] live, string message)
        {
            foreach (MonoBehaviour b in live)
                if (b.m_Started && !b.m_Destroyed && b.isActiveAndEnabled) b.Send(message);
        }

        // The frame's picture starts empty (GL's lines, GUI's labels); the main camera, if there is one, renders:
        // OnRenderObject is sent with Camera.current set to it.
        static void Render(MonoBehaviour[] live)
        {
            GL.NewFrame();
            GUI.NewFrame();
            Camera.current = Camera.main;
            if (Camera.current != null) Send(live, "OnRenderObject");
            Camera.current = null;
        }

        public static void Press(KeyCode key) => Input.Press(key);
        public static void Release(KeyCode key) => Input.Release(key);
        public static void MoveMouse(Vector3 position) => Input.mousePosition = position;
        public static void Quit() => Application.Quit();
    }
}
