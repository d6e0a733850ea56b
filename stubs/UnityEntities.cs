// Stand-in for Unity's Entities, Collections, Mathematics and Transforms packages: worlds holding
// entities with components and dynamic buffers, queries, systems with a public OnUpdate that a
// frame calls, native arrays and the few math types the plug-in uses. Not Unity's code: a small
// managed model written from the plug-in's calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Unity.Collections;

namespace Unity.Entities
{
    public interface IComponentData { }
    public interface IBufferElementData { }

    public struct Entity : IEquatable<Entity>
    {
        public int Index;
        public int Version;
        public static readonly Entity Null = default;

        public bool Equals(Entity other) => Index == other.Index && Version == other.Version;
        public override bool Equals(object obj) => obj is Entity other && Equals(other);
        public override int GetHashCode() => Index;
        public static bool operator ==(Entity a, Entity b) => a.Equals(b);
        public static bool operator !=(Entity a, Entity b) => !a.Equals(b);
        public override string ToString() => $"Entity({Index}:{Version})";
    }

    /// <summary>Marks a prefab entity. Queries leave prefabs out unless they name this tag.</summary>
    public struct Prefab : IComponentData { }

    public enum AccessMode { ReadWrite, ReadOnly, Exclude }

    public struct ComponentType
    {
        public Type Type;
        public AccessMode AccessModeType;

        public static ComponentType ReadOnly<T>() => new ComponentType { Type = typeof(T), AccessModeType = AccessMode.ReadOnly };
        public static ComponentType ReadWrite<T>() => ReadWrite(typeof(T));
        public static ComponentType ReadWrite(Type type) => new ComponentType { Type = type, AccessModeType = AccessMode.ReadWrite };
        public static ComponentType Exclude<T>() => new ComponentType { Type = typeof(T), AccessModeType = AccessMode.Exclude };
    }

    /// <summary>
    /// A handle on one world's storage. Components are kept boxed per entity; a buffer is kept as
    /// a List that every DynamicBuffer handle of it writes through.
    /// </summary>
    public struct EntityManager
    {
        private static int _lastIndex;
        private readonly World _world;

        internal EntityManager(World world) { _world = world; }

        public World World => _world;

        /// <summary>
        /// Only the index is looked up and Version is never compared, while Unity also checks that
        /// the version matches.
        /// </summary>
        public bool Exists(Entity entity) => entity.Index != 0 && _world.Store.ContainsKey(entity.Index);

        public Entity CreateEntity(params ComponentType[] types)
        {
            // Indexes come from one counter, so they are unique across worlds.
            var entity = new Entity { Index = System.Threading.Interlocked.Increment(ref _lastIndex), Version = 1 };
            _world.Store.Add(entity.Index, new Dictionary<Type, object>());
            foreach (ComponentType type in types)
                AddComponent(entity, type);
            return entity;
        }

        /// <summary>Copies every component and buffer of the prefab except its Prefab tag.</summary>
        public Entity Instantiate(Entity prefab)
        {
            Entity entity = CreateEntity();
            CopyInto(prefab, this, entity, typeof(Prefab));
            return entity;
        }

        /// <summary>Copies the components and buffers of source, but the skipped types, onto target, which may be in another world.</summary>
        internal void CopyInto(Entity source, EntityManager destination, Entity target, params Type[] skip)
        {
            foreach (KeyValuePair<Type, object> pair in Components(source))
                if (!skip.Contains(pair.Key))
                    destination.Components(target)[pair.Key] = pair.Value is IList list ? Activator.CreateInstance(list.GetType(), list) : pair.Value;
        }

        public void DestroyEntity(Entity entity) => _world.Store.Remove(entity.Index);

        public bool HasComponent<T>(Entity entity) => HasComponent(entity, ComponentType.ReadOnly<T>());
        public bool HasComponent(Entity entity, ComponentType type) => Exists(entity) && _world.Store[entity.Index].ContainsKey(type.Type);
        public bool HasBuffer<T>(Entity entity) where T : struct => HasComponent<T>(entity);

        public T GetComponentData<T>(Entity entity)
        {
            if (!Components(entity).TryGetValue(typeof(T), out object value))
                throw new ArgumentException($"A component with type {typeof(T).Name} has not been added to {entity}.");
            return (T)value;
        }

