// Stand-in for one local game session of the game: a Server world and a client world with the
// game's systems, one player (user and character, with 8 ability slots) and a target dummy, a
// frame step, and the player's acts: chat, hits through an owned spell source, being hit, a kill,
// a respawn, a V Blood unlock, key presses, and reading or clicking the UI that is on screen.
using System;
using System.Collections.Generic;
using System.Linq;
using ProjectM.Network;
using ProjectM.Scripting;
using ProjectM.UI;
using Stunlock.Core;
using TMPro;
using Unity.Entities;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.UI;

namespace ProjectM
{
    public sealed class LocalGame
    {
        public const float FrameSeconds = 1f / 30f;
        /// <summary>Frames for a line to reach the server and its replies to come back and show.</summary>
        public const int ReplyFrames = 3;
        private const int UserNetworkId = 1, CharacterNetworkId = 2;

        private readonly SpawnUnitSystem _spawns;
        private readonly ClientChatSystem _chat;

        public LocalGame(ulong platformId = 76561198000000001, bool isAdmin = true, bool batchMode = false)
        {
            Application.isBatchMode = batchMode;
            Server = new World("Server");
            Server.CreateSystemManaged<PrefabCollectionSystem>();
            Server.CreateSystemManaged<ServerScriptMapper>();
            Server.CreateSystemManaged<ChatMessageSystem>();
            _spawns = Server.CreateSystemManaged<SpawnUnitSystem>();
            Server.CreateSystemManaged<DealDamageSystem>();
            Server.CreateSystemManaged<LifeTimeSystem>();
            Server.CreateSystemManaged<ReplaceAbilityOnSlotSystem>();
            Server.CreateSystemManaged<DestroySystem>();

            Client = new World("Client_0");
            Client.CreateSystemManaged<CommonClientDataSystem>();
            _chat = Client.CreateSystemManaged<ClientChatSystem>();
            Client.CreateSystemManaged<GameplayInputSystem>();
            Client.CreateSystemManaged<AbilityInputSystem>();
            Client.CreateSystemManaged<SendNetworkEventSystem>();
            Client.CreateSystemManaged<ClientBootstrapSystem>();
            World.DefaultGameObjectInjectionWorld = Client;
            LocalNetwork.Connect(Server, Client, UserNetworkId);

            EntityManager server = Server.EntityManager;
            User = server.CreateEntity(ComponentType.ReadWrite<User>(), ComponentType.ReadWrite<NetworkId>());
            server.SetComponentData(User, new User { PlatformId = platformId, IsAdmin = isAdmin });
            server.SetComponentData(User, new NetworkId { Normal = UserNetworkId });
            Character = Spawn(GamePrefabs.PlayerCharacter, new float3(0f, 0f, 0f));
            server.AddComponentData(Character, new NetworkId { Normal = CharacterNetworkId });
            DynamicBuffer<AbilityGroupSlotBuffer> slots = server.AddBuffer<AbilityGroupSlotBuffer>(Character);
            foreach (PrefabGUID group in GamePrefabs.PlayerAbilities)
            {
                Entity slot = server.CreateEntity(ComponentType.ReadWrite<AbilityGroupSlot>());
                ReplaceAbilityOnSlotSystem.SetSlotGroup(server, slot, group);
                slots.Add(new AbilityGroupSlotBuffer { GroupSlotEntity = new NetworkedEntity { _Entity = slot }, BaseAbilityGroupOnSlot = group });
            }
            Target = Spawn(GamePrefabs.TargetDummy, new float3(0f, 0f, 3f));

            EntityManager client = Client.EntityManager;
            ClientUser = client.CreateEntity(ComponentType.ReadWrite<LocalUser>(), ComponentType.ReadWrite<NetworkId>());
            client.SetComponentData(ClientUser, new NetworkId { Normal = UserNetworkId });
            ClientCharacter = CreateClientCharacter();
        }

        public World Server { get; }
        public World Client { get; }
        public Entity User { get; }
        public Entity Character { get; }
        public Entity Target { get; }
        public Entity ClientUser { get; }
        public Entity ClientCharacter { get; private set; }
        /// <summary>The unit a SpawnUnitEvent made last.</summary>
        public Entity LastSpawned => _spawns.LastSpawned;
        /// <summary>Every chat line that reached the client, oldest first.</summary>
        public IReadOnlyList<string> ChatLog => _chat.Messages;

        public Entity Spawn(PrefabGUID prefab, float3 position)
            => SpawnUnitSystem.Spawn(Server.EntityManager, Server.GetExistingSystemManaged<PrefabCollectionSystem>()._PrefabGuidToEntityMap[prefab], position);

        /// <summary>Frames: the server world, the client world, behaviours' Update, then end-of-frame work.</summary>
        public void Frame(int count = 1)
        {
            for (int i = 0; i < count; i++)
            {
                Time.frameCount++;
                Time.deltaTime = FrameSeconds;
                Time.timeAsDouble += FrameSeconds;
                Time.realtimeSinceStartupAsDouble += FrameSeconds;
                Server.Update();
                Client.Update();
                PlayerLoop.RunUpdate();
                PlayerLoop.EndOfFrame();
            }
        }

