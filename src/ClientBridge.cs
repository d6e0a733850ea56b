/*
 * Lets a client send command lines to the server as chat events and collects the server's chat
 * replies for display. Pump runs Tick and NocturneUi.Tick at most once per frame, whether it is
 * called from a MonoBehaviour Update or from a Harmony postfix on the client data system. Tick
 * picks a live world, preferring the probe-captured one over the default world, and rebinds its
 * queries when the world instance changes. It also retries Harmony patches every two seconds and
 * re-finds the local user and character entities. Send builds a chat request entity and opens a
 * three-second capture window, during which the ChatCapture prefix copies server chat into
 * Captured as well as Replies. Other prefixes suppress gameplay input while UiOpen and reset
 * session state on bootstrap teardown; warnings are throttled to one per ten seconds.
 */
using HarmonyLib;
using ProjectM.Network;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using Unity.Collections;
using Unity.Entities;

namespace NocturneMod;

// Sends command lines to the server from the client through the chat pipeline.
// A ChatMessageEvent entity carries FromCharacter + NetworkEventType +
// SendNetworkEventTag + ChatMessageEvent and is picked up by the server.
// Server chat that arrives shortly after a send is captured as that command's output.
internal static class ClientBridge
{
    /// <summary>True once a live world and the local player's entities are bound.</summary>
    public static bool Bound =>
        _world != null && _world.IsCreated && LocalUser != Entity.Null
        && LocalCharacter != Entity.Null && _world.EntityManager.Exists(LocalUser)
        && _world.EntityManager.Exists(LocalCharacter);

    /// <summary>
    /// Keeps the Harmony instance for all later patching; if neither probe type resolves yet, Tick
    /// retries InstallWorldProbe on each call until one patch succeeds.
    /// </summary>
    public static void Init(Harmony harmony)
    {
        _harmony = harmony;
        InstallWorldProbe();
    }
    
    /// <summary>
    /// Pump is reachable from both the behaviour's Update and the probe postfix in one frame, so
    /// the frame check keeps the ticks to one run per frame; exceptions are logged through
    /// ReportError and never escape into the game loop.
    /// </summary>
    public static void Pump(string source)
    {
        var frame = Time.frameCount;
        if (frame == _lastFrame)
            return;
        _lastFrame = frame;

        try
        {
            // Only the first caller's source is logged, which shows whether the behaviour or the
            // probe started the pump.
            if (!_pumpLogged)
            {
                _pumpLogged = true;
                Diag($"pump started from {source}.");
            }
            Tick();
            NocturneUi.Tick();
        }
        catch (System.Exception ex)
        {
            ReportError(ex);
        }
    }

    // --- World discovery ----------------------------------------------------
    // Postfix CommonClientDataSystem.OnUpdate and read the client world from
    // its World property.
    private static void InstallWorldProbe()
    {
        // Candidate type names are tried in order; a missing type or a failed patch moves on to
        // the next name, and the first successful patch ends the loop.
        if (_harmony == null || _probeInstalled) return;
        foreach (var typeName in new[] { "ProjectM.CommonClientDataSystem", "ProjectM.UI.CommonClientDataSystem" })
        {
            var type = AccessTools.TypeByName(typeName);
            if (type == null) continue;
            try
            {
                // Prefers the parameterless OnUpdate overload and falls back to a lookup by name
                // alone.
                var target =
                    type.GetMethod("OnUpdate", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public,
                        null, System.Type.EmptyTypes, null)
                    ?? AccessTools.Method(type, "OnUpdate");
                var postfix = typeof(ClientBridge).GetMethod(nameof(WorldProbePostfix),
                    BindingFlags.NonPublic | BindingFlags.Static);
                if (target == null || postfix == null)
                    continue;
                _harmony.Patch(target, postfix: new HarmonyMethod(postfix));
                _probeInstalled = true;
                Diag($"world probe installed on {typeName}.");
            }
            catch (System.Exception ex)
            {
                ReportOnce($"[UI] world probe on {typeName} failed: {ex.Message}");
                continue;
            }
            // Reached only after a successful patch, because the catch block continues before
            // getting here.
            break;
        }
    }

