/*
 * Drives the client side of the plug-in through the shared local game. Clicks on panel labels and
 * key presses go through LocalGame, and server chat lines are put into the client world as
 * ChatMessageServerEvent entities. The assertions read back the panel's text lines and
 * ClientBridge's two lists, Replies and Captured, to check which incoming lines each list keeps,
 * in what order and for how long.
 */
using System.Linq;
using NocturneMod;
using ProjectM;
using ProjectM.Network;
using Unity.Entities;
using Unity.Transforms;
using UnityEngine;
using Xunit;

namespace NocturneCraft.Tests;

public sealed class ClientTests : GameTests
{
    public ClientTests(GameFixture fixture) : base(fixture) { }

    [Fact]
    public void Panel_buttons_send_their_commands_show_the_replies_and_block_input_while_open()
    {
        Assert.True(_f.Game.Click("Nocturne  [F8]"));
        // The panel is found by its object name through FindObjectsOfTypeAll, which also returns
        // inactive objects, and Single fails if it is missing or was built twice.
        RectTransform panel = Resources.FindObjectsOfTypeAll<RectTransform>().Single(rect => rect.gameObject.name == "NocturnePanel");
        Assert.True(panel.gameObject.activeSelf);
        Assert.Equal((1000f, 690f), (panel.sizeDelta.x, panel.sizeDelta.y));
        Assert.True(_f.Game.Click("Champions"));
        // Skip(2) passes the first two UI lines, and the next six must be the tab labels in this
        // fixed order.
        Assert.Equal(new[] { "[Champions]", "[Runes]", "[Items]", "[My items]", "[Status]", "[Nocturne]" }, _f.Game.UiLines().Skip(2).Take(6));

        // Rows are sorted by kit key: bloodqueen, carver, dracula.
        Assert.True(_f.Game.Click("Full", 3));
        // Slot 0 is left out because only slots 1 to 6 take the kit's ability groups.
        Assert.Equal(GameFixture.DraculaSlots, _f.Slots().Skip(1).Take(6));
        _f.Game.Click("Status");
        _f.Game.Click("Check status");
        Assert.Contains("- Boss: Dracula the Immortal King (skills + stats) | +12% spell power, +8% max health, +10% spell cooldown recovery", _f.Game.UiLines());
        // Tier 1 counts Dracula as killed, so the refreshed progress view names The Void King at
        // level 93 as the next challenger.
        _f.Chat(".nocturne admin 1");
        _f.Game.Click("Nocturne");
        _f.Game.Click("Refresh progress");
        Assert.Contains(_f.Game.UiLines(), line => line.StartsWith("Next         The Void King  (lvl 93)"));

        // While the panel is open, W must not move the character, so z stays equal. After F8 hides
        // the panel, the same key moves it to a larger z.
        float z = ClientZ();
        _f.Game.Press(KeyCode.W);
        Assert.Equal(z, ClientZ());
        _f.Game.Press(KeyCode.F8);
        _f.Game.Press(KeyCode.W);
        Assert.False(panel.gameObject.activeSelf);
        Assert.True(ClientZ() > z);
    }

    [Fact]
    public void Send_builds_the_chat_event_and_only_system_admin_and_game_mode_lines_are_replies()
    {
        _f.Game.Respawn();
        Assert.True(ClientBridge.Send(".menu"));
        EntityManager em = _f.Game.Client.EntityManager;
        // Index 0 assumes that this Send made the only ChatMessageEvent entity in the client world
        // at this point.
        Entity sent = em.CreateEntityQuery(ComponentType.ReadOnly<ChatMessageEvent>()).ToEntityArray(Unity.Collections.Allocator.Temp)[0];
        Assert.Equal(".menu", em.GetComponentData<ChatMessageEvent>(sent).MessageText.Value);
        Assert.Equal((_f.Game.ClientCharacter, _f.Game.ClientUser), (em.GetComponentData<FromCharacter>(sent).Character, em.GetComponentData<FromCharacter>(sent).User));
        // ReplyFrames gives the server time to answer. The first captured line is the menu header,
        // and Replies logs the sent command with a "> " prefix.
        _f.Game.Frame(LocalGame.ReplyFrames);
        Assert.Equal("Nocturne menu:", ClientBridge.Captured[0]);
        Assert.Contains("> .menu", ClientBridge.Replies);

        // Of these three lines only the admin alert is captured. The global player line is not
        // logged as a reply, and neither is the system line that starts with '.'.
        Arrive("Server restarts soon", ServerChatMessageType.AdminAlert);
        Arrive("hello from a player", ServerChatMessageType.Global);
        Arrive(".boss off", ServerChatMessageType.System);
        Assert.Equal("Server restarts soon", ClientBridge.Captured[^1]);
        Assert.DoesNotContain("hello from a player", ClientBridge.Replies);
        Assert.DoesNotContain(".boss off", ClientBridge.Replies);

        // After three seconds a game-mode line still becomes the newest reply, but it is no longer
        // added to Captured.
        _f.Game.Seconds(3f);
        Arrive("The hunt begins", ServerChatMessageType.GameModeEvent);
        Assert.Equal("The hunt begins", ClientBridge.Replies[^1]);
        Assert.DoesNotContain("The hunt begins", ClientBridge.Captured);
    }

    [Fact]
    public void Reply_log_keeps_the_newest_40_distinct_lines_and_captured_the_newest_30()
    {
        // Each line arrives twice with frames: 0, so all 90 arrivals are queued before the single
        // frame below.
        ClientBridge.BeginCapture(3.0);
        for (int i = 0; i < 45; i++)
        {
            Arrive("line " + i, ServerChatMessageType.System, frames: 0);
            Arrive("line " + i, ServerChatMessageType.System, frames: 0);
        }
        _f.Game.Frame();
        Assert.Equal(Enumerable.Range(5, 40).Select(i => "line " + i), ClientBridge.Replies);
        Assert.Equal(Enumerable.Range(15, 30).Select(i => "line " + i), ClientBridge.Captured);
    }

    /// <summary>
    /// Reads z from the client world, not from the server world that the fixture's helpers use.
    /// </summary>
    private float ClientZ() => _f.Game.Client.EntityManager.GetComponentData<Translation>(_f.Game.ClientCharacter).Value.z;

    /// <summary>A chat line from the server reaches the client.</summary>
    private void Arrive(string text, ServerChatMessageType type, int frames = 1)
    {
        EntityManager em = _f.Game.Client.EntityManager;
        // The event entity is made in the client world, as a server message would arrive. frames
        // sets how many updates run afterwards; 0 lets a caller queue several lines before one
        // frame.
        Entity message = em.CreateEntity(ComponentType.ReadWrite<ChatMessageServerEvent>());
        em.SetComponentData(message, new ChatMessageServerEvent { MessageText = text, MessageType = type });
        _f.Game.Frame(frames);
    }
}
