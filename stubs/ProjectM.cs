// Stand-in for the game's server and client code (ProjectM.*, Stunlock.Core): the components,
// buffers and network events the plug-in reads and writes, the prefab map, the server helpers
// (ServerGameManager, BuffUtility, DestroyUtility) and the systems that make a frame do the
// game's work: chat lines to the command registry, unit spawns, damage to Health, buff ageing,
// ability slot replacement, deferred destruction; on the client chat, input and the network send.
// Not the game's code: written from the plug-in's calls.
using System;
using System.Collections.Generic;
using System.Linq;
using ProjectM.Network;
using ProjectM.Shared;
using Stunlock.Core;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;
using VampireCommandFramework;

namespace Stunlock.Core
{
    public struct PrefabGUID : IComponentData, IEquatable<PrefabGUID>
    {
        public int _Value;

        public PrefabGUID(int value) { _Value = value; }

        public bool Equals(PrefabGUID other) => _Value == other._Value;
        public override bool Equals(object obj) => obj is PrefabGUID other && Equals(other);
        public override int GetHashCode() => _Value;
        public override string ToString() => "PrefabGUID(" + _Value + ")";
    }
}

namespace ProjectM
{
    public struct ModifiableFloat { public float _Value; public float Value => _Value; }
    public struct ModifiableInt { public int _Value; public int Value => _Value; }
    public struct NetworkedEntity { public Entity _Entity; }

    public struct Health : IComponentData { public float Value; public ModifiableFloat MaxHealth; public bool IsDead; }
    public struct Dead : IComponentData { }
    public struct UnitLevel : IComponentData { public ModifiableInt Level; }
    public struct EntityOwner : IComponentData { public Entity Owner; }
    public struct Buff : IComponentData { public Entity Target; }
    public struct Age : IComponentData { public float Value; }
    public enum LifeTimeEndAction { None, Destroy }
    public struct LifeTime : IComponentData { public float Duration; public LifeTimeEndAction EndAction; }
    [Flags] public enum BuffCategoryFlag { None = 0, PersistsThroughDeath = 1 }
    public struct BuffCategory : IComponentData { public BuffCategoryFlag Groups; }
    public struct FreeCastBuff : IComponentData { }
    public struct VBloodAbilityData : IComponentData { }
    public struct UnlockedVBlood : IBufferElementData { public PrefabGUID VBlood; }
    /// <summary>Set by DestroyUtility; DestroySystem removes tagged entities at the end of the frame.</summary>
    public struct DestroyTag : IComponentData { }
    public enum DestroyDebugReason { None, TryRemoveBuff }

    public enum UnitStatType
    {
        PhysicalPower, SpellPower, MaxHealth, PhysicalResistance, SpellResistance, PrimaryAttackSpeed, MovementSpeed,
        SpellCooldownRecoveryRate, WeaponCooldownRecoveryRate, CooldownRecoveryRate, PhysicalCriticalStrikeChance,
        PhysicalLifeLeech, SpellLifeLeech
    }
    public enum ModificationType { Add, MultiplyAdd }
    public enum AttributeCapType { Uncapped }

    public struct ModificationId
    {
        private static int _last;
        public int Id;

        public static ModificationId NewId(int offset) => new ModificationId { Id = System.Threading.Interlocked.Increment(ref _last) + offset };
    }

    public struct ModifyUnitStatBuff_DOTS : IBufferElementData
    {
        public UnitStatType StatType;
        public ModificationType ModificationType;
        public AttributeCapType AttributeCapType;
        public float Value;
        public float Modifier;
        public ModificationId Id;
    }

    public enum ReplaceAbilityTarget { Self }
    public enum GroupSlotModificationCastBlockType { None }

    public struct ReplaceAbilityOnSlotBuff : IBufferElementData
    {
        public ReplaceAbilityTarget Target;
        public int Slot;
        public PrefabGUID NewGroupId;
        public int Priority;
        public bool CopyCooldown;
        public GroupSlotModificationCastBlockType CastBlockType;
    }

