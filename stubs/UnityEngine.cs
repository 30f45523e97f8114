// Stand-in for the Unity engine (UnityEngine), not the engine: only the members that src/, the example and
// the tests call, in one process with no renderer. Engine at the bottom does the host's part of the engine:
// the scene list, prefabs, the frame loop and the pointer.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public record struct Vector2(float x, float y)
    {
        public float x = x, y = y;
        public static Vector2 operator *(Vector2 v, float k) => new(v.x * k, v.y * k);
        public static float Distance(Vector2 a, Vector2 b) => MathF.Sqrt((a.x - b.x) * (a.x - b.x) + (a.y - b.y) * (a.y - b.y));
    }

    /// <summary>
    /// Record equality here compares the floats exactly, unlike Unity's Vector3 ==, which counts
    /// vectors closer than about 1e-5 as equal.
    /// </summary>
    public record struct Vector3(float x, float y, float z = 0f)
    {
        public float x = x, y = y, z = z;
        public static Vector3 zero => new(0f, 0f, 0f);
        public static Vector3 one => new(1f, 1f, 1f);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 v, float k) => new(v.x * k, v.y * k, v.z * k);
        public static Vector3 operator /(Vector3 v, float k) => new(v.x / k, v.y / k, v.z / k);
        public static Vector3 Scale(Vector3 a, Vector3 b) => new(a.x * b.x, a.y * b.y, a.z * b.z);
        public static implicit operator Vector2(Vector3 v) => new(v.x, v.y);
        public static implicit operator Vector3(Vector2 v) => new(v.x, v.y, 0f);
    }

    public struct Quaternion
    {
        public static Quaternion identity => new();
    }

    public record struct Color(float r, float g, float b, float a = 1f)
    {
        public float r = r, g = g, b = b, a = a;
        public static Color white => new(1f, 1f, 1f);
        public static Color red => new(1f, 0f, 0f);
        public static Color green => new(0f, 1f, 0f);
        public static Color cyan => new(0f, 1f, 1f);
        public static Color magenta => new(1f, 0f, 1f);
        public static Color gray => new(0.5f, 0.5f, 0.5f);
        public static Color yellow => new(1f, 235f / 255f, 4f / 255f);
        public static Color operator *(Color c, float k) => new(c.r * k, c.g * k, c.b * k, c.a * k);
        public static Color operator /(Color c, float k) => new(c.r / k, c.g / k, c.b / k, c.a / k);

        public static Color Lerp(Color a, Color b, float t)
        {
            t = Mathf.Clamp01(t);
            return new(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t);
        }
    }

    public record struct Color32(byte r, byte g, byte b, byte a)
    {
        public byte r = r, g = g, b = b, a = a;
        static byte Channel(float c) => (byte)Mathf.Round(Mathf.Clamp01(c) * 255f);
        public static implicit operator Color32(Color c) => new(Channel(c.r), Channel(c.g), Channel(c.b), Channel(c.a));
        public static implicit operator Color(Color32 c) => new(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);
    }

    public static class Mathf
    {
        // Math.Round takes halves to the even number, as Unity's Mathf.Round does.
        public static float Round(float f) => MathF.Round(f);
        public static int RoundToInt(float f) => (int)MathF.Round(f);
        public static float Pow(float f, float p) => MathF.Pow(f, p);
        public static float Clamp01(float f) => Math.Clamp(f, 0f, 1f);
        public static bool Approximately(float a, float b) =>
            Math.Abs(b - a) < Math.Max(1e-6f * Math.Max(Math.Abs(a), Math.Abs(b)), float.Epsilon * 8f);
    }

    public static class Random
    {
        static readonly System.Random random = new();
        public static int Range(int minInclusive, int maxExclusive) => random.Next(minInclusive, maxExclusive);
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
    }

    public static class Screen
    {
        /// <summary>
        /// Fixed, settable fields of 800 by 800 here; Unity's Screen.width and Screen.height are
        /// read-only and follow the window.
        /// </summary>
        public static int width = 800, height = 800;
    }

    public class Object
    {
        public string name;
        internal bool destroyed;

        static bool Alive(Object o) => o is not null && !o.destroyed;
        // As Unity's: a destroyed object compares equal to null.
        public static bool operator ==(Object a, Object b) => a is null || b is null ? !Alive(a ?? b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => base.Equals(other);
        public override int GetHashCode() => base.GetHashCode();

        public static GameObject Instantiate(GameObject original, Transform parent)
        {
            GameObject copy = Copy(original, parent);
            foreach (MonoBehaviour behaviour in copy.GetComponentsInChildren<MonoBehaviour>()) Engine.Send(behaviour, "Awake");
            return copy;
        }

        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation, Transform parent = null)
        {
            GameObject copy = Instantiate(original, parent);
            copy.transform.position = position;
            return copy;
        }

        static GameObject Copy(GameObject original, Transform parent)
        {
            GameObject copy = new GameObject(original.name) { tag = original.tag };
            copy.transform.SetParent(parent);
            copy.transform.localPosition = original.transform.localPosition;
            copy.transform.localScale = original.transform.localScale;
            foreach (Component component in original.components.Where(c => c is not Transform))
            {
                // A shallow copy: reference fields such as lists and arrays stay shared with the
                // original, and references to objects inside the original still point at the
                // original. Unity's Instantiate instead copies serialized data and points such
                // references at the copy.
                Component clone = (Component)component.MemberwiseClone();
                clone.gameObject = copy;
                clone.started = false;
                copy.components.Add(clone);
            }
            foreach (Transform child in original.transform.children) Copy(child.gameObject, copy.transform);
            return copy;
        }

        // Acts at once, unlike Unity's end-of-frame Destroy.
        public static void Destroy(Object obj)
        {
            if (obj == null) return;
            obj.destroyed = true;
            if (obj is Component component)
            {
                component.gameObject.components.Remove(component);
                Engine.Send(component, "OnDestroy");
                return;
            }
            GameObject gameObject = (GameObject)obj;
            foreach (Transform child in gameObject.transform.children.ToList()) Destroy(child.gameObject);
            gameObject.transform.parent?.children.Remove(gameObject.transform);
            Engine.scene.Remove(gameObject);
            foreach (Component c in gameObject.components)
            {
                c.destroyed = true;
                Engine.Send(c, "OnDestroy");
            }
        }

        public static T[] FindObjectsOfType<T>() where T : Component =>
            Engine.scene.SelectMany(go => go.components.OfType<T>()).ToArray();
    }

    public class GameObject : Object
    {
        public string tag = "Untagged";
        public Transform transform;
        internal List<Component> components = new();

        public GameObject(string name = "New Game Object")
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            components.Add(transform);
            Engine.scene.Add(this);
        }

        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T { gameObject = this };
            // As Unity's serializer does, a null public field of a serializable class gets an instance.
            foreach (FieldInfo field in typeof(T).GetFields(BindingFlags.Public | BindingFlags.Instance))
            {
                Type type = field.FieldType;
                if (field.GetValue(component) == null && type.IsClass && type.IsDefined(typeof(SerializableAttribute), false) && type.GetConstructor(Type.EmptyTypes) != null)
                {
                    field.SetValue(component, Activator.CreateInstance(type));
                }
            }
            components.Add(component);
            Engine.Send(component, "Awake");
            return component;
        }

        public T GetComponent<T>() where T : Component => components.OfType<T>().FirstOrDefault();

        public T[] GetComponentsInChildren<T>() where T : Component =>
            components.OfType<T>().Concat(transform.children.SelectMany(c => c.gameObject.GetComponentsInChildren<T>())).ToArray();

        public static GameObject Find(string name) => Engine.scene.FirstOrDefault(go => go.name == name);

        public static GameObject[] FindGameObjectsWithTag(string tag) => Engine.scene.Where(go => go.tag == tag).ToArray();
    }

    public class Component : Object
    {
        public GameObject gameObject;
        internal bool started;
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();
        public T[] GetComponentsInChildren<T>() where T : Component => gameObject.GetComponentsInChildren<T>();
    }

    public class Transform : Component
    {
        public Vector3 localPosition;
        public Vector3 localScale = Vector3.one;
        internal List<Transform> children = new();
        Transform parentTransform;

        public Transform parent => parentTransform;
        public Vector3 lossyScale => parent == null ? localScale : Vector3.Scale(parent.lossyScale, localScale);

        public Vector3 position
        {
            // No rotation in this stub: Unity's Transform.position also applies the parents'
            // rotations.
            get => parent == null ? localPosition : parent.position + Vector3.Scale(parent.lossyScale, localPosition);
            set
            {
                if (parent == null)
                {
                    localPosition = value;
                    return;
                }
                Vector3 local = value - parent.position, scale = parent.lossyScale;
                localPosition = new Vector3(local.x / scale.x, local.y / scale.y, local.z / scale.z);
            }
        }

        /// <summary>
        /// Keeps the world position but not the world scale; Unity's SetParent also adjusts
        /// localScale so the world scale stays the same.
        /// </summary>
        public void SetParent(Transform newParent)
        {
            Vector3 world = position;
            parentTransform?.children.Remove(this);
            parentTransform = newParent;
            newParent?.children.Add(this);
            position = world;
        }
    }

    public class MonoBehaviour : Component
    {
    }

    public class Camera : MonoBehaviour
    {
        public float orthographicSize = 5f;
        /// <summary>
        /// The first Camera in the scene, whatever its tag; Unity's Camera.main needs the
        /// MainCamera tag.
        /// </summary>
        public static Camera main => FindObjectsOfType<Camera>().FirstOrDefault();

        public Vector3 ScreenToWorldPoint(Vector3 screen)
        {
            float worldHeight = 2f * orthographicSize;
            return transform.position + new Vector3((screen.x - Screen.width / 2f) * worldHeight / Screen.height, (screen.y - Screen.height / 2f) * worldHeight / Screen.height, screen.z);
        }
    }

    public struct Touch
    {
        public Vector2 position;
    }

    public static class Input
    {
        public static Vector3 mousePosition;
        internal static bool held, heldLastFrame;
        internal static Touch? touch;

        public static int touchCount => touch == null ? 0 : 1;
        /// <summary>
        /// The index is ignored here; Unity's GetTouch throws for an index at or past touchCount.
        /// </summary>
        public static Touch GetTouch(int index) => touch.Value;
        /// <summary>
        /// The button number is ignored: every button reads as the one held pointer, unlike Unity,
        /// which tracks each button on its own.
        /// </summary>
        public static bool GetMouseButton(int button) => held;
        public static bool GetMouseButtonDown(int button) => held && !heldLastFrame;
    }

    public class SpriteRenderer : Component
    {
        public Color color = Color.white;
        public int sortingOrder;
    }

    public class LineRenderer : Component
    {
        Vector3[] positions = new Vector3[0];
        public int positionCount => positions.Length;
        public Vector3 GetPosition(int index) => positions[index];
        /// <summary>
        /// Replaces the whole array, so positionCount follows its length; Unity's SetPositions
        /// keeps positionCount and sets only that many points.
        /// </summary>
        public void SetPositions(Vector3[] points) => positions = points;
    }

    public class Collider2D : Component
    {
    }

    public class BoxCollider2D : Collider2D
    {
    }

    public static class Physics2D
    {
        // A unit box scaled by its object's world scale.
        public static Collider2D OverlapPoint(Vector2 point) => Object.FindObjectsOfType<BoxCollider2D>().FirstOrDefault(c =>
            Math.Abs(point.x - c.transform.position.x) <= c.transform.lossyScale.x / 2f &&
            Math.Abs(point.y - c.transform.position.y) <= c.transform.lossyScale.y / 2f);
    }

    // The host's part of the engine; not a Unity class.
    public static class Engine
    {
        internal static readonly List<GameObject> scene = new();

        internal static void Send(Component component, string message) =>
            component.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes)
                ?.Invoke(component, BindingFlags.DoNotWrapExceptions, null, null, null);

        // A prefab: an object kept out of the scene, so that only its copies take part.
        public static GameObject Prefab(string name)
        {
            GameObject prefab = new GameObject(name);
            scene.Remove(prefab);
            return prefab;
        }

        public static void SetPointer(Vector3 screen, bool pressed, bool asTouch)
        {
            // A touch moves and presses the mouse too, as Unity's simulateMouseWithTouches does.
            Input.mousePosition = screen;
            Input.held = pressed;
            Input.touch = asTouch && pressed ? new Touch { position = screen } : null;
        }

        public static void RunFrame()
        {
            StartPending();
            foreach (MonoBehaviour behaviour in Behaviours().Where(b => b.started)) if (behaviour != null) Send(behaviour, "Update");
            StartPending();
            Input.heldLastFrame = Input.held;
        }

        static List<MonoBehaviour> Behaviours() => scene.SelectMany(go => go.components.OfType<MonoBehaviour>()).ToList();

        static void StartPending()
        {
            List<MonoBehaviour> pending;
            while ((pending = Behaviours().Where(b => !b.started).ToList()).Count > 0)
            {
                foreach (MonoBehaviour behaviour in pending.Where(b => b != null))
                {
                    behaviour.started = true;
                    Send(behaviour, "Start");
                }
            }
        }

        public static void Clear()
        {
            foreach (GameObject gameObject in scene.ToList()) Object.Destroy(gameObject);
            SetPointer(Vector3.zero, false, false);
            Input.heldLastFrame = false;
        }
    }
}
