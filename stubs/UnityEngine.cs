// Stand-in for the Unity engine's object model (UnityEngine), not Unity itself: objects,
// components and the frame loop, enough for TelneVia and the other stand-ins to run outside the
// game. Positions and rotations are kept as set, without parent math; nothing is drawn.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags { None = 0, DontUnloadUnusedAsset = 32, DontSave = 52 }

    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public class Object
    {
        private static int s_nextId;
        internal static readonly List<Object> s_all = new List<Object>();
        private readonly int m_id = ++s_nextId;
        internal bool m_destroyed;

        public Object() { s_all.Add(this); }

        public virtual string name { get; set; } = "";
        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => m_id;

        /// <summary>Destroyed at once (Unity waits for the end of the frame).</summary>
        public static void Destroy(Object obj)
        {
            if (obj is null || obj.m_destroyed) return;
            obj.OnDestroyed();
        }

        public static void DontDestroyOnLoad(Object target)
        {
            // Unity also accepts a component here and keeps its GameObject; this stub ignores any
            // target that is not a GameObject.
            if (target is GameObject go) go.m_keep = true;
        }

        internal virtual void OnDestroyed()
        {
            m_destroyed = true;
            s_all.Remove(this);
        }

        // As in Unity, a destroyed object compares equal to null.
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.m_destroyed;
            bool bNull = b is null || b.m_destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => m_id;
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.s_all.OfType<T>().ToArray();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        internal bool m_active = true;
        internal bool m_keep;

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transform = Array.IndexOf(components, typeof(RectTransform)) >= 0 ? new RectTransform() : new Transform();
            transform.m_gameObject = this;
            m_components.Add(transform);
            foreach (Type type in components)
            {
                if (!typeof(Transform).IsAssignableFrom(type)) AddComponent(type);
            }
        }

        public Transform transform { get; }
        public bool activeSelf => m_active;
        public bool activeInHierarchy => m_active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Only the flag changes. Unity would also run OnEnable or OnDisable and, on first
        /// activation, Awake; this stub sends none of these, so a behaviour added while inactive
        /// never gets Awake.
        /// </summary>
        public void SetActive(bool value) { m_active = value; }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.m_gameObject = this;
            m_components.Add(component);
            if (component is MonoBehaviour behaviour) Engine.Added(behaviour);
            return component;
        }

        public T GetComponent<T>() where T : class
        {
            foreach (Component c in m_components) if (c is T found && !c.m_destroyed) return found;
            return null;
        }

        public T GetComponentInChildren<T>(bool includeInactive) where T : class
        {
            var found = new List<T>();
            Collect(includeInactive, found);
            return found.Count > 0 ? found[0] : null;
        }

        internal void Collect<T>(bool includeInactive, List<T> into) where T : class
        {
            if (!includeInactive && !activeInHierarchy) return;
            foreach (Component c in m_components) if (c is T found && !c.m_destroyed) into.Add(found);
            foreach (Transform child in transform.m_children.ToArray()) child.gameObject.Collect(includeInactive, into);
        }

        internal override void OnDestroyed()
        {
            base.OnDestroyed();
            foreach (Transform child in transform.m_children.ToArray()) Destroy(child.gameObject);
            for (int i = m_components.Count - 1; i >= 0; i--) Destroy(m_components[i]);
            transform.SetParent(null, false);
        }
    }

    public class Component : Object
    {
        internal GameObject m_gameObject;

        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject.transform;
        public override string name { get => m_gameObject.name; set => m_gameObject.name = value; }

        public T GetComponent<T>() where T : class => m_gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>() where T : class => m_gameObject.GetComponentInChildren<T>(false);

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result) where T : class
        {
            result.Clear();
            m_gameObject.Collect(includeInactive, result);
        }

        internal override void OnDestroyed()
        {
            base.OnDestroyed();
            m_gameObject.m_components.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal override void OnDestroyed()
        {
            base.OnDestroyed();
            Engine.Removed(this);
        }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> m_children = new List<Transform>();
        private Transform m_parent;

        public Vector3 position { get; set; }
        public Quaternion rotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Transform parent => m_parent;

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            m_parent?.m_children.Remove(this);
            m_parent = parent;
            parent?.m_children.Add(this);
        }
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 sizeDelta { get; set; }
        public Vector2 anchoredPosition { get; set; }
    }

    /// <summary>
    /// The stand-in's frame loop: MonoBehaviour messages are private methods called by name, as
    /// the engine does.
    /// </summary>
    public static class Engine
    {
        private static readonly List<MonoBehaviour> s_behaviours = new List<MonoBehaviour>();
        private static readonly Dictionary<(Type, string), MethodInfo> s_messages = new Dictionary<(Type, string), MethodInfo>();

        internal static void Added(MonoBehaviour behaviour)
        {
            s_behaviours.Add(behaviour);
            if (behaviour.gameObject.activeInHierarchy) Send(behaviour, "Awake");
        }

        internal static void Removed(MonoBehaviour behaviour)
        {
            if (s_behaviours.Remove(behaviour)) Send(behaviour, "OnDestroy");
        }

        /// <summary>Plays one frame: time moves on by dt, then Update, LateUpdate and the canvases.</summary>
        public static void Frame(float dt)
        {
            Time.Advance(dt);
            // Unity also sends Start before a behaviour's first Update, and OnEnable after Awake;
            // this loop sends neither.
            foreach (string message in new[] { "Update", "LateUpdate" })
            {
                foreach (MonoBehaviour behaviour in s_behaviours.ToArray())
                {
                    if (!behaviour.m_destroyed && behaviour.enabled && behaviour.gameObject.activeInHierarchy) Send(behaviour, message);
                }
            }
            Canvas.Render();
        }

        private static void Send(MonoBehaviour behaviour, string message)
        {
            MethodInfo method = Message(behaviour.GetType(), message);
            if (method == null) return;
            try { method.Invoke(behaviour, null); }
            catch (TargetInvocationException e) { Console.WriteLine("[Engine] " + message + " of " + method.DeclaringType.Name + " threw: " + e.InnerException); }
        }

        /// <summary>The most derived declaration of a message, looked up once per type.</summary>
        private static MethodInfo Message(Type behaviourType, string message)
        {
            if (s_messages.TryGetValue((behaviourType, message), out MethodInfo found)) return found;
            for (Type type = behaviourType; found == null && type != typeof(MonoBehaviour); type = type.BaseType)
            {
                found = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public |
                    BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            }
            return s_messages[(behaviourType, message)] = found;
        }
    }

    public static class Time
    {
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static int frameCount { get; private set; }
        public static float realtimeSinceStartup { get; private set; }

        internal static void Advance(float dt)
        {
            // Time.timeScale does not exist here, so scaled and unscaled time always move
            // together, and realtimeSinceStartup counts played frames, not the real clock.
            deltaTime = unscaledDeltaTime = dt;
            time += dt;
            unscaledTime += dt;
            realtimeSinceStartup += dt;
            frameCount++;
        }
    }

    public static class Screen
    {
        /// <summary>
        /// Fixed here; Unity reports the current window or screen size.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }

    public sealed class Camera : Behaviour
    {
        internal static Camera s_main;

        /// <summary>
        /// Unity finds the first enabled camera tagged MainCamera; this stub returns whatever
        /// camera was stored in s_main, or null.
        /// </summary>
        public static Camera main => s_main;
        public float fieldOfView { get; set; } = 60f;

        /// <summary>A perspective projection: pixels from the bottom left, z the depth in front.</summary>
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 local = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float tan = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            float depth = Mathf.Abs(local.z) < 1e-6f ? 1e-6f : local.z;
            float aspect = (float)Screen.width / Screen.height;
            return new Vector3(
                (local.x / (depth * tan * aspect) + 1f) * 0.5f * Screen.width,
                (local.y / (depth * tan) + 1f) * 0.5f * Screen.height,
                local.z);
        }
    }

    public sealed class Canvas : Behaviour
    {
        public delegate void WillRenderCanvases();
        public static event WillRenderCanvases willRenderCanvases;

        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
        public bool pixelPerfect { get; set; }

        internal static void Render() => willRenderCanvases?.Invoke();
    }

    public sealed class Animator : Behaviour
    {
        public float speed { get; set; } = 1f;
    }

    public class Renderer : Component
    {
        private Material[] m_materials = new Material[0];
        private MaterialPropertyBlock m_block;

        public bool enabled { get; set; } = true;

        public Material sharedMaterial
        {
            get => m_materials.Length > 0 ? m_materials[0] : null;
            set => m_materials = new[] { value };
        }

        /// <summary>A copy each time, as in Unity; a change needs the array set back.</summary>
        public Material[] sharedMaterials
        {
            get => (Material[])m_materials.Clone();
            set => m_materials = (Material[])value.Clone();
        }

        public bool HasPropertyBlock() => m_block != null;

        public void GetPropertyBlock(MaterialPropertyBlock properties)
        {
            properties.Clear();
            if (m_block != null) properties.CopyFrom(m_block);
        }

        /// <summary>Null, or an empty block, clears the renderer's block.</summary>
        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            if (properties == null || properties.m_values.Count == 0) { m_block = null; return; }
            m_block = new MaterialPropertyBlock();
            m_block.CopyFrom(properties);
        }
    }

    public sealed class MeshRenderer : Renderer { }

    public sealed class SkinnedMeshRenderer : Renderer { }

    public sealed class MaterialPropertyBlock
    {
        internal readonly Dictionary<int, object> m_values = new Dictionary<int, object>();

        public bool HasProperty(int nameID) => m_values.ContainsKey(nameID);
        public void SetColor(int nameID, Color value) => m_values[nameID] = value;
        public void SetFloat(int nameID, float value) => m_values[nameID] = value;
        public Color GetColor(int nameID) => m_values.TryGetValue(nameID, out object v) && v is Color c ? c : default;
        public float GetFloat(int nameID) => m_values.TryGetValue(nameID, out object v) && v is float f ? f : 0f;
        public void Clear() => m_values.Clear();

        internal void CopyFrom(MaterialPropertyBlock other)
        {
            foreach (KeyValuePair<int, object> pair in other.m_values) m_values[pair.Key] = pair.Value;
        }
    }

    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, int> s_ids = new Dictionary<string, int>();
        private static readonly Dictionary<string, Shader> s_shaders = new Dictionary<string, Shader>();
        internal readonly Dictionary<int, object> m_defaults = new Dictionary<int, object>();

        static Shader()
        {
            Declare("Hidden/Internal-Colored", ("_Color", Color.white), ("_SrcBlend", 1f), ("_DstBlend", 0f),
                ("_ZWrite", 1f), ("_ZTest", 4f), ("_Cull", 2f));
        }

        private Shader() { }

        /// <summary>
        /// Always true here; in Unity it depends on the graphics hardware.
        /// </summary>
        public bool isSupported => true;

        public static Shader Find(string name) => s_shaders.TryGetValue(name, out Shader shader) ? shader : null;

        public static int PropertyToID(string name)
        {
            if (!s_ids.TryGetValue(name, out int id)) s_ids[name] = id = s_ids.Count + 1;
            return id;
        }

        /// <summary>Registers a shader with its properties and their defaults (for the engine and the game).</summary>
        internal static Shader Declare(string name, params (string Name, object Default)[] properties)
        {
            var shader = new Shader { name = name };
            foreach (var property in properties) shader.m_defaults[PropertyToID(property.Name)] = property.Default;
            return s_shaders[name] = shader;
        }
    }

    public sealed class Material : Object
    {
        private Shader m_shader;
        private readonly Dictionary<int, object> m_values = new Dictionary<int, object>();
        private readonly HashSet<string> m_keywords = new HashSet<string>();

        public Material(Shader shader)
        {
            this.shader = shader;
            name = shader.name;
        }

        public Material(Material source)
        {
            m_shader = source.m_shader;
            foreach (KeyValuePair<int, object> pair in source.m_values) m_values[pair.Key] = pair.Value;
            m_keywords.UnionWith(source.m_keywords);
            name = source.name;
            renderQueue = source.renderQueue;
        }

        /// <summary>A new shader brings its defaults for properties the material has not set.</summary>
        public Shader shader
        {
            get => m_shader;
            set
            {
                m_shader = value;
                foreach (KeyValuePair<int, object> pair in value.m_defaults) m_values.TryAdd(pair.Key, pair.Value);
            }
        }

        public int renderQueue { get; set; } = 2000;

        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));
        public bool HasProperty(int nameID) => m_shader != null && m_shader.m_defaults.ContainsKey(nameID);
        public void SetInt(string name, int value) => m_values[Shader.PropertyToID(name)] = (float)value;
        public void SetFloat(int nameID, float value) => m_values[nameID] = value;
        public float GetFloat(int nameID) => m_values.TryGetValue(nameID, out object v) && v is float f ? f : 0f;
        public void SetColor(int nameID, Color value) => m_values[nameID] = value;
        public Color GetColor(int nameID) => m_values.TryGetValue(nameID, out object v) && v is Color c ? c : default;
        public void EnableKeyword(string keyword) => m_keywords.Add(keyword);
        public void DisableKeyword(string keyword) => m_keywords.Remove(keyword);
    }

    /// <summary>A font read from a file; its outlines are never drawn here.</summary>
    public sealed class Font : Object
    {
        /// <summary>
        /// Unity's Font(string) names a new empty font; this stub takes a file path, keeps it for
        /// CreateFontAsset and names the font after the file.
        /// </summary>
        public Font(string path)
        {
            m_path = path;
            name = Path.GetFileNameWithoutExtension(path);
        }

        internal string m_path;
    }
}