    public struct ReplaceAbilityOnSlotData : IComponentData { }

    /// <summary>One entry per ability slot of a character, indexed by slot number.</summary>
    public struct AbilityGroupSlotBuffer : IBufferElementData
    {
        public NetworkedEntity GroupSlotEntity;
        public PrefabGUID BaseAbilityGroupOnSlot;
    }

    /// <summary>A slot entity; StateEntity is the ability group now on the slot.</summary>
    public struct AbilityGroupSlot : IComponentData
    {
        public NetworkedEntity StateEntity;

        public struct DirtyTag : IComponentData { }
    }

    public enum MainDamageType { Physical, Magic }

    public struct DealDamageEvent : IComponentData
    {
        public Entity Target;
        public Entity SpellSource;
        public float RawDamage;
        public MainDamageType MainType;
    }

    public static class BuffUtility
    {
        /// <summary>The first buff of that prefab whose target is the given entity.</summary>
        public static bool TryGetBuff(EntityManager entityManager, Entity target, PrefabGUID prefab, out Entity buff)
        {
            foreach (Entity entity in entityManager.CreateEntityQuery(ComponentType.ReadOnly<Buff>(), ComponentType.ReadOnly<PrefabGUID>()).ToEntityArray(Allocator.Temp))
                if (entityManager.GetComponentData<Buff>(entity).Target == target && entityManager.GetComponentData<PrefabGUID>(entity).Equals(prefab))
                {
                    buff = entity;
                    return true;
                }
            buff = Entity.Null;
            return false;
        }
    }

    /// <summary>The game's prefabs: each guid the plug-in uses, and the local game's own units.</summary>
    public static class GamePrefabs
    {
        public static readonly PrefabGUID PlayerCharacter = new PrefabGUID(101);
        public static readonly PrefabGUID TargetDummy = new PrefabGUID(102);
        public static readonly PrefabGUID Projectile = new PrefabGUID(103);
        public static readonly PrefabGUID DraculaVBlood = new PrefabGUID(-327335305);
        public static readonly PrefabGUID[] PlayerAbilities = Enumerable.Range(110, 8).Select(id => new PrefabGUID(id)).ToArray();

        private static readonly int[] Buffs = { 1171608023, 651199070, -650272969, -31099041, -1548063130, 355774169, -948292568 };
        private static readonly int[] Bosses = { 591725925, -484556888, 326378955, -1383529374, -327335305 };
        private static readonly int[] BossAbilities =
        {
            -459642635, 532210332, -1940289109, 797450963, -7407393, -1765846328, 922419960, 51772774, -947518364, 834886466,
            -1852467646, 1825130923, 2099754785, 1173842428, 1990869093, -616120746, 1680946425, 1185642044, -737556373, 985201241,
            1501188283, 1552780633, 224496996, -1503146131, -841402173, 1624827356, 308360499, -1110188840, -743963442, 1607170837,
            139802405, -315621824, 168833229, -385314771, -407341422, 1584749067, 613355091, -985136954, 896963123, 1964067196,
            526997488, -1973550282, 455219779, -453755281, 840159262, 1452056926, 2003603501, 69086718, 74226303, -1796211602,
            2102431676, -1592003626, -1193077056, -833255541
        };