        public void SetComponentData<T>(Entity entity, T value)
        {
            Dictionary<Type, object> components = Components(entity);
            if (!components.ContainsKey(typeof(T)))
                throw new ArgumentException($"A component with type {typeof(T).Name} has not been added to {entity}.");
            components[typeof(T)] = value;
        }

        public bool AddComponent<T>(Entity entity) => AddComponent(entity, ComponentType.ReadWrite<T>());

        public bool AddComponent(Entity entity, ComponentType type)
        {
            Dictionary<Type, object> components = Components(entity);
            if (components.ContainsKey(type.Type))
                return false;
            components[type.Type] = typeof(IBufferElementData).IsAssignableFrom(type.Type)
                ? Activator.CreateInstance(typeof(List<>).MakeGenericType(type.Type))
                : Activator.CreateInstance(type.Type);
            return true;
        }

        public bool AddComponentData<T>(Entity entity, T value)
        {
            bool added = AddComponent<T>(entity);
            SetComponentData(entity, value);
            return added;
        }

        public bool RemoveComponent<T>(Entity entity) => Exists(entity) && Components(entity).Remove(typeof(T));

        public DynamicBuffer<T> GetBuffer<T>(Entity entity) where T : struct
        {
            if (!Components(entity).TryGetValue(typeof(T), out object list))
                throw new ArgumentException($"A buffer with type {typeof(T).Name} has not been added to {entity}.");
            return new DynamicBuffer<T>((List<T>)list);
        }

        public DynamicBuffer<T> AddBuffer<T>(Entity entity) where T : struct
        {
            var list = new List<T>();
            Components(entity)[typeof(T)] = list;
            return new DynamicBuffer<T>(list);
        }

        public EntityQuery CreateEntityQuery(params ComponentType[] types) => new EntityQuery(_world, types);

        private Dictionary<Type, object> Components(Entity entity)
        {
            if (!Exists(entity))
                throw new ArgumentException($"{entity} does not exist in world {_world.Name}.");
            return _world.Store[entity.Index];
        }
    }

    public struct DynamicBuffer<T> where T : struct
    {
        /// <summary>
        /// The buffer writes straight into the stored List and stays usable after later structural
        /// changes, while Unity invalidates a DynamicBuffer when the entity's components change.
        /// </summary>
        private readonly List<T> _items;

        internal DynamicBuffer(List<T> items) { _items = items; }

        public int Length => _items.Count;
        public T this[int index] { get => _items[index]; set => _items[index] = value; }
        public int Add(T item) { _items.Add(item); return _items.Count - 1; }
        public void Clear() => _items.Clear();
        public List<T>.Enumerator GetEnumerator() => _items.GetEnumerator();
    }

    public struct EntityQuery
    {
        private readonly World _world;
        private readonly ComponentType[] _types;

        internal EntityQuery(World world, ComponentType[] types) { _world = world; _types = types; }

        /// <summary>
        /// The allocator is ignored: the array wraps a managed copy of the matches at the time of
        /// the call.
        /// </summary>
        public NativeArray<Entity> ToEntityArray(Allocator allocator) => new NativeArray<Entity>(Matches().ToArray());

        public NativeArray<T> ToComponentDataArray<T>(Allocator allocator)
        {
            EntityManager entityManager = _world.EntityManager;
            return new NativeArray<T>(Matches().Select(entity => entityManager.GetComponentData<T>(entity)).ToArray());
        }

        /// <summary>Entities in creation order that hold every required type and no excluded one.</summary>
        private IEnumerable<Entity> Matches()
        {
            ComponentType[] types = _types;
            // Only the Prefab tag is left out by default; Unity's queries also leave out entities
            // with the Disabled tag, which is not defined here.
            bool includePrefabs = types.Any(t => t.Type == typeof(Prefab) && t.AccessModeType != AccessMode.Exclude);
            foreach (KeyValuePair<int, Dictionary<Type, object>> pair in _world.Store.ToList())
            {
                Dictionary<Type, object> components = pair.Value;
                if (!includePrefabs && components.ContainsKey(typeof(Prefab)))
                    continue;
                if (types.All(t => components.ContainsKey(t.Type) == (t.AccessModeType != AccessMode.Exclude)))
                    yield return new Entity { Index = pair.Key, Version = 1 };
            }
        }
    }

    public abstract class ComponentSystemBase
    {
        public World World { get; internal set; }
        public EntityManager EntityManager => World.EntityManager;