    /// <summary>
    /// Harmony injects the patched system as __instance; World is read by reflection, and every
    /// exception is swallowed so the probe cannot break the original update.
    /// </summary>
    private static void WorldProbePostfix(object __instance)
    {
        try
        {
            var world = __instance?.GetType().GetProperty("World")?.GetValue(__instance) as World;
            AdoptWorld(world);
            Pump("client system");
        }
        catch
        {
        }
    }

    /// <summary>
    /// Remembers the client world seen by the probe; it is preferred over DefaultGameObjectInjectionWorld.
    /// </summary>
    private static void AdoptWorld(World world)
    {
        if (world == null) return;
        // A destroyed probe world is forgotten together with the bound world, so a later live
        // world can be adopted and bound again on the next Tick.
        if (_probeWorld != null && !_probeWorld.IsCreated)
        {
            _probeWorld = null;
            _world = null;
        }
        // The first live world wins; later worlds are ignored until this one is destroyed or
        // ResetSession clears it.
        if (!world.IsCreated || _probeWorld != null) return;
        _probeWorld = world;
        Diag($"client world from CommonClientDataSystem: {world.Name}");
    }

    /// <summary>To the BepInEx log (and so LogOutput.log) - not Debug.Log, which only reaches the game log.</summary>
    internal static void Diag(string message)
    {
        try { Plugin.Logger?.LogInfo($"[UI] {message}"); }
        catch { }
    }

    public static void Tick()
    {
        if (!_probeInstalled)
            InstallWorldProbe();

        var world = _probeWorld;
        // Falls back to the default injection world when the probe has not yet seen a live client
        // world.
        if (world == null || !world.IsCreated)
            world = World.DefaultGameObjectInjectionWorld;
        if (world == null || !world.IsCreated)
            return;

        // Compares references, so a new world instance, such as after reconnecting, triggers a
        // full rebind that also drops the old entity handles.
        if (!ReferenceEquals(world, _world))
            BindWorld(world);

        // Retry patching until it sticks.
        if ((!_patchedChat || !_patchedInput || !_patchedTeardown) && Time.realtimeSinceStartup >= _nextPatchAttempt)
        {
            _nextPatchAttempt = Time.realtimeSinceStartup + 2f;
            EnsurePatches(world);
        }

        // Rebinds when a handle is null or its entity was destroyed, for example when the
        // character respawns.
        if (LocalUser == Entity.Null || LocalCharacter == Entity.Null
            || !world.EntityManager.Exists(LocalUser)
            || !world.EntityManager.Exists(LocalCharacter))
        {
            BindEntities(world);
        }
    }

    /// <summary>
    /// Clears the player handles and builds the three queries; if query creation throws,
    /// _queriesReady stays false and binding and chat capture do nothing until another world is
    /// bound.
    /// </summary>
    private static void BindWorld(World world)
    {
        _world = world;
        _queriesReady = false;
        LocalUser = Entity.Null;
        LocalCharacter = Entity.Null;
        _bindLogged = false;

        try
        {
            var em = world.EntityManager;
            _userQuery = em.CreateEntityQuery(ComponentType.ReadOnly<LocalUser>());
            _charQuery = em.CreateEntityQuery(ComponentType.ReadOnly<LocalCharacter>());
            _chatQuery = em.CreateEntityQuery(ComponentType.ReadOnly<ChatMessageServerEvent>());
            _queriesReady = true;
            Diag($"world bound: {world.Name}");
        }
        catch (System.Exception ex)
        {
            ReportOnce($"[UI] world queries failed: {ex.Message}");
        }
    }