        internal static void Create(EntityManager em, Dictionary<PrefabGUID, Entity> map)
        {
            Entity Add(PrefabGUID guid, params ComponentType[] types)
            {
                Entity prefab = em.CreateEntity(types.Concat(new[] { ComponentType.ReadWrite<Prefab>(), ComponentType.ReadWrite<PrefabGUID>() }).ToArray());
                em.SetComponentData(prefab, guid);
                return map[guid] = prefab;
            }
            void Unit(PrefabGUID guid, float health, int level)
            {
                Entity unit = Add(guid, ComponentType.ReadWrite<Health>(), ComponentType.ReadWrite<UnitLevel>(), ComponentType.ReadWrite<Translation>(), ComponentType.ReadWrite<Rotation>());
                em.SetComponentData(unit, new Health { Value = health, MaxHealth = new ModifiableFloat { _Value = health } });
                em.SetComponentData(unit, new UnitLevel { Level = new ModifiableInt { _Value = level } });
                em.SetComponentData(unit, new Rotation { Value = quaternion.identity });
            }

            foreach (int id in Buffs)
                em.SetComponentData(Add(new PrefabGUID(id), ComponentType.ReadWrite<Buff>(), ComponentType.ReadWrite<Age>(), ComponentType.ReadWrite<LifeTime>()),
                    new LifeTime { Duration = 10f, EndAction = LifeTimeEndAction.Destroy });
            em.AddComponent<FreeCastBuff>(map[new PrefabGUID(-650272969)]);
            foreach (int id in Bosses)
                Unit(new PrefabGUID(id), 20000f, 90);
            Unit(PlayerCharacter, 1000f, 1);
            Unit(TargetDummy, 100000f, 1);
            em.SetComponentData(Add(Projectile, ComponentType.ReadWrite<Age>(), ComponentType.ReadWrite<LifeTime>()),
                new LifeTime { Duration = 1f, EndAction = LifeTimeEndAction.Destroy });
            foreach (PrefabGUID guid in PlayerAbilities)
                Add(guid);
            foreach (int id in BossAbilities)
                Add(new PrefabGUID(id), ComponentType.ReadWrite<VBloodAbilityData>());
        }
    }

    public sealed class PrefabCollectionSystem : SystemBase
    {
        public readonly Dictionary<PrefabGUID, Entity> _PrefabGuidToEntityMap = new Dictionary<PrefabGUID, Entity>();

        public override void OnCreate() => GamePrefabs.Create(EntityManager, _PrefabGuidToEntityMap);
        public override void OnUpdate() { }
    }

    /// <summary>Hands each chat line that starts with '.' to the command registry; other lines go to every user.</summary>
    public sealed class ChatMessageSystem : SystemBase
    {
        public override void OnUpdate()
        {
            EntityManager em = EntityManager;
            foreach (Entity message in em.CreateEntityQuery(ComponentType.ReadOnly<ChatMessageEvent>(), ComponentType.ReadOnly<FromCharacter>()).ToEntityArray(Allocator.Temp))
            {
                string text = em.GetComponentData<ChatMessageEvent>(message).MessageText.Value ?? string.Empty;
                FromCharacter from = em.GetComponentData<FromCharacter>(message);
                em.DestroyEntity(message);
                // In this stub a line that starts with '.' goes straight to the command
                // framework's registry. The game's own chat system has no call into that
                // framework, which reaches chat lines only by hooking the system from outside.
                if (text.StartsWith("."))
                    CommandRegistry.Handle(new ChatCommandContext(new VChatEvent(from.User, from.Character),
                        reply => LocalNetwork.ToClient(em, from.User, reply, ServerChatMessageType.System)), text);
                else
                    foreach (Entity user in em.CreateEntityQuery(ComponentType.ReadOnly<User>()).ToEntityArray(Allocator.Temp))
                        LocalNetwork.ToClient(em, user, text, ServerChatMessageType.Global);
            }
        }
    }

    /// <summary>Turns each SpawnUnitEvent into a unit of that prefab at that ground position.</summary>
    public sealed class SpawnUnitSystem : SystemBase
    {
        internal Entity LastSpawned;