        public virtual void OnCreate() { }
        /// <summary>
        /// Public here so World.Update can call it; in Unity OnUpdate is protected and called
        /// through the system's own Update.
        /// </summary>
        public abstract void OnUpdate();
        public virtual void OnDestroy() { }
    }

    public abstract class SystemBase : ComponentSystemBase { }

    public class World : IDisposable
    {
        private static readonly List<World> AllWorlds = new List<World>();
        private readonly List<ComponentSystemBase> _systems = new List<ComponentSystemBase>();
        internal readonly SortedDictionary<int, Dictionary<Type, object>> Store = new SortedDictionary<int, Dictionary<Type, object>>();

        public World(string name)
        {
            Name = name;
            IsCreated = true;
            AllWorlds.Add(this);
        }

        public static IReadOnlyList<World> All => AllWorlds;
        public static World DefaultGameObjectInjectionWorld { get; set; }

        public string Name { get; }
        public bool IsCreated { get; private set; }
        public EntityManager EntityManager => new EntityManager(this);
        public IReadOnlyList<ComponentSystemBase> Systems => _systems;

        public T GetExistingSystemManaged<T>() where T : ComponentSystemBase => _systems.OfType<T>().FirstOrDefault();

        public T CreateSystemManaged<T>() where T : ComponentSystemBase, new()
        {
            var system = new T { World = this };
            _systems.Add(system);
            system.OnCreate();
            return system;
        }

        /// <summary>One frame: every system in creation order. A throwing system is logged and the frame goes on.</summary>
        public void Update()
        {
            foreach (ComponentSystemBase system in _systems.ToList())
            {
                try { system.OnUpdate(); }
                catch (Exception ex) { Console.Error.WriteLine($"[{Name}] {system.GetType().Name}: {ex}"); }
            }
        }

        public void Dispose()
        {
            foreach (ComponentSystemBase system in _systems)
                system.OnDestroy();
            IsCreated = false;
            AllWorlds.Remove(this);
            if (DefaultGameObjectInjectionWorld == this)
                DefaultGameObjectInjectionWorld = null;
            Store.Clear();
        }
    }
}

namespace Unity.Collections
{
    public enum Allocator { Temp, TempJob, Persistent }

    public struct NativeArray<T> : IDisposable
    {
        private readonly T[] _items;

        internal NativeArray(T[] items) { _items = items; }

        public int Length => _items.Length;
        public T this[int index] { get => _items[index]; set => _items[index] = value; }
        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)_items).GetEnumerator();
        /// <summary>
        /// Does nothing here, while in Unity Dispose frees the native memory and later access
        /// throws.
        /// </summary>
        public void Dispose() { }
    }

    public struct FixedString512Bytes
    {
        /// <summary>
        /// Holds a string of any length here, while Unity's type has a fixed byte capacity.
        /// </summary>
        public string Value;

        public static implicit operator FixedString512Bytes(string value) => new FixedString512Bytes { Value = value };
        public override string ToString() => Value;
    }
}

namespace Unity.Mathematics
{
    public struct float2
    {
        public float x, y;
        public float2(float x, float y) { this.x = x; this.y = y; }
        public static float2 operator -(float2 a, float2 b) => new float2(a.x - b.x, a.y - b.y);
    }

    public struct float3
    {
        public float x, y, z;
        public float3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static float3 operator +(float3 a, float3 b) => new float3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static float3 operator *(float3 a, float b) => new float3(a.x * b, a.y * b, a.z * b);
    }

    public struct quaternion
    {
        public float x, y, z, w;
        public quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static readonly quaternion identity = new quaternion(0f, 0f, 0f, 1f);
    }

    public static class math
    {
        /// <summary>Rotates v by q: v + 2w(u x v) + 2u x (u x v), u being q's vector part.</summary>
        public static float3 mul(quaternion q, float3 v)
        {
            float3 u = new float3(q.x, q.y, q.z);
            float3 t = cross(u, v) * 2f;
            return v + t * q.w + cross(u, t);
        }

        public static float lengthsq(float2 v) => v.x * v.x + v.y * v.y;

        private static float3 cross(float3 a, float3 b) => new float3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
    }
}

namespace Unity.Transforms
{
    using Unity.Entities;
    using Unity.Mathematics;

    public struct Translation : IComponentData { public float3 Value; }
    public struct Rotation : IComponentData { public quaternion Value; }
}
