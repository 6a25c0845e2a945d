/*
 * Stand-in for Unity's engine (UnityEngine.dll), which can't run here: the objects, components and
 * transforms that the patcher, the game's and the add-on's stand-ins and the example use, kept in
 * memory. Only the members they call are here.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    public class Object
    {
        private static int lastId;
        private readonly int id = Interlocked.Increment(ref lastId);
        private bool destroyed;

        public virtual string name { get; set; }

        public int GetInstanceID() => id;

        // As in Unity, a destroyed object counts as missing, the same as null.
        public static implicit operator bool(Object o) => o is not null && !o.destroyed;

        public static void Destroy(Object o)
        {
            if (o) o.OnDestroy();
        }

        internal virtual void OnDestroy() => destroyed = true;
    }

    public sealed class GameObject : Object
    {
        private readonly List<Component> components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        public Transform transform { get; }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        // As in Unity, a component's Awake runs as it is added.
        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            components.Add(component);
            type.GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                ?.Invoke(component, BindingFlags.DoNotWrapExceptions, null, null, null);
            return component;
        }

        public T GetComponent<T>() where T : Component => (T)components.Find(c => c is T && c);

        // A destroyed GameObject takes its components and its children with it.
        internal override void OnDestroy()
        {
            base.OnDestroy();
            foreach (Transform child in transform.children.ToArray()) Destroy(child.gameObject);
            foreach (Component component in components) component.OnDestroy();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();
    }

    public class MonoBehaviour : Component
    {
    }

    public class Transform : Component
    {
        private Transform parentTransform;
        internal readonly List<Transform> children = new List<Transform>();

        public Transform parent
        {
            get => parentTransform;
            set
            {
                parentTransform?.children.Remove(this);
                parentTransform = value;
                value?.children.Add(this);
            }
        }

        // The direct child of that name, or null.
        public Transform Find(string n) => children.Find(c => c.name == n);
    }

    public class SkinnedMeshRenderer : Component
    {
        public Mesh sharedMesh { get; set; }

        public Transform[] bones { get; set; }
    }

    public class Mesh : Object
    {
        public Matrix4x4[] bindposes { get; set; }
    }

    public struct Matrix4x4
    {
    }
}

namespace UnityEngine.AddressableAssets
{
    public static class Addressables
    {
        // The game's assets, each registered by the host under its key.
        public static readonly Dictionary<string, Object> Assets = new Dictionary<string, Object>();

        // An unknown key, or an asset of another type, gives no asset.
        public static AsyncOperationHandle<T> LoadAssetAsync<T>(object key) where T : Object =>
            new AsyncOperationHandle<T>(Assets.GetValueOrDefault($"{key}") as T);
    }

    public readonly struct AsyncOperationHandle<T>
    {
        private readonly T result;

        public AsyncOperationHandle(T result) => this.result = result;

        // Every asset is in memory already, so the load has completed.
        public T WaitForCompletion() => result;
    }

    public class AssetReferenceGameObject
    {
        private readonly string key;

        public AssetReferenceGameObject(string key) => this.key = key;

        public object RuntimeKey => key;

        // As in Unity, only a GUID is a valid key.
        public bool RuntimeKeyIsValid() => Guid.TryParse(key, out _);
    }
}
