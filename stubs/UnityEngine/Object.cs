// Stands in for the Unity engine's Object, Component, MonoBehaviour and HideInInspector. A destroyed
// or null Object converts to false; Destroy acts at the end of the frame, DestroyImmediate at once.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public virtual string name { get; set; }

        internal bool m_destroyed;

        public override string ToString()
        {
            return name + " (" + GetType().FullName + ")";
        }

        public static implicit operator bool(Object o)
        {
            return !ReferenceEquals(o, null) && !o.m_destroyed;
        }

        public static void Destroy(Object o)
        {
            if (o) EngineLoop.ms_pending_destroy.Add(o);
        }

        public static void DestroyImmediate(Object o)
        {
            if (o) o.DestroyNow();
        }

        internal virtual void DestroyNow()
        {
            m_destroyed = true;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform { get { return gameObject.transform; } }
        public override string name { get { return gameObject.name; } set { gameObject.name = value; } }

        public T GetComponent<T>() where T : Component
        {
            return gameObject.GetComponent<T>();
        }

        internal override void DestroyNow()
        {
            gameObject.m_components.Remove(this);
            base.DestroyNow();
        }
    }

    // The engine sends its messages by name to any method, private ones included.
    public class MonoBehaviour : Component
    {
        internal bool m_started;

        internal void SendMessageByName(string message)
        {
            for (Type t = GetType(); t != typeof(MonoBehaviour); t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m != null)
                {
                    m.Invoke(this, null);
                    return;
                }
            }
        }

        internal override void DestroyNow()
        {
            // Both messages go out here even for a behaviour whose object is inactive. Unity sends
            // OnDisable only to an enabled, active behaviour, and OnDestroy only to one that was
            // once active.
            SendMessageByName("OnDisable");
            SendMessageByName("OnDestroy");
            EngineLoop.ms_behaviours.Remove(this);
            base.DestroyNow();
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class HideInInspector : Attribute
    {
    }
}
