// Stands in for the Unity engine's GameObject and Transform. World position = parent position +
// parent rotation * (parent lossyScale x localPosition); world rotation = parent rotation *
// localRotation. Setting a parent keeps the world position, rotation and scale, as the engine does.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        bool m_active = true;

        public GameObject()
        {
            name = "New Game Object";
            transform = new Transform();
            transform.gameObject = this;
            m_components.Add(transform);
        }

        public Transform transform { get; private set; }
        public int layer { get; set; }

        internal bool activeInHierarchy
        {
            get { return m_active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); }
        }

        public void SetActive(bool value)
        {
            // Only the flag changes in this stub; Unity also sends OnEnable or OnDisable to the
            // behaviours whose activity changes.
            m_active = value;
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        // Finds a component class by its name, as the engine finds a script; null when there is none.
        public Component AddComponent(string class_name)
        {
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type[] types;
                try
                {
                    types = assembly.GetTypes();
                }
                catch (ReflectionTypeLoadException e)
                {
                    types = e.Types;
                }
                foreach (Type t in types)
                {
                    if (t != null && t.Name == class_name && !t.IsAbstract && typeof(Component).IsAssignableFrom(t))
                    {
                        return AddComponent(t);
                    }
                }
            }
            return null;
        }

        public Component AddComponent(Type component_type)
        {
            Component c = (Component)Activator.CreateInstance(component_type);
            c.gameObject = this;
            m_components.Add(c);
            MonoBehaviour mb = c as MonoBehaviour;
            if (mb != null)
            {
                EngineLoop.ms_behaviours.Add(mb);
                // This stub never sends Awake and sends OnEnable even on an inactive object,
                // unlike Unity, which calls Awake and then OnEnable when the object is active and
                // neither while it is inactive.
                mb.SendMessageByName("OnEnable");
            }
            return c;
        }

        public T GetComponent<T>() where T : Component
        {
            foreach (Component c in m_components)
            {
                T t = c as T;
                if (t != null) return t;
            }
            return null;
        }

        // Children go first, then this object's own components.
        internal override void DestroyNow()
        {
            for (int i = transform.childCount - 1; i >= 0; i--)
            {
                DestroyImmediate(transform.GetChild(i).gameObject);
            }
            for (int i = m_components.Count - 1; i >= 0; i--)
            {
                Component c = m_components[i];
                if (c != transform) c.DestroyNow();
            }
            transform.parent = null;
            transform.m_destroyed = true;
            base.DestroyNow();
        }
    }

    public class Transform : Component
    {
        Transform m_parent;
        readonly List<Transform> m_children = new List<Transform>();

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent
        {
            get { return m_parent; }
            set
            {
                Vector3 pos = position;
                Quaternion rot = rotation;
                Vector3 scale = lossyScale;
                if (m_parent != null) m_parent.m_children.Remove(this);
                m_parent = value;
                if (m_parent != null) m_parent.m_children.Add(this);
                position = pos;
                rotation = rot;
                localScale = m_parent == null ? scale : Divide(scale, m_parent.lossyScale);
            }
        }

        public Vector3 position
        {
            get
            {
                if (m_parent == null) return localPosition;
                return m_parent.position + m_parent.rotation * Multiply(m_parent.lossyScale, localPosition);
            }
            set
            {
                if (m_parent == null) localPosition = value;
                else localPosition = Divide(Quaternion.Inverse(m_parent.rotation) * (value - m_parent.position), m_parent.lossyScale);
            }
        }

        public Quaternion rotation
        {
            get { return m_parent == null ? localRotation : m_parent.rotation * localRotation; }
            set { localRotation = m_parent == null ? value : Quaternion.Inverse(m_parent.rotation) * value; }
        }

        public Vector3 lossyScale
        {
            get { return m_parent == null ? localScale : Multiply(m_parent.lossyScale, localScale); }
        }

        public Vector3 forward { get { return rotation * new Vector3(0f, 0f, 1f); } }
        public Vector3 up { get { return rotation * new Vector3(0f, 1f, 0f); } }

        public int childCount { get { return m_children.Count; } }

        public Transform GetChild(int index)
        {
            return m_children[index];
        }

        static Vector3 Multiply(Vector3 a, Vector3 b)
        {
            return new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
        }

        // An axis of zero scale keeps no information, so it divides to zero.
        static Vector3 Divide(Vector3 a, Vector3 b)
        {
            return new Vector3(b.x != 0f ? a.x / b.x : 0f, b.y != 0f ? a.y / b.y : 0f, b.z != 0f ? a.z / b.z : 0f);
        }
    }
}