        public override void OnUpdate()
        {
            EntityManager em = EntityManager;
            Dictionary<PrefabGUID, Entity> prefabs = World.GetExistingSystemManaged<PrefabCollectionSystem>()._PrefabGuidToEntityMap;
            foreach (Entity request in em.CreateEntityQuery(ComponentType.ReadOnly<SpawnUnitEvent>()).ToEntityArray(Allocator.Temp))
            {
                SpawnUnitEvent spawn = em.GetComponentData<SpawnUnitEvent>(request);
                em.DestroyEntity(request);
                if (prefabs.TryGetValue(spawn.UnitPrefabGuid, out Entity prefab) && em.HasComponent<Health>(prefab))
                    LastSpawned = Spawn(em, prefab, new float3(spawn.Position.x, 0f, spawn.Position.y));
            }
        }

        internal static Entity Spawn(EntityManager em, Entity prefab, float3 position)
        {
            Entity unit = em.Instantiate(prefab);
            em.SetComponentData(unit, new Translation { Value = position });
            return unit;
        }
    }

    /// <summary>Applies each damage event to its target's Health (Dead at 0). Events stay until the end of the frame.</summary>
    public sealed class DealDamageSystem : SystemBase
    {
        public override void OnUpdate()
        {
            EntityManager em = EntityManager;
            foreach (Entity entity in em.CreateEntityQuery(ComponentType.ReadOnly<DealDamageEvent>(), ComponentType.Exclude<DestroyTag>()).ToEntityArray(Allocator.Temp))
            {
                DealDamageEvent damage = em.GetComponentData<DealDamageEvent>(entity);
                DestroyUtility.Destroy(em, entity);
                if (!em.HasComponent<Health>(damage.Target))
                    continue;
                Health health = em.GetComponentData<Health>(damage.Target);
                if (health.IsDead)
                    continue;
                health.Value = Math.Max(0f, health.Value - damage.RawDamage);
                health.IsDead = health.Value <= 0f;
                em.SetComponentData(damage.Target, health);
                if (!health.IsDead)
                    continue;
                // The corpse stays for five seconds.
                em.AddComponent<Dead>(damage.Target);
                em.AddComponentData(damage.Target, new Age());
                em.AddComponentData(damage.Target, new LifeTime { Duration = 5f, EndAction = LifeTimeEndAction.Destroy });
            }
        }
    }

    /// <summary>Ages entities and destroys those whose LifeTime has run out with EndAction Destroy.</summary>
    public sealed class LifeTimeSystem : SystemBase
    {
        public override void OnUpdate()
        {
            EntityManager em = EntityManager;
            foreach (Entity entity in em.CreateEntityQuery(ComponentType.ReadWrite<Age>(), ComponentType.ReadOnly<LifeTime>(), ComponentType.Exclude<DestroyTag>()).ToEntityArray(Allocator.Temp))
            {
                Age age = em.GetComponentData<Age>(entity);
                age.Value += Time.deltaTime;
                em.SetComponentData(entity, age);
                LifeTime lifeTime = em.GetComponentData<LifeTime>(entity);
                if (lifeTime.EndAction == LifeTimeEndAction.Destroy && lifeTime.Duration >= 0f && age.Value >= lifeTime.Duration)
                    DestroyUtility.Destroy(em, entity);
            }
        }
    }

