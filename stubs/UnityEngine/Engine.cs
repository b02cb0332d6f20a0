// Stands in for Unity's player loop: the frame, Time, Input and Screen.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>stand-in only: what the host calls to run Unity's frames.</summary>
    public static class Engine
    {
        private static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();
        internal static readonly List<Camera> Cameras = new List<Camera>();
        internal static readonly List<Collider> Colliders = new List<Collider>();
        internal static readonly List<GameObject> Roots = new List<GameObject>();
        private static readonly Dictionary<(Type, string), MethodInfo> Methods = new Dictionary<(Type, string), MethodInfo>();
        private static float _fixedTime;

        internal static void Register(Component component)
        {
            if (component is Transform transform) Roots.Add(transform.gameObject);
            if (component is MonoBehaviour behaviour) Behaviours.Add(behaviour);
            if (component is Camera camera) Cameras.Add(camera);
            if (component is Collider collider) Colliders.Add(collider);
        }

        internal static void Unregister(Component component)
        {
            if (component is MonoBehaviour behaviour) Behaviours.Remove(behaviour);
            if (component is Camera camera) Cameras.Remove(camera);
            if (component is Collider collider) Colliders.Remove(collider);
        }

        /// <summary>Calls a Unity message (Awake, Update...) by name, as Unity does; an exception is logged, not thrown.</summary>
        internal static void Call(MonoBehaviour behaviour, string message)
        {
            MethodInfo method = Find(behaviour.GetType(), message);
            if (method == null) return;
            try
            {
                method.Invoke(behaviour, null);
            }
            catch (TargetInvocationException ex)
            {
                Console.WriteLine("[Exception] " + behaviour.GetType().Name + "." + message + ": " + ex.InnerException);
            }
        }

        private static MethodInfo Find(Type type, string message)
        {
            if (Methods.TryGetValue((type, message), out MethodInfo found)) return found;
            for (Type t = type; t != null && found == null; t = t.BaseType)
                found = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                    null, Type.EmptyTypes, null);
            Methods[(type, message)] = found;
            return found;
        }

        private static void Each(string message)
        {
            foreach (MonoBehaviour behaviour in Behaviours.ToArray())
            {
                if (behaviour.destroyed || !behaviour.awoken || !behaviour.isActiveAndEnabled) continue;
                if (!behaviour.started)
                {
                    behaviour.started = true;
                    Call(behaviour, "Start");
                }
                Call(behaviour, message);
            }
        }

        /// <summary>One frame: FixedUpdate at its own step, Update, LateUpdate, the cameras' render, OnGUI.</summary>
        public static void RunFrame(float deltaTime = 1f / 60f)
        {
            Time.frameCount++;
            Time.unscaledDeltaTime = deltaTime;
            Time.unscaledTime += deltaTime;
            float scaled = deltaTime * Time.timeScale;
            Time.time += scaled;
            _fixedTime += scaled;
            // Unlike Unity, there is no Time.maximumDeltaTime cap: a long deltaTime runs every
            // fixed step it covers, all within this frame.
            while (_fixedTime >= Time.fixedDeltaTime)
            {
                _fixedTime -= Time.fixedDeltaTime;
                Time.deltaTime = Time.fixedDeltaTime;
                Each("FixedUpdate");
            }
            Time.deltaTime = scaled;
            Each("Update");
            Each("LateUpdate");
            foreach (Camera camera in Cameras.ToArray())
                if (camera.isActiveAndEnabled) Camera.onPostRender?.Invoke(camera);
            GUI.Drawn.Clear();
            GUI.color = Color.white;
            GUI.matrix = Matrix4x4.identity;
            // OnGUI runs once per frame, with a Repaint event only; Unity calls it at least twice,
            // for Layout and Repaint, plus once for each input event.
            Event.current = new Event { type = EventType.Repaint };
            Each("OnGUI");
            Event.current = null;
            Input.EndFrame();
        }

        public static void RunFrames(int count, float deltaTime = 1f / 60f)
        {
            for (int i = 0; i < count; i++) RunFrame(deltaTime);
        }

        /// <summary>Destroys every object of the scene, as loading an empty scene would.</summary>
        public static void Clear()
        {
            foreach (GameObject root in Roots.ToArray())
                if (root != null && root.transform.parent == null) Object.Destroy(root);
            Roots.Clear();
            Input.ReleaseAll();
        }
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static float time { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; internal set; }
    }

    public static class Screen
    {
        /// <summary>Set by the host (stand-in only setter).</summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public static class Input
    {
        private static readonly HashSet<KeyCode> Held = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> Down = new HashSet<KeyCode>();
        private static readonly Dictionary<string, float> Axes = new Dictionary<string, float>();

        public static bool GetKey(KeyCode key) => Held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => Down.Contains(key);
        public static float GetAxis(string axis) => Axes.TryGetValue(axis, out float value) ? value : 0f;
        public static Vector2 mouseScrollDelta => new Vector2(0f, GetAxis("Mouse ScrollWheel"));

        /// <summary>stand-in only: the host presses a key; it counts as down for the next frame.</summary>
        public static void Press(KeyCode key)
        {
            if (Held.Add(key)) Down.Add(key);
        }

        /// <summary>stand-in only: the host lets a key go.</summary>
        public static void Release(KeyCode key)
        {
            Held.Remove(key);
        }

        /// <summary>stand-in only: an axis ("Mouse X", "Mouse Y", "Mouse ScrollWheel", the stick's sideways "Horizontal")
        /// for the next frame.</summary>
        public static void SetAxis(string axis, float value) => Axes[axis] = value;

        internal static void EndFrame()
        {
            Down.Clear();
            Axes.Clear();
        }

        internal static void ReleaseAll()
        {
            Held.Clear();
            EndFrame();
        }
    }
}