        public void Seconds(float seconds) => Frame((int)Math.Ceiling(seconds / FrameSeconds));

        /// <summary>The player types a line into chat; returns the lines that reached the client meanwhile.</summary>
        public List<string> Chat(string line)
        {
            EntityManager em = Client.EntityManager;
            Entity message = em.CreateEntity(ComponentType.ReadWrite<FromCharacter>(), ComponentType.ReadWrite<NetworkEventType>(),
                ComponentType.ReadOnly<SendNetworkEventTag>(), ComponentType.ReadWrite<ChatMessageEvent>());
            em.SetComponentData(message, new FromCharacter { Character = ClientCharacter, User = ClientUser });
            em.SetComponentData(message, new NetworkEventType { EventId = NetworkEvents.EventId_ChatMessageEvent });
            em.SetComponentData(message, new ChatMessageEvent { MessageText = line, MessageType = ChatMessageType.Local });
            int seen = _chat.Messages.Count;
            Frame(ReplyFrames);
            return _chat.Messages.Skip(seen).ToList();
        }

        /// <summary>The player hits the unit through a spell source the character owns; two frames let a bonus hit land too.</summary>
        public void Hit(Entity unit, float amount) => Damage(Character, unit, amount);

        /// <summary>The target dummy hits the player.</summary>
        public void BeHit(float amount) => Damage(Target, Character, amount);

        public void Kill(Entity unit) => Damage(Character, unit, Server.EntityManager.GetComponentData<Health>(unit).Value);

        private void Damage(Entity owner, Entity unit, float amount)
        {
            EntityManager em = Server.EntityManager;
            Entity source = em.Instantiate(Server.GetExistingSystemManaged<PrefabCollectionSystem>()._PrefabGuidToEntityMap[GamePrefabs.Projectile]);
            em.AddComponentData(source, new EntityOwner { Owner = owner });
            new ServerGameManager(Server).DealDamage(source, unit, GamePrefabs.Projectile, amount, 0f, 1f, true, false, false, null, MainDamageType.Physical);
            Frame(2);
        }

        /// <summary>The client's character entity is destroyed and made anew, as on a respawn.</summary>
        public void Respawn()
        {
            Client.EntityManager.DestroyEntity(ClientCharacter);
            ClientCharacter = CreateClientCharacter();
            Frame();
        }

        private Entity CreateClientCharacter()
        {
            EntityManager client = Client.EntityManager;
            Entity character = client.CreateEntity(ComponentType.ReadWrite<LocalCharacter>(), ComponentType.ReadWrite<NetworkId>(), ComponentType.ReadWrite<Unity.Transforms.Translation>());
            client.SetComponentData(character, new NetworkId { Normal = CharacterNetworkId });
            return character;
        }

        public void UnlockVBlood(PrefabGUID vblood)
        {
            EntityManager em = Server.EntityManager;
            if (!em.HasBuffer<UnlockedVBlood>(User))
                em.AddBuffer<UnlockedVBlood>(User);
            em.GetBuffer<UnlockedVBlood>(User).Add(new UnlockedVBlood { VBlood = vblood });
        }

        /// <summary>The key is down for one frame.</summary>
        public void Press(KeyCode key)
        {
            Input.Down.Add(key);
            Frame();
        }

        /// <summary>Clicks the n-th active button with that label, then lets its command's replies come back.</summary>
        public bool Click(string label, int occurrence = 1)
        {
            foreach (Button button in UnityEngine.Object.Live.OfType<Button>().ToList())
            {
                if (!button.gameObject.activeInHierarchy || button.transform.childCount == 0
                    || button.transform.GetChild(0).GetComponent<TMP_Text>()?.text != label || --occurrence > 0)
                    continue;
                button.onClick.Invoke();
                Frame(ReplyFrames);
                return true;
            }
            return false;
        }

        /// <summary>The texts of the UI on screen, a line per row: buttons in brackets, the parts of a row joined.</summary>
        public List<string> UiLines()
        {
            var lines = new List<string>();
            foreach (GameObject root in UnityEngine.Object.Live.OfType<GameObject>().Where(go => go.transform.parent == null).ToList())
                Describe(root.transform, lines);
            return lines;
        }

        private static void Describe(Transform node, List<string> lines)
        {
            if (!node.gameObject.activeSelf)
                return;
            TMP_Text text = node.GetComponent<TMP_Text>();
            if (text != null && text.text.Length > 0)
                lines.Add(node.parent?.GetComponent<Button>() != null ? "[" + text.text + "]" : text.text);
            float? rowY = null;
            for (int i = 0; i < node.childCount; i++)
            {
                var childLines = new List<string>();
                Describe(node.GetChild(i), childLines);
                float? y = (node.GetChild(i) as RectTransform)?.anchoredPosition.y;
                if (childLines.Count == 1 && y != null && y == rowY)
                    lines[^1] += "  " + childLines[0];
                else
                    lines.AddRange(childLines);
                rowY = childLines.Count == 1 ? y : null;
            }
        }
    }
}