    private static void BindEntities(World world)
    {
        try
        {
            // A null or destroyed handle is re-queried, and the first matching entity is taken;
            // the Temp array is disposed in finally even if indexing throws.
            if (_queriesReady && !world.EntityManager.Exists(LocalUser))
            {
                var users = _userQuery.ToEntityArray(Allocator.Temp);
                try { if (users.Length > 0) LocalUser = users[0]; }
                finally { users.Dispose(); }
            }
            if (_queriesReady && !world.EntityManager.Exists(LocalCharacter))
            {
                var chars = _charQuery.ToEntityArray(Allocator.Temp);
                try { if (chars.Length > 0) LocalCharacter = chars[0]; }
                finally { chars.Dispose(); }
            }
            // Logs once per world binding, when both handles are set.
            if (!_bindLogged && LocalUser != Entity.Null && LocalCharacter != Entity.Null)
            {
                _bindLogged = true;
                Diag("player entities bound.");
            }
        }
        catch (System.Exception ex)
        {
            ReportOnce($"[UI] bind failed: {ex.Message}");
        }
    }

    /// <summary>Send a command line through the server's chat pipeline.</summary>
    public static bool Send(string command)
    {
        // Refuses to send, and says so in the reply log, until a world and both player entities
        // are live.
        if (!Bound)
        {
            AddReply("Not connected to a world yet.");
            return false;
        }
        try
        {
            Diag($"send: {command}");
            // The echo is added before BeginCapture clears Captured, so it appears only in Replies
            // and Captured holds only the server output.
            AddReply($"> {command}");    // echo the command into the reply log
            var em = _world.EntityManager;
            // The request entity carries the sender, the chat event id, the send tag and the text,
            // which is the shape the server handles as an incoming chat message.
            var req = em.CreateEntity(
                ComponentType.ReadWrite<FromCharacter>(),
                ComponentType.ReadWrite<NetworkEventType>(),
                ComponentType.ReadOnly<SendNetworkEventTag>(),
                ComponentType.ReadWrite<ChatMessageEvent>()
            );
            em.SetComponentData(req, new FromCharacter { Character = LocalCharacter, User = LocalUser });
            em.SetComponentData(req, new NetworkEventType
            {
                IsAdminEvent = false,
                EventId = NetworkEvents.EventId_ChatMessageEvent,
                IsDebugEvent = false
            });
            // ReceiverEntity takes the local user's NetworkId; if the user lacks that component
            // the call throws and the send is reported as failed.
            em.SetComponentData(req, new ChatMessageEvent
            {
                MessageText = command,
                MessageType = ChatMessageType.System,
                ReceiverEntity = em.GetComponentData<NetworkId>(LocalUser)
            });
            BeginCapture(3.0);
            return true;
        }
        catch (System.Exception ex)
        {
            AddReply($"Send failed: {ex.Message}");
            ReportOnce($"[UI] send failed: {ex}");
            return false;
        }
    }

    /// <summary>Treat the next few seconds of server chat as this command's output.</summary>
    public static void BeginCapture(double seconds)
    {
        // The window is measured in real time from now; a send at 100.0 s with 3.0 captures
        // replies that arrive up to 103.0 s.
        Captured.Clear();
        _captureUntil = Time.realtimeSinceStartupAsDouble + seconds;
        Dirty = true;
    }

    /// <summary>
    /// Trims text, ignores empty lines and drops a line equal to the previous one. Replies keeps
    /// the newest 40 lines and Captured the newest 30, so a 41st reply removes the oldest.
    /// </summary>
    private static void AddReply(string text)
    {
        if (string.IsNullOrEmpty(text)) return;
        text = text.Trim();
        if (text.Length == 0)
            return;
        if (Replies.Count == 0 || Replies[^1] != text)
        {
            Replies.Add(text);
            while (Replies.Count > 40)
                Replies.RemoveAt(0);
        }
        // The bound is inclusive, so a reply arriving exactly at _captureUntil is still captured.
        if (Time.realtimeSinceStartupAsDouble <= _captureUntil)
        {
            if (Captured.Count == 0 || Captured[^1] != text)
            {
                Captured.Add(text);
                while (Captured.Count > 30)
                    Captured.RemoveAt(0);
            }
        }
        Dirty = true;
    }

