// Stand-in for Unity's engine (UnityEngine; the other modules are in UnityModules.cs): only the members that the plug-in,
// the example and the tests call. Time.RunFrame is the host's frame: each live behaviour's Start once, then its Update.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine;

public class Object
{
    static readonly List<Object> live = new List<Object>();
    bool destroyed;
    public string name;

    public Object() => live.Add(this);

    public static implicit operator bool(Object target) => target != null && !target.destroyed;

    /// <summary>
    /// A shallow copy that skips the constructor, so it never joins the live list and
    /// FindObjectsOfType never returns it; Unity's copy is a new scene object.
    /// </summary>
    public static T Instantiate<T>(T original) where T : Object => (T)original.MemberwiseClone();

    public static void DontDestroyOnLoad(Object target) { }

    public static T[] FindObjectsOfType<T>() where T : Object => live.OfType<T>().ToArray();

    public static Object[] FindObjectsOfType(Type type) => live.Where(type.IsInstanceOfType).ToArray();

    /// <summary>Destroys at once: a game object takes its children and components with it.</summary>
    public static void Destroy(Object target)
    {
        if (!target)
            return;
        // Unity marks the object and destroys it after the current frame's updates, so until then
        // it still tests true.
        target.destroyed = true;
        live.Remove(target);
        if (target is GameObject gameObject)
        {
            gameObject.transform.SetParent(null);
            foreach (var child in gameObject.transform.children.ToArray())
                Destroy(child.gameObject);
            foreach (var component in gameObject.components.ToArray())
                Destroy(component);
        }
        else if (target is Component component)
        {
            component.gameObject.components.Remove(component);
            Message(component, "OnDestroy");
        }
    }

    internal static void Message(Object target, string method)
        => target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(target, null);
}

public sealed class GameObject : Object
{
    internal readonly List<Component> components = new List<Component>();
    public int layer;
    /// <summary>
    /// Any tag is accepted here; Unity throws when a tag that is not defined is set.
    /// </summary>
    public string tag = "Untagged";

    public GameObject(string name = "GameObject")
    {
        this.name = name;
        transform = AddComponent<Transform>();
    }

    public Transform transform { get; }

    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

    /// <summary>Runs the new component's Awake at once.</summary>
    public Component AddComponent(Type type)
    {
        var component = (Component)Activator.CreateInstance(type, true);
        component.gameObject = this;
        component.name = name;
        components.Add(component);
        Message(component, "Awake");
        return component;
    }

    public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

    public Component GetComponent(Type type) => components.FirstOrDefault(type.IsInstanceOfType);
}

public class Component : Object
{
    public GameObject gameObject { get; internal set; }
    public Transform transform => gameObject.transform;

    public T GetComponent<T>() => gameObject.GetComponent<T>();

    public Component GetComponent(Type type) => gameObject.GetComponent(type);

    public T GetComponentInParent<T>()
    {
        for (var node = transform; node; node = node.parent)
            if (node.GetComponent<T>() is T found)
                return found;
        return default;
    }

    public Component[] GetComponentsInChildren(Type type, bool includeInactive) => Tree().Where(type.IsInstanceOfType).ToArray();

    IEnumerable<Component> Tree() => gameObject.components.Concat(transform.children.SelectMany(child => child.Tree()));
}

public sealed class Transform : Component
{
    internal readonly List<Transform> children = new List<Transform>();
    public Vector3 position;
    public Transform parent { get; private set; }

    public void SetParent(Transform parent, bool worldPositionStays = true)
    {
        this.parent?.children.Remove(this);
        this.parent = parent;
        parent?.children.Add(this);
    }

    /// <summary>
    /// Matches direct children only; Unity's Find also takes a path split by slashes.
    /// </summary>
    public Transform Find(string name) => children.FirstOrDefault(child => child.name == name);
}

public class MonoBehaviour : Component
{
    public bool enabled = true;
    internal bool started;
}

public sealed class BoxCollider : Component { }

public class ScriptableObject : Object { }

public static class Time
{
    public static float unscaledTime { get; private set; }

    /// <summary>The host's frame: the clock moves on, then each live, enabled behaviour runs.</summary>
    public static void RunFrame(float seconds = .1f)
    {
        unscaledTime += seconds;
        foreach (var behaviour in Object.FindObjectsOfType<MonoBehaviour>())
        {
            if (!behaviour || !behaviour.enabled)
                continue;
            if (!behaviour.started)
                Object.Message(behaviour, "Start");
            behaviour.started = true;
            Object.Message(behaviour, "Update");
        }
    }
}

public struct Vector3
{
    public float x, y, z;

    public Vector3(float x, float y, float z)
    {
        this.x = x;
        this.y = y;
        this.z = z;
    }

    public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);

    public static float Distance(Vector3 a, Vector3 b)
        => (float)Math.Sqrt((a.x - b.x) * (a.x - b.x) + (a.y - b.y) * (a.y - b.y) + (a.z - b.z) * (a.z - b.z));
}

/// <summary>Nothing here renders, so a rotation carries no value.</summary>
public struct Quaternion
{
    public static Quaternion Euler(float x, float y, float z) => default;
}

public static class Random
{
    static readonly System.Random random = new System.Random();

    public static float Range(float minInclusive, float maxInclusive) => minInclusive + (float)random.NextDouble() * (maxInclusive - minInclusive);
}
