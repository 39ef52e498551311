// Stand-in for the engine, written for this project: the frame driver. This whole file is the
// stand-in's own API (not the engine's): the start program and the tests call it to do the host's
// part, and read back what a frame recorded instead of rendering it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public struct DrawCall
    {
        public string shader;
        public int pass;
        public MeshTopology topology;
        public int vertexCount;
        public int instanceCount;
        public Dictionary<string, Array> buffers;   // per buffer name, the data the draw would read
    }

    public static class EngineDriver
    {
        public static float frameDeltaTime = 1 / 60f;

        public static readonly List<DrawCall> DrawCalls = new List<DrawCall>();
        public static readonly List<(Vector3 from, Vector3 to, Color color)> GizmoLines = new List<(Vector3, Vector3, Color)>(), DebugLines = new List<(Vector3, Vector3, Color)>();
        public static readonly List<(Vector3 center, float radius, Color color)> GizmoSpheres = new List<(Vector3, float, Color)>();
        public static readonly List<string> Labels = new List<string>();

        static readonly HashSet<KeyCode> pressed = new HashSet<KeyCode>();
        static readonly HashSet<KeyCode> holding = new HashSet<KeyCode>();
        static bool initialized;

        public static void Press(KeyCode key)
        {
            pressed.Add(key);
            holding.Add(key);
        }

        public static void Hold(KeyCode key)
        {
            holding.Add(key);
        }

        public static void Frames(int count)
        {
            for (var i = 0; i < count; i++)
            {
                Frame();
            }
        }

        public static void Frame()
        {
            if (!initialized)
            {
                initialized = true;
                RunInitializers();
            }
            ClearRecords();
            Time.frameCount++;
            Time.deltaTime = frameDeltaTime;
            Time.time += Time.deltaTime;

            Input.down.UnionWith(pressed);
            Input.held.UnionWith(holding);
            pressed.Clear();
            holding.Clear();

            // Start of every behaviour not yet started, then Update: both over the behaviours
            // live when the frame began, so ones added during Update wait for the next frame.
            var behaviours = Behaviours();
            foreach (var b in behaviours)
            {
                if (Runs(b) && !b.started)
                {
                    b.started = true;
                    Messages.Send(b, "Start");
                }
            }
            Send(behaviours, "Update");
            Send(Behaviours(), "OnRenderObject");
            Send(Behaviours(), "OnDrawGizmos");
            Send(Behaviours(), "OnDrawGizmosSelected");
            Send(Behaviours(), "OnGUI");

            Input.down.Clear();
            Input.held.Clear();
        }

        public static void Reset()
        {
            foreach (var o in Object.live.ToArray())
            {
                var root = o is Component c ? c.gameObject : o;
                if (!o.destroyed && !root.keepOnLoad)
                {
                    Object.DestroyImmediate(o);
                }
            }
            pressed.Clear();
            holding.Clear();
            Input.down.Clear();
            Input.held.Clear();
            ClearRecords();
            Material.currentPassMaterial = null;
            Time.frameCount = 0;
            Time.deltaTime = 0;
            Time.time = 0;
        }

        static void ClearRecords()
        {
            DrawCalls.Clear();
            GizmoLines.Clear();
            DebugLines.Clear();
            GizmoSpheres.Clear();
            Labels.Clear();
        }

        // Live enabled behaviours by [DefaultExecutionOrder] (lower first), then creation order.
        static List<MonoBehaviour> Behaviours()
        {
            return Object.live.OfType<MonoBehaviour>().Where(b => b.enabled).OrderBy(b => Messages.Order(b.GetType())).ToList();
        }

        static bool Runs(MonoBehaviour b) => !b.destroyed && b.enabled;

        static void Send(List<MonoBehaviour> behaviours, string message)
        {
            foreach (var b in behaviours)
            {
                if (Runs(b))
                {
                    Messages.Send(b, message);
                }
            }
        }

        // Runs every static [RuntimeInitializeOnLoadMethod] method once, as the engine does at start.
        static void RunInitializers()
        {
            // The engine loads every script assembly at start, so script assemblies that are
            // referenced but not yet touched are loaded first.
            var engine = typeof(EngineDriver).Assembly;
            bool IsScript(Assembly a) => a == engine || a.GetReferencedAssemblies().Any(r => r.Name == engine.GetName().Name);
            var scripts = new Queue<Assembly>(AppDomain.CurrentDomain.GetAssemblies().Where(IsScript));
            var found = new List<Assembly>();
            while (scripts.Count > 0)
            {
                var assembly = scripts.Dequeue();
                if (found.Contains(assembly))
                {
                    continue;
                }
                found.Add(assembly);
                foreach (var name in assembly.GetReferencedAssemblies())
                {
                    var referenced = Assembly.Load(name);
                    if (IsScript(referenced))
                    {
                        scripts.Enqueue(referenced);
                    }
                }
            }
            var methods = found.SelectMany(a => a.GetTypes())
                .SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                .Where(m => m.IsDefined(typeof(RuntimeInitializeOnLoadMethodAttribute), false));
            foreach (var method in methods.ToList())
            {
                method.Invoke(null, null);
            }
        }
    }
}