    /// <summary>
    /// Maps short type names to the first system type found in the world, then falls back to
    /// full-name lookups. Without ClientChatSystem it returns early, so the input and teardown
    /// patches also wait until the chat system type is found.
    /// </summary>
    private static void EnsurePatches(World world)
    {
        if (_harmony == null) return;

        var types = new Dictionary<string, System.Type>();
        try
        {
            foreach (var system in world.Systems)
            {
                var type = system.GetType();
                if (!types.ContainsKey(type.Name))
                    types[type.Name] = type;
            }
        }
        catch (System.Exception ex)
        {
            ReportOnce($"[UI] system scan failed: {ex.Message}");
            return;
        }
        if (!types.ContainsKey("ClientChatSystem"))
            AddLookupType(types, "ClientChatSystem", "ProjectM.UI.ClientChatSystem");
        if (!types.ContainsKey("ClientChatSystem"))
            return;
        if (!_patchedChat)
            _patchedChat = TryPatch(types, "ClientChatSystem", "OnUpdate", nameof(ChatCapture), null);
        if (!_patchedInput)
        {
            AddLookupType(types, "GameplayInputSystem", "ProjectM.GameplayInputSystem");
            AddLookupType(types, "AbilityInputSystem", "ProjectM.AbilityInputSystem");
            var g = TryPatch(types, "GameplayInputSystem", "OnUpdate", nameof(BlockInput), null);
            var a = TryPatch(types, "AbilityInputSystem", "OnUpdate", nameof(BlockInput), null);
            // Input counts as patched if either system was patched, and after that the other one
            // is not retried.
            _patchedInput = g || a;
        }
        if (!_patchedTeardown)
        {
            _patchedTeardown = TryPatch(types, "ClientBootstrapSystem", "OnDestroy", nameof(WorldTeardown), null);
            // When the bootstrap system was not among the world's systems or patching it failed,
            // the type is looked up by its full name and tried once more.
            if (!_patchedTeardown)
            {
                var boot = AccessTools.TypeByName("ProjectM.ClientBootstrapSystem");
                if (boot != null)
                {
                    types["ClientBootstrapSystem"] = boot;
                    _patchedTeardown = TryPatch(types, "ClientBootstrapSystem", "OnDestroy", nameof(WorldTeardown), null);
                }
            }
        }
    }

    private static void AddLookupType(
        Dictionary<string, System.Type> types,
        string typeName,
        string fullName)
    {
        // A type already found in the world's systems is never replaced by a name lookup.
        if (types.ContainsKey(typeName)) return;
        try
        {
            var type = AccessTools.TypeByName(fullName);
            if (type != null)
                types[typeName] = type;
        }
        catch
        {
        }
    }

    /// <summary>
    /// Returns false when the type or a parameterless instance method is missing or Patch throws,
    /// and true once Patch has been called with whichever patch methods resolved.
    /// </summary>
    private static bool TryPatch(
        Dictionary<string, System.Type> types,
        string typeName,
        string methodName,
        string? prefixName,
        string? postfixName)
    {
        if (!types.TryGetValue(typeName, out var type))
            return false;
        try
        {
            var target = type.GetMethod(methodName, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, null, System.Type.EmptyTypes, null);
            if (target == null)
                return false;
            HarmonyMethod? prefix = null, postfix = null;
            if (prefixName != null)
            {
                var m = typeof(ClientBridge).GetMethod(prefixName, BindingFlags.NonPublic | BindingFlags.Static);
                prefix = m == null ? null : new HarmonyMethod(m);
            }
            if (postfixName != null)
            {
                var m = typeof(ClientBridge).GetMethod(postfixName, BindingFlags.NonPublic | BindingFlags.Static);
                postfix = m == null ? null : new HarmonyMethod(m);
            }
            _harmony.Patch(target, prefix: prefix, postfix: postfix);
            return true;
        }
        catch (System.Exception ex)
        {
            ReportOnce($"[UI] patch {typeName} failed: {ex.Message}");
            return false;
        }
    }

