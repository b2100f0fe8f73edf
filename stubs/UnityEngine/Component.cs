/*
 * Stand-in for the Unity engine (UnityEngine.CoreModule), not the engine itself: components,
 * behaviours that can be switched off, and scripts with coroutines.
 */
using System.Collections;

namespace UnityEngine
{
    public class Component : Object
    {
        internal GameObject owner;

        public GameObject gameObject
        {
            get { return owner; }
        }

        public override string name
        {
            get { return owner == null ? base.name : owner.name; }
            set { if (owner == null) base.name = value; else owner.name = value; }
        }

        public Component GetComponent(System.Type type)
        {
            return owner.GetComponent(type);
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    /// <summary>A running coroutine, as StartCoroutine returns it.</summary>
    public sealed class Coroutine
    {
        internal readonly MonoBehaviour owner;
        internal readonly System.Collections.Generic.Stack<IEnumerator> steps = new System.Collections.Generic.Stack<IEnumerator>();
        internal float resumeAt;
        internal int resumeFrame;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            steps.Push(routine);
        }
    }

    /// <summary>Waits the given seconds of game time in a coroutine.</summary>
    public sealed class WaitForSeconds
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds)
        {
            this.seconds = seconds;
        }
    }

    public class MonoBehaviour : Behaviour
    {
        /// <summary>Runs the routine up to its first yield now, then steps it after each Update.</summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            Coroutine coroutine = new Coroutine(this, routine);
            EngineLoop.Coroutines.Add(coroutine);
            EngineLoop.Step(coroutine);
            return coroutine;
        }

        public void StopAllCoroutines()
        {
            EngineLoop.Coroutines.RemoveAll(c => c.owner == this);
        }
    }
}
