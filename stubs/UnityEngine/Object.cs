/*
 * Stand-in for the Unity engine (UnityEngine.CoreModule), not the engine itself: the base of every
 * engine object, with Unity's rule that a destroyed object compares equal to null.
 */
using System;
using System.Linq;

namespace UnityEngine
{
    public class Object
    {
        /// <summary>Set by the engine once the object is really destroyed.</summary>
        internal bool destroyed;
        private string ownName = "";

        public virtual string name
        {
            get { return ownName; }
            set { ownName = value; }
        }

        /// <summary>Destroys the object at the end of the current frame.</summary>
        public static void Destroy(Object obj)
        {
            Destroy(obj, 0f);
        }

        /// <summary>Destroys the object once t seconds of game time have passed.</summary>
        public static void Destroy(Object obj, float t)
        {
            if ((object)obj != null)
            {
                EngineLoop.ScheduleDestroy(obj, Time.time + Math.Max(0f, t));
            }
        }

        /// <summary>A live active object of the type: a component or a GameObject.</summary>
        public static Object FindAnyObjectByType(Type type)
        {
            foreach (GameObject go in EngineLoop.Objects.ToArray())
            {
                if (go.destroyed || !go.activeSelf)
                {
                    continue;
                }
                if (type.IsInstanceOfType(go))
                {
                    return go;
                }
                Component found = go.GetComponent(type);
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }

        public static T FindAnyObjectByType<T>() where T : Object
        {
            return (T)FindAnyObjectByType(typeof(T));
        }

        public static bool operator ==(Object x, Object y)
        {
            bool xNull = (object)x == null || x.destroyed;
            bool yNull = (object)y == null || y.destroyed;
            if (xNull || yNull)
            {
                return xNull && yNull;
            }
            return ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y)
        {
            return !(x == y);
        }

        public static implicit operator bool(Object exists)
        {
            return exists != null;
        }

        public override bool Equals(object other)
        {
            return other is Object o ? this == o : other == null && destroyed;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        public override string ToString()
        {
            return name + " (" + GetType().Name + ")";
        }
    }
}
