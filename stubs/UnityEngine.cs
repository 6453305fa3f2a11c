// Stand-in for UnityEngine's object model, with no engine behind it: GameObject trees with
// components, Awake/Start/Update and coroutines stepped by Engine.Step, Unity's null test,
// Destroy, Instantiate and FindObjectOfType(s).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags { HideAndDontSave = 61 }

    public class Object
    {
        internal bool destroyed;
        public virtual string name { get; set; } = "";
        public HideFlags hideFlags { get; set; }

        public static implicit operator bool(Object o) => !(o is null) && !o.destroyed;
        public static bool operator ==(Object a, Object b) => a ? ReferenceEquals(a, b) : !b;
        public static bool operator !=(Object a, Object b) => !(a == b);

        /// <summary>
        /// Does nothing in this stub, unlike Unity, where the target survives scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        /// <summary>
        /// Destruction takes effect at once in this stub, so the object tests as null right after
        /// the call, whereas Unity waits until the end of the current frame.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (!obj) return;
            if (obj is GameObject go)
            {
                go.transform.SetParent(null, false);
                go.Kill();
            }
            else if (obj is Component c)
            {
                c.gameObject.components.Remove(c);
                c.destroyed = true;
            }
            else obj.destroyed = true;
        }

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();

        public static T[] FindObjectsOfType<T>() where T : Object =>
            Engine.Live().SelectMany(go => go.components).OfType<T>().ToArray();

        public static T Instantiate<T>(T original) where T : Object => (T)Engine.Clone(original, null, null);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent)
            where T : Object => (T)Engine.Clone(original, parent, t => { t.position = position; t.rotation = rotation; });
    }

    public class ScriptableObject : Object { }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool active = true;
        public int layer;
        public string tag = "Untagged";
        public Transform transform { get; }

        public GameObject() : this("New Game Object") { }

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            components.Add(transform);
            Engine.objects.Add(this);
        }

        public bool activeSelf => active;
        public bool activeInHierarchy => active && (!transform.parent || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            active = value;
            // Only Awake is sent on activation in this stub; Unity also calls OnEnable, and
            // OnDisable on deactivation.
            if (activeInHierarchy) Engine.AwakeTree(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            components.Add(component);
            if (activeInHierarchy) Engine.Awake(component);
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public T GetComponentInChildren<T>(bool includeInactive = false) =>
            GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) =>
            Tree().Where(go => includeInactive || go.activeInHierarchy)
                .SelectMany(go => go.components).OfType<T>().ToArray();

        internal IEnumerable<GameObject> Tree() =>
            new[] { this }.Concat(transform.children.SelectMany(child => child.gameObject.Tree()));

        internal void Kill()
        {
            foreach (var child in transform.children.ToList()) child.gameObject.Kill();
            foreach (var component in components) component.destroyed = true;
            destroyed = true;
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            var mesh = new Mesh { name = type.ToString() };
            var corners = new List<Vector3>();
            foreach (var x in new[] { -.5f, .5f })
                foreach (var y in new[] { -.5f, .5f })
                    foreach (var z in new[] { -.5f, .5f })
                        corners.Add(new Vector3(x, y, z));
            mesh.vertices = corners.ToArray();
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            // The mesh holds only the eight corners of a unit cube, with no triangles, for every
            // primitive type. Each primitive gets a BoxCollider, even a cylinder, whereas Unity
            // gives each primitive its full mesh and a cylinder a CapsuleCollider.
            go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("HDRP/Lit"));
            go.AddComponent<BoxCollider>();
            return go;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
    }

    public sealed class Coroutine
    {
        internal IEnumerator routine;
        internal double resumeAt;
        internal int resumeFrame;
    }

    public sealed class WaitForSeconds
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) => this.seconds = seconds;
    }

    public class MonoBehaviour : Component
    {
        internal readonly List<Coroutine> coroutines = new List<Coroutine>();
        internal bool awoken, started;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var coroutine = new Coroutine { routine = routine };
            coroutines.Add(coroutine);
            Advance(coroutine);
            return coroutine;
        }

        public void StopAllCoroutines() => coroutines.Clear();

        internal void Advance(Coroutine coroutine)
        {
            if (!coroutine.routine.MoveNext())
            {
                coroutines.Remove(coroutine);
                return;
            }
            coroutine.resumeAt = Engine.now + (coroutine.routine.Current is WaitForSeconds wait ? wait.seconds : 0);
            coroutine.resumeFrame = Engine.frame + 1;
        }
    }

    public static class Time
    {
        public static float unscaledTime => (float)Engine.now;
    }

    public static class Application
    {
        /// <summary>Where this peer keeps its saves (ES3).</summary>
        public static string persistentDataPath = ".";
    }

    public static class Debug
    {
        /// <summary>Where this game instance prints; the example points it at its own output.</summary>
        public static Action<string> Output = Console.WriteLine;
        public static void Log(object message) => Output(message?.ToString());
    }

    /// <summary>The frame loop that the engine would run; the example steps it.</summary>
    public static class Engine
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static double now;
        internal static int frame;

        internal static IEnumerable<GameObject> Live()
        {
            objects.RemoveAll(go => !go);
            return objects.Where(go => go.activeInHierarchy).ToList();
        }

        public static void Step(float seconds)
        {
            frame++;
            now += seconds;
            var behaviours = Live().SelectMany(go => go.components).OfType<MonoBehaviour>().ToList();
            foreach (var behaviour in behaviours)
            {
                if (!behaviour || !behaviour.gameObject.activeInHierarchy) continue;
                if (!behaviour.started)
                {
                    behaviour.started = true;
                    Call(behaviour, "Start");
                }
                Call(behaviour, "Update");
            }
            foreach (var behaviour in behaviours)
                foreach (var coroutine in behaviour.coroutines.ToList())
                    if (behaviour && behaviour.gameObject.activeInHierarchy && behaviour.coroutines.Contains(coroutine)
                        && frame >= coroutine.resumeFrame && now >= coroutine.resumeAt - 1e-6)
                        behaviour.Advance(coroutine);
        }

        internal static void Awake(Component component)
        {
            if (component is MonoBehaviour behaviour && !behaviour.awoken)
            {
                behaviour.awoken = true;
                Call(behaviour, "Awake");
            }
        }

        internal static void AwakeTree(GameObject root)
        {
            foreach (var go in root.Tree().Where(go => go.activeInHierarchy).ToList())
                foreach (var component in go.components.ToList())
                    Awake(component);
        }

        private static void Call(MonoBehaviour behaviour, string message)
        {
            for (var type = behaviour.GetType(); type != typeof(MonoBehaviour); type = type.BaseType)
            {
                var method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic
                    | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (method == null) continue;
                try { method.Invoke(behaviour, null); }
                catch (TargetInvocationException ex) { throw ex.InnerException; }
                return;
            }
        }

        /// <summary>
        /// Copies a GameObject tree with its components' fields (references inside the tree point at
        /// the copies), or a Mesh. Awake runs once the copy is placed, if it is active.
        /// </summary>
        internal static Object Clone(Object original, Transform parent, Action<Transform> place)
        {
            // Only meshes and GameObject or Component trees can be copied in this stub: any other
            // Object fails the Component cast below, whereas Unity's Instantiate copies any
            // Object.
            if (original is Mesh mesh)
                return new Mesh { name = mesh.name, vertices = mesh.vertices.ToArray(), uv = mesh.uv?.ToArray(),
                    triangles = mesh.triangles?.ToArray(), normals = mesh.normals?.ToArray() };
            var root = original as GameObject ?? ((Component)original).gameObject;
            var map = new Dictionary<Object, Object>();
            foreach (var go in root.Tree())
            {
                var copy = new GameObject(go == root ? go.name + "(Clone)" : go.name)
                    { layer = go.layer, tag = go.tag, active = go.active, hideFlags = go.hideFlags };
                map[go] = copy;
                map[go.transform] = copy.transform;
                copy.transform.localPosition = go.transform.localPosition;
                copy.transform.localRotation = go.transform.localRotation;
                copy.transform.localScale = go.transform.localScale;
                if (go != root) copy.transform.SetParent((Transform)map[go.transform.parent], false);
                foreach (var component in go.components.Where(c => !(c is Transform)))
                {
                    var made = (Component)Activator.CreateInstance(component.GetType(), true);
                    made.gameObject = copy;
                    copy.components.Add(made);
                    map[component] = made;
                }
            }
            foreach (var pair in map.Where(p => p.Key is Component && !(p.Key is Transform)))
                for (var type = pair.Key.GetType(); type != typeof(MonoBehaviour) && type != typeof(Component); type = type.BaseType)
                    foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (field.Attributes.HasFlag(FieldAttributes.NotSerialized)) continue;
                        var value = field.GetValue(pair.Key);
                        field.SetValue(pair.Value, value is Object o && map.TryGetValue(o, out var mapped) ? mapped : value);
                    }
            var result = (GameObject)map[root];
            result.transform.SetParent(parent, false);
            place?.Invoke(result.transform);
            if (result.activeInHierarchy) AwakeTree(result);
            return original is GameObject ? result : map[original];
        }
    }
}

namespace UnityEngine.Events
{
    /// <summary>Nothing here adds listeners: the dispenser hands its trigger fresh events.</summary>
    public class UnityEvent<T0>
    {
        /// <summary>
        /// Empty in this stub, so no listener is ever called, unlike Unity, which calls every
        /// listener added.
        /// </summary>
        public void Invoke(T0 arg) { }
    }
}