    /// <summary>
    /// Puts on each character slot the highest-priority ReplaceAbilityOnSlotBuff entry of the buffs
    /// on it (a later buff wins a tie), or the slot's base group when none applies; so a slot comes
    /// back when its buff goes. Dirty tags are cleared once the slots are in step.
    /// </summary>
    public sealed class ReplaceAbilityOnSlotSystem : SystemBase
    {
        public override void OnUpdate()
        {
            EntityManager em = EntityManager;
            NativeArray<Entity> buffs = em.CreateEntityQuery(ComponentType.ReadOnly<Buff>(), ComponentType.ReadOnly<ReplaceAbilityOnSlotBuff>(), ComponentType.Exclude<DestroyTag>()).ToEntityArray(Allocator.Temp);
            foreach (Entity character in em.CreateEntityQuery(ComponentType.ReadOnly<AbilityGroupSlotBuffer>()).ToEntityArray(Allocator.Temp))
            {
                DynamicBuffer<AbilityGroupSlotBuffer> slots = em.GetBuffer<AbilityGroupSlotBuffer>(character);
                var groups = new PrefabGUID[slots.Length];
                var priorities = new int[slots.Length];
                for (int i = 0; i < slots.Length; i++)
                {
                    groups[i] = slots[i].BaseAbilityGroupOnSlot;
                    priorities[i] = int.MinValue;
                }
                foreach (Entity buff in buffs)
                {
                    if (em.GetComponentData<Buff>(buff).Target != character)
                        continue;
                    foreach (ReplaceAbilityOnSlotBuff entry in em.GetBuffer<ReplaceAbilityOnSlotBuff>(buff))
                        if (entry.Slot >= 0 && entry.Slot < slots.Length && entry.Priority >= priorities[entry.Slot])
                        {
                            groups[entry.Slot] = entry.NewGroupId;
                            priorities[entry.Slot] = entry.Priority;
                        }
                }
                for (int i = 0; i < slots.Length; i++)
                {
                    SetSlotGroup(em, slots[i].GroupSlotEntity._Entity, groups[i]);
                    em.RemoveComponent<AbilityGroupSlot.DirtyTag>(slots[i].GroupSlotEntity._Entity);
                }
            }
        }

        /// <summary>Gives the slot a new state entity of that group, unless it already holds it.</summary>
        internal static void SetSlotGroup(EntityManager em, Entity slot, PrefabGUID group)
        {
            AbilityGroupSlot data = em.GetComponentData<AbilityGroupSlot>(slot);
            Entity state = data.StateEntity._Entity;
            if (em.Exists(state) && em.GetComponentData<PrefabGUID>(state).Equals(group))
                return;
            em.DestroyEntity(state);
            data.StateEntity._Entity = em.CreateEntity(ComponentType.ReadWrite<PrefabGUID>());
            em.SetComponentData(data.StateEntity._Entity, group);
            em.SetComponentData(slot, data);
        }
    }

    /// <summary>Removes every entity tagged for destruction; the server's last system of a frame.</summary>
    public sealed class DestroySystem : SystemBase
    {
        public override void OnUpdate()
        {
            foreach (Entity entity in EntityManager.CreateEntityQuery(ComponentType.ReadOnly<DestroyTag>()).ToEntityArray(Allocator.Temp))
                EntityManager.DestroyEntity(entity);
        }
    }

    // ---------- client systems ----------

    /// <summary>Holds the client's common data; its World property is the client world.</summary>
    public sealed class CommonClientDataSystem : SystemBase
    {
        public override void OnUpdate() { }
    }

    /// <summary>Walks the local character forward while W is held.</summary>
    public sealed class GameplayInputSystem : SystemBase
    {
        public override void OnUpdate()
        {
            if (!Input.GetKey(KeyCode.W))
                return;
            foreach (Entity character in EntityManager.CreateEntityQuery(ComponentType.ReadOnly<LocalCharacter>(), ComponentType.ReadWrite<Translation>()).ToEntityArray(Allocator.Temp))
            {
                Translation translation = EntityManager.GetComponentData<Translation>(character);
                translation.Value.z += 5f * Time.deltaTime;
                EntityManager.SetComponentData(character, translation);
            }
        }
    }

    /// <summary>Counts the ability key presses of this client.</summary>
    public sealed class AbilityInputSystem : SystemBase
    {
        internal int CastRequests;

        public override void OnUpdate()
        {
            if (Input.GetKeyDown(KeyCode.Q))
                CastRequests++;
        }
    }

    /// <summary>Present for the life of a client session; the world's disposal ends it.</summary>
    public sealed class ClientBootstrapSystem : SystemBase
    {
        public override void OnUpdate() { }
        public override void OnDestroy() { }
    }
}

