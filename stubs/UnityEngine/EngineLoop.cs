/*
 * Stand-in for the Unity engine (UnityEngine.CoreModule), not the engine itself: the part of the
 * engine that a host program calls to run frames. Each frame advances game time, calls Start
 * before a behaviour's first Update, then Update, steps the coroutines, calls LateUpdate and
 * carries out the destroys that are due (OnDestroy first). Awake is called when a component is
 * added. An exception inside one of these calls is logged and the frame goes on, as in Unity.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class EngineLoop
    {
        /// <summary>Seconds of game time one frame lasts.</summary>
        public const float FrameTime = 0.02f;

        internal static readonly List<GameObject> Objects = new List<GameObject>();
        internal static readonly List<Coroutine> Coroutines = new List<Coroutine>();
        private static readonly List<Component> components = new List<Component>();
        private static readonly HashSet<Component> started = new HashSet<Component>();
        private static readonly List<KeyValuePair<Object, float>> destroys = new List<KeyValuePair<Object, float>>();
        private static readonly Dictionary<string, MethodInfo> messages = new Dictionary<string, MethodInfo>();

        /// <summary>Runs frames until the given seconds of game time have passed.</summary>
        public static void Run(float seconds)
        {
            int frames = Math.Max(1, (int)Math.Round(seconds / FrameTime));
            for (int i = 0; i < frames; i++)
            {
                Frame();
            }
        }

        /// <summary>The host presses a key: Input.GetKeyDown reads it as down in the next frame.</summary>
        public static void Press(KeyCode key)
        {
            Input.pressed[key] = Time.frameCount + 1;
        }

        public static void Frame()
        {
            Time.frameCount++;
            Time.deltaTime = FrameTime;
            Time.time += FrameTime;

            foreach (Component c in Running())
            {
                if (started.Add(c))
                {
                    Send(c, "Start");
                }
            }
            foreach (Component c in Running())
            {
                Send(c, "Update");
            }
            foreach (Coroutine coroutine in Coroutines.ToArray())
            {
                if (Coroutines.Contains(coroutine) && coroutine.resumeAt <= Time.time
                    && coroutine.resumeFrame <= Time.frameCount && Live(coroutine.owner))
                {
                    Step(coroutine);
                }
            }
            foreach (Component c in Running())
            {
                Send(c, "LateUpdate");
            }
            foreach (KeyValuePair<Object, float> due in destroys.Where(d => d.Value <= Time.time).ToArray())
            {
                destroys.Remove(due);
                DestroyNow(due.Key);
            }
        }

        internal static void Added(Component component)
        {
            components.Add(component);
            if (component is MonoBehaviour && component.gameObject.activeSelf)
            {
                Send(component, "Awake");
            }
        }

        internal static void ScheduleDestroy(Object obj, float at)
        {
            destroys.Add(new KeyValuePair<Object, float>(obj, at));
        }

        /// <summary>Runs a coroutine to its next yield: null waits a frame, WaitForSeconds its time,
        /// and a yielded IEnumerator runs inside it first.</summary>
        internal static void Step(Coroutine coroutine)
        {
            while (coroutine.steps.Count > 0)
            {
                IEnumerator top = coroutine.steps.Peek();
                bool more;
                try
                {
                    more = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    Coroutines.Remove(coroutine);
                    return;
                }
                if (!more)
                {
                    coroutine.steps.Pop();
                    continue;
                }
                object yielded = top.Current;
                if (yielded is IEnumerator nested)
                {
                    coroutine.steps.Push(nested);
                    continue;
                }
                coroutine.resumeFrame = Time.frameCount + 1;
                coroutine.resumeAt = yielded is WaitForSeconds wait ? Time.time + wait.seconds : 0f;
                return;
            }
            Coroutines.Remove(coroutine);
        }

        private static bool Live(Component c)
        {
            return !c.destroyed && c.gameObject != null && !c.gameObject.destroyed && c.gameObject.activeSelf;
        }

        private static Component[] Running()
        {
            return components.Where(c => c is MonoBehaviour mb && mb.enabled && Live(c)).ToArray();
        }

        private static void DestroyNow(Object obj)
        {
            if (obj.destroyed)
            {
                return;
            }
            GameObject go = obj as GameObject;
            if (go != null)
            {
                foreach (Component c in go.components.ToArray())
                {
                    DestroyNow(c);
                }
                Objects.Remove(go);
                go.destroyed = true;
                return;
            }
            Component component = (Component)obj;
            if (component is MonoBehaviour)
            {
                Send(component, "OnDestroy");
            }
            component.destroyed = true;
            components.Remove(component);
            component.gameObject.components.Remove(component);
            Coroutines.RemoveAll(c => c.owner == component);
        }

        /// <summary>Calls a message method (any access, the most derived one) if the type has it.</summary>
        private static void Send(Component target, string message)
        {
            MethodInfo method = Find(target.GetType(), message);
            if (method == null)
            {
                return;
            }
            try
            {
                method.Invoke(target, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
            }
        }

        private static MethodInfo Find(Type type, string message)
        {
            string key = type.AssemblyQualifiedName + ":" + message;
            if (!messages.TryGetValue(key, out MethodInfo method))
            {
                for (Type t = type; t != null && method == null; t = t.BaseType)
                {
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic
                        | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                }
                messages[key] = method;
            }
            return method;
        }
    }
}