    private static void ChatCapture()
    {
        // Needs the bound world and the chat query; before binding, this prefix returns at once.
        if (!Bound || !_queriesReady) return;
        try
        {
            var em = _world.EntityManager;
            var entities = _chatQuery.ToEntityArray(Allocator.Temp);
            try
            {
                for (int i = 0; i < entities.Length; i++)
                {
                    var entity = entities[i];
                    // The component is checked again before it is read, and entities that lack it
                    // are skipped.
                    if (!em.HasComponent<ChatMessageServerEvent>(entity))
                        continue;
                    var chat = em.GetComponentData<ChatMessageServerEvent>(entity);
                    var text = chat.MessageText.Value;
                    // Lines starting with '.' are treated as command text, and only system,
                    // admin-alert and game-mode messages count as replies.
                    if (string.IsNullOrEmpty(text) || text[0] == '.')
                        continue;   // command lines are not replies
                    if (chat.MessageType != ServerChatMessageType.System
                        && chat.MessageType != ServerChatMessageType.AdminAlert
                        && chat.MessageType != ServerChatMessageType.GameModeEvent)
                        continue;
                    AddReply(text);
                }
            }
            finally
            {
                entities.Dispose();
            }
        }
        catch
        {
        }
    }

    // Keep keystrokes out of the player's character while the window is open:
    // typing 'W' must not walk the character forward.
    public static bool UiOpen;

    /// <summary>
    /// As a Harmony prefix, returning false skips the original OnUpdate, so the gameplay and
    /// ability input systems stop while UiOpen is set.
    /// </summary>
    private static bool BlockInput()
    {
        try
        {
            // Only swallow input while the command window is open so gameplay
            // stays untouched the rest of the time.
            return !UiOpen;
        }
        catch
        {
            // If anything fails here, the original input update is allowed to run.
            return true;
        }
    }

    // Entity handles from the previous world must not outlive it.
    private static void WorldTeardown()
    {
        ResetSession();
    }

    /// <summary>
    /// Clears the world, the player handles, capture state and UiOpen but keeps Replies and the
    /// patch flags, so patches are not reinstalled; a null _world makes the next Tick bind whatever
    /// world it finds.
    /// </summary>
    public static void ResetSession()
    {
        LocalUser = Entity.Null;
        LocalCharacter = Entity.Null;
        _world = null;
        _probeWorld = null;
        _queriesReady = false;
        _bindLogged = false;
        Captured.Clear();
        UiOpen = false;
        NocturneUi.OnWorldTeardown();
    }

    public static void ReportError(System.Exception ex)
        => ReportOnce($"[UI] tick failed: {ex}");

    /// <summary>
    /// Throttles warnings to one per ten seconds of real time and drops the rest: messages at 5.0 s
    /// and 15.0 s are logged, but one at 12.0 s is lost.
    /// </summary>
    private static void ReportOnce(string message)
    {
        if (Time.realtimeSinceStartup < _nextErrorLog) return;
        _nextErrorLog = Time.realtimeSinceStartup + 10f;
        try { Plugin.Logger?.LogWarning(message); }
        catch { }
    }

    /// <summary>
    /// Set true whenever a reply is added or a capture starts, so the UI can tell the lists may
    /// have changed.
    /// </summary>
    public static bool Dirty = true;

    /// <summary>
    /// Holds the newest 40 reply lines, including echoed commands; Captured keeps up to 30 lines
    /// from the current capture window.
    /// </summary>
    public static readonly List<string> Replies = new();
    public static readonly List<string> Captured = new();

    public static Entity LocalUser { get; private set; } = Entity.Null;
    public static Entity LocalCharacter { get; private set; } = Entity.Null;
    /// <summary>
    /// Starts at -1 so that the very first frame, frame 0, is not skipped.
    /// </summary>
    private static int _lastFrame = -1;

    private static Harmony? _harmony;
    private static World? _world;
    private static EntityQuery _userQuery;
    private static EntityQuery _charQuery;
    private static EntityQuery _chatQuery;
    private static bool _queriesReady;
    /// <summary>
    /// End of the capture window in real time; it starts at zero, so nothing is captured before the
    /// first send.
    /// </summary>
    private static double _captureUntil;
    private static bool _patchedChat;
    private static bool _patchedInput;
    private static bool _patchedTeardown;
    private static float _nextErrorLog = 0f;
    /// <summary>
    /// Zero at first, so the first Tick with a live world tries patching immediately.
    /// </summary>
    private static float _nextPatchAttempt;
    private static World? _probeWorld;
    private static bool _probeInstalled;
    private static bool _pumpLogged;
    private static bool _bindLogged;
}