namespace ProjectM.UI
{
    /// <summary>The client's chat window: each ChatMessageServerEvent that arrives is shown, then consumed.</summary>
    public sealed class ClientChatSystem : SystemBase
    {
        internal readonly List<string> Messages = new List<string>();

        public override void OnUpdate()
        {
            foreach (Entity entity in EntityManager.CreateEntityQuery(ComponentType.ReadOnly<ChatMessageServerEvent>()).ToEntityArray(Allocator.Temp))
            {
                Messages.Add(EntityManager.GetComponentData<ChatMessageServerEvent>(entity).MessageText.Value);
                EntityManager.DestroyEntity(entity);
            }
        }
    }
}

namespace ProjectM.Shared
{
    public static class DestroyUtility
    {
        /// <summary>Tags the entity; it is removed at the end of the frame, as the game defers destruction.</summary>
        public static void Destroy(EntityManager entityManager, Entity entity, DestroyDebugReason reason = DestroyDebugReason.None)
        {
            if (entityManager.Exists(entity))
                entityManager.AddComponent<DestroyTag>(entity);
        }
    }
}

namespace ProjectM.Gameplay.Scripting
{
    public struct Script_Buff_Shapeshift_DataShared : IComponentData { }
}

namespace ProjectM.Scripting
{
    public struct ServerGameManager
    {
        private readonly World _world;

        internal ServerGameManager(World world) { _world = world; }

        /// <summary>A new buff of that prefab on the target, owned by the source.</summary>
        public bool TryInstantiateBuffEntityImmediate(Entity source, Entity target, PrefabGUID buff, out Entity buffEntity)
        {
            buffEntity = Entity.Null;
            EntityManager em = _world.EntityManager;
            if (!em.Exists(target) || !_world.GetExistingSystemManaged<PrefabCollectionSystem>()._PrefabGuidToEntityMap.TryGetValue(buff, out Entity prefab) || !em.HasComponent<Buff>(prefab))
                return false;
            buffEntity = em.Instantiate(prefab);
            em.SetComponentData(buffEntity, new Buff { Target = target });
            em.AddComponentData(buffEntity, new EntityOwner { Owner = source });
            return true;
        }

        /// <summary>The stand-in models no casts in progress, so none is left to interrupt.</summary>
        public void InterruptCast(Entity character) { }

        /// <summary>Writes the group onto the live slot at once.</summary>
        public void ModifyAbilityGroupOnSlot(Entity buffEntity, Entity character, int slot, PrefabGUID newGroup, int priority)
            => ReplaceAbilityOnSlotSystem.SetSlotGroup(_world.EntityManager, _world.EntityManager.GetBuffer<AbilityGroupSlotBuffer>(character)[slot].GroupSlotEntity._Entity, newGroup);

        /// <summary>
        /// A damage event of raw damage times the multiplier, applied by DealDamageSystem on its
        /// next update. Resource damage, the flags and the tag are taken but not modelled.
        /// </summary>
        public void DealDamage(Entity source, Entity target, PrefabGUID ability, float rawDamage, float resourceDamage, float multiplier,
            bool direct, bool critical, bool ignoreResistances, string tag, MainDamageType mainType)
        {
            EntityManager em = _world.EntityManager;
            Entity damage = em.CreateEntity(ComponentType.ReadWrite<DealDamageEvent>());
            em.SetComponentData(damage, new DealDamageEvent { Target = target, SpellSource = source, RawDamage = rawDamage * multiplier, MainType = mainType });
        }
    }

    public sealed class ServerScriptMapper : SystemBase
    {
        public ServerGameManager GetServerGameManager() => new ServerGameManager(World);
        public override void OnUpdate() { }
    }
}

