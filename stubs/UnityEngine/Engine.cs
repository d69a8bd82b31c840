// Stand-in for the Unity engine, which this machine lacks: objects, components, coroutines and the
// frame loop, with only the members that the kit, the example and the tests call. StubEngine is the
// stand-in's own entry: the host program runs frames through it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;

        public string name { get; set; }

        private static bool IsNull(Object o) => ReferenceEquals(o, null) || o.destroyed;

        // As in Unity, a destroyed object compares equal to null.
        public static bool operator ==(Object a, Object b) => IsNull(a) ? IsNull(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && destroyed;
        public override int GetHashCode() => base.GetHashCode();

        /// <summary>
        /// Destruction happens at once here, while Unity defers it to the end of the current frame.
        /// Destroying a Transform is silently ignored in this stub.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj is GameObject go)
                go.DestroyTree();
            else if (obj is Component c && !(c is Transform))
            {
                c.destroyed = true;
                c.gameObject.components.Remove(c);
            }
        }

        /// <summary>
        /// Only GameObjects built from Resources prefabs can be copied here, whereas Unity clones
        /// any object.
        /// </summary>
        public static T Instantiate<T>(T original) where T : Object
        {
            if (original is GameObject go && go.prefabText != null)
                return (T)(Object)Resources.Build(go.prefabText, go.name + "(Clone)");
            throw new NotSupportedException("The stand-in instantiates prefabs from Resources only");
        }

        /// <summary>
        /// Does nothing in this stub, which has no scene loading.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> scene = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        internal string prefabText;

        public int layer { get; set; }
        // Every object carries a RectTransform here, which stands for both Transform and RectTransform.
        public Transform transform { get; }

        public GameObject() : this("New Game Object") { }

        public GameObject(string name) : this(name, true) { }

        internal GameObject(string name, bool inScene)
        {
            this.name = name;
            transform = new RectTransform { gameObject = this };
            components.Add(transform);
            if (inScene)
                scene.Add(this);
        }

        public static GameObject Find(string name) => scene.FirstOrDefault(g => g.name == name);

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            if (typeof(Transform).IsAssignableFrom(type))
                return transform;
            Component c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            c.name = name;
            components.Add(c);
            // Only OnEnable is sent. Awake and Start, which Unity calls on a new component, never
            // run here.
            c.SendMessage("OnEnable");
            return c;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public T GetComponentInChildren<T>()
        {
            T found = GetComponent<T>();
            foreach (Transform child in ((RectTransform)transform).children)
                if (found == null)
                    found = child.gameObject.GetComponentInChildren<T>();
            return found;
        }

        internal void SendMessage(string method)
        {
            foreach (Component c in components.ToArray())
                c.SendMessage(method);
        }

        internal void DestroyTree()
        {
            foreach (Transform child in ((RectTransform)transform).children.ToArray())
                child.gameObject.DestroyTree();
            transform.SetParent(null, false);
            foreach (Component c in components)
                c.destroyed = true;
            destroyed = true;
            scene.Remove(this);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        /// <summary>
        /// Frames call this override instead of Update, so a MonoBehaviour's own Update method is
        /// never run by this stub, unlike in Unity.
        /// </summary>
        internal virtual void FrameUpdate() { }

        internal void SendMessage(string method)
        {
            MethodInfo m = GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            m?.Invoke(this, null);
        }
    }

    public class Behaviour : Component { }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine) => StubEngine.Start(this, routine);

        public Coroutine StartCoroutine(string methodName)
        {
            MethodInfo m = GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            return StartCoroutine((IEnumerator)m.Invoke(this, null));
        }
    }

    public class YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour owner;
        internal IEnumerator routine;
        internal bool finished;
        internal double resumeAt;
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public class AsyncOperation : YieldInstruction
    {
        public virtual bool isDone => true;
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        /// <summary>
        /// The required type is ignored: unlike in Unity, adding the component does not add the one
        /// it requires.
        /// </summary>
        public RequireComponent(Type requiredComponent) { }
    }

    /// <summary>
    /// The stand-in's frame loop, driven by the host program: each frame updates the components,
    /// then resumes the coroutines whose yield is over.
    /// </summary>
    public static class StubEngine
    {
        private static readonly List<Coroutine> coroutines = new List<Coroutine>();
        private static readonly Stopwatch clock = Stopwatch.StartNew();

        internal static double Now => clock.Elapsed.TotalSeconds;

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            Coroutine co = new Coroutine { owner = owner, routine = routine };
            Step(co);
            if (!co.finished)
                coroutines.Add(co);
            return co;
        }

        private static void Step(Coroutine co)
        {
            try
            {
                co.finished = !co.routine.MoveNext();
            }
            catch (Exception e)
            {
                Debug.LogError("Exception in coroutine: " + e);
                co.finished = true;
            }
            if (!co.finished && co.routine.Current is WaitForSeconds wait)
                co.resumeAt = Now + wait.seconds;
        }

        private static bool CanResume(Coroutine co)
        {
            switch (co.routine.Current)
            {
                case WaitForSeconds _: return Now >= co.resumeAt;
                case AsyncOperation op: return op.isDone;
                // Any other yield, a Coroutine included, resumes on the next frame, whereas Unity
                // waits for a yielded Coroutine to finish.
                default: return true;
            }
        }

        public static void RunFrame()
        {
            foreach (GameObject go in GameObject.scene.ToArray())
                foreach (Component c in go.components.ToArray())
                    if (c != null)
                        c.FrameUpdate();
            foreach (Coroutine co in coroutines.ToArray())
            {
                if (co.owner == null)
                    co.finished = true;
                else if (CanResume(co))
                    Step(co);
                if (co.finished)
                    coroutines.Remove(co);
            }
        }

        /// <summary>
        /// Runs frames, about a hundred a second, until the condition holds (true) or the time is
        /// over (false).
        /// </summary>
        public static bool RunUntil(Func<bool> condition, float seconds)
        {
            double end = Now + seconds;
            while (!condition())
            {
                if (Now > end)
                    return false;
                RunFrame();
                System.Threading.Thread.Sleep(10);
            }
            return true;
        }

        /// <summary>
        /// Destroys every object and stops every coroutine, as a fresh start of the game would.
        /// </summary>
        public static void Reset()
        {
            foreach (GameObject go in GameObject.scene.ToArray())
                go.DestroyTree();
            coroutines.Clear();
        }
    }
}