namespace ProjectM.Network
{
    public struct NetworkId : IComponentData { public int Normal; }
    public struct User : IComponentData { public ulong PlatformId; public bool IsAdmin; }
    public struct LocalUser : IComponentData { }
    public struct LocalCharacter : IComponentData { }
    public struct FromCharacter : IComponentData { public Entity Character; public Entity User; }
    public struct NetworkEventType : IComponentData { public bool IsAdminEvent; public int EventId; public bool IsDebugEvent; }
    public struct SendNetworkEventTag : IComponentData { }
    public struct SpawnUnitEvent : IComponentData { public PrefabGUID UnitPrefabGuid; public float2 Position; }
    public enum ChatMessageType { Local, Global, System }
    public struct ChatMessageEvent : IComponentData { public FixedString512Bytes MessageText; public ChatMessageType MessageType; public NetworkId ReceiverEntity; }
    public enum ServerChatMessageType { Local, Global, System, AdminAlert, GameModeEvent }
    public struct ChatMessageServerEvent : IComponentData { public FixedString512Bytes MessageText; public ServerChatMessageType MessageType; }

    public static class NetworkEvents
    {
        public const int EventId_ChatMessageEvent = 1;
        public const int EventId_SpawnUnitEvent = 2;
    }

    /// <summary>The connection of the local game: one server world, a client world per user.</summary>
    internal static class LocalNetwork
    {
        internal static World Server;
        private static readonly Dictionary<int, World> Clients = new Dictionary<int, World>();

        internal static void Connect(World server, World client, int userNetworkId)
        {
            Server = server;
            Clients[userNetworkId] = client;
        }

        /// <summary>A chat line from the server to the user's client, as a ChatMessageServerEvent entity there.</summary>
        internal static void ToClient(EntityManager server, Entity user, string text, ServerChatMessageType type)
        {
            if (!server.HasComponent<NetworkId>(user) || !Clients.TryGetValue(server.GetComponentData<NetworkId>(user).Normal, out World client) || !client.IsCreated)
                return;
            Entity message = client.EntityManager.CreateEntity(ComponentType.ReadWrite<ChatMessageServerEvent>());
            client.EntityManager.SetComponentData(message, new ChatMessageServerEvent { MessageText = text, MessageType = type });
        }

        /// <summary>The entity of this world that carries the given NetworkId.</summary>
        internal static Entity Find(EntityManager em, NetworkId id)
        {
            foreach (Entity entity in em.CreateEntityQuery(ComponentType.ReadOnly<NetworkId>()).ToEntityArray(Allocator.Temp))
                if (em.GetComponentData<NetworkId>(entity).Normal == id.Normal)
                    return entity;
            return Entity.Null;
        }
    }

    /// <summary>
    /// Sends each client event tagged SendNetworkEventTag to the server world, its FromCharacter
    /// pointing at the server's entities of the same NetworkId.
    /// </summary>
    public sealed class SendNetworkEventSystem : SystemBase
    {
        public override void OnUpdate()
        {
            World server = LocalNetwork.Server;
            if (server == null || !server.IsCreated)
                return;
            EntityManager em = EntityManager;
            foreach (Entity entity in em.CreateEntityQuery(ComponentType.ReadOnly<SendNetworkEventTag>(), ComponentType.ReadOnly<FromCharacter>()).ToEntityArray(Allocator.Temp))
            {
                FromCharacter from = em.GetComponentData<FromCharacter>(entity);
                Entity received = server.EntityManager.CreateEntity();
                em.CopyInto(entity, server.EntityManager, received, typeof(SendNetworkEventTag), typeof(FromCharacter));
                server.EntityManager.AddComponentData(received, new FromCharacter
                {
                    User = LocalNetwork.Find(server.EntityManager, em.GetComponentData<NetworkId>(from.User)),
                    Character = LocalNetwork.Find(server.EntityManager, em.GetComponentData<NetworkId>(from.Character))
                });
                em.DestroyEntity(entity);
            }
        }
    }
}
