/*
 * Drives each chat command of the plug-in through the shared local game and compares the reply
 * lines word for word. Chat returns the reply lines of one command. The tests then read the server
 * world: buffs found by prefab on the player, their stats, the live ability slots and the saved
 * progress file. GameTests resets the boss kit, items and rune before each test, so a test only
 * sets up what it checks. Tests that change the V Blood buffer or the admin flag undo it in a
 * finally block.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using NocturneMod;
using ProjectM;
using ProjectM.Network;
using Unity.Entities;
using UnityEngine;
using Xunit;

namespace NocturneCraft.Tests;

public sealed class CommandTests : GameTests
{
    public CommandTests(GameFixture fixture) : base(fixture) { }

    [Fact]
    public void Load_binds_the_config_writes_the_debug_log_patches_and_starts_both_behaviours()
    {
        // The fixture pointed Paths.ConfigPath at a fresh temporary folder, so this file was
        // written by this run's load.
        string config = File.ReadAllText(Path.Combine(Paths.ConfigPath, "com.nocturne.craft.cfg"));
        Assert.Contains("[Diagnostics]", config);
        Assert.Contains("DetailedLog = True", config);
        // The debug log sits beside the plug-in's assembly, not in the config folder.
        string log = File.ReadAllText(Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), "NocturneCraft-debug.log"));
        Assert.Contains("plugin loaded with 168 item profiles and 14 boss kits.", log);
        // The DealDamageSystem.OnUpdate postfix must belong to the same id that names the config
        // file.
        Assert.Contains(Harmony.GetPatchInfo(AccessTools.Method(typeof(DealDamageSystem), "OnUpdate")).Postfixes, patch => patch.owner == "com.nocturne.craft");
        Assert.True(ClientBridge.Bound);
        // Exactly one of each behaviour must exist, so a second start would fail these checks.
        Assert.Single(Resources.FindObjectsOfTypeAll<NocturneServerBehaviour>());
        Assert.Single(Resources.FindObjectsOfTypeAll<NocturneClientBehaviour>());
    }

    [Fact]
    public void Bosses_list_gives_a_line_per_kit_and_any_other_word_gives_help()
    {
        List<string> lines = _f.Chat(".bosses list");
        // There are 15 lines: kit lines at indices 0 to 13, matching the 14 kits the log reports,
        // plus one more line after them.
        Assert.Equal(15, lines.Count);
        Assert.StartsWith("dracula: Dracula the Immortal King - Down Swing", lines[0]);
        Assert.Equal("nocturne", lines[13].Split(':')[0]);
        // Any word other than list gets the single help line.
        Assert.Equal(new[] { "Use .bosses list to see available boss kits." }, _f.Chat(".bosses all"));
    }

    [Fact]
    public void Boss_puts_the_carrier_on_the_player_replaces_slots_1_to_6_and_writes_the_stats()
    {
        Assert.StartsWith("Dracula the Immortal King abilities equipped", _f.Chat(".boss dracula").Single());
        Entity carrier = _f.BuffOn(Player, GameFixture.Carrier);
        Assert.Equal(GameFixture.DraculaSlots, _f.Slots().Skip(1).Take(6));
        // Slot 7 keeps its base group, so the kit changes slots 1 to 6 only.
        Assert.Equal(GameFixture.BaseSlots[7], _f.Slots()[7]);
        Assert.Equal(new[] { UnitStatType.SpellPower, UnitStatType.MaxHealth, UnitStatType.SpellCooldownRecoveryRate }, _f.Stats(carrier).Select(s => s.StatType));
        // The carrier still exists after 11 s, so it does not expire on a short timer.
        _f.Game.Seconds(11f);
        Assert.True(_f.Em.Exists(carrier));
    }

    [Fact]
    public void Boss_modes_apply_only_stats_or_only_skills_and_bad_words_are_answered()
    {
        // Stats mode keeps every slot at its base group but puts the three stats on the carrier.
        // Skills mode does the reverse and leaves the stat buffer empty.
        _f.Chat(".boss dracula stats");
        Assert.Equal(GameFixture.BaseSlots, _f.Slots());
        Assert.Equal(3, _f.Stats(_f.BuffOn(Player, GameFixture.Carrier)).Count);
        Assert.StartsWith("Dracula the Immortal King is active (stats only)", _f.Chat(".boss status").Single());

        _f.Chat(".boss dracula skills");
        Assert.Equal(GameFixture.DraculaSlots, _f.Slots().Skip(1).Take(6));
        Assert.Empty(_f.Stats(_f.BuffOn(Player, GameFixture.Carrier)));

        // Given an unknown kit and an unknown mode, the reply names the mode, so the mode word is
        // checked first. Given the kit alone, the kit error comes back.
        Assert.StartsWith("Unknown mode: sideways.", _f.Chat(".boss nosuch sideways").Single());
        Assert.Equal("Unknown boss kit: nosuch. Use .bosses list.", _f.Chat(".boss nosuch").Single());
    }

    [Fact]
    public void Boss_status_reports_the_kit_and_off_destroys_the_carrier_and_restores_the_slots()
    {
        _f.Chat(".boss tristan skills");
        // The status line names the kit's stat bonus even in skills-only mode, where those stats
        // are not applied.
        Assert.Equal("Tristan the Vampire Hunter is active (skills only). Stat bonus: +12% physical power, +10% attack speed, +5% movement speed. Use .boss off to restore your normal setup.",
            _f.Chat(".boss status").Single());
        // release and none act as off. release removes the carrier and restores the base slots.
        // none with no kit active still answers, saying any stuck cast was released.
        Assert.StartsWith("Boss kit removed", _f.Chat(".boss release").Single());
        Assert.Equal(Entity.Null, _f.BuffOn(Player, GameFixture.Carrier));
        Assert.Equal(GameFixture.BaseSlots, _f.Slots());
        Assert.Equal("No boss kit is active.", _f.Chat(".boss status").Single());
        Assert.Equal("No boss kit is active. Any stuck cast was released.", _f.Chat(".boss none").Single());
    }

    [Fact]
    public void Nocturne_kits_and_summons_stay_sealed_until_the_stored_tier_reaches_them()
    {
        // At tier 0 The Void King is sealed both as a kit and as a summon.
        _f.Chat(".nocturne admin 0");
        Assert.StartsWith("The Void King is sealed. Kill Dracula", _f.Chat(".boss voidking").Single());
        Assert.StartsWith("The Void King (lvl 93) is still sealed.", _f.Chat(".nocturne summon voidking").Single());
        // Tier 2 opens The Blood Queen but not Mordekaiser. Dracula is a kit, not a challenger
        // that can be summoned.
        _f.Chat(".nocturne admin 2");
        Assert.StartsWith("The Blood Queen abilities equipped", _f.Chat(".boss bloodqueen").Single());
        Assert.StartsWith("Mordekaiser, the Iron Revenant is sealed.", _f.Chat(".boss mordekaiser").Single());
        Assert.StartsWith("Unknown challenger: dracula.", _f.Chat(".nocturne summon dracula").Single());
        // Tier 6 opens the whole path, so the last kits put their own groups on slots 4 and 6.
        _f.Chat(".nocturne admin 6");
        _f.Chat(".boss viego");
        Assert.Equal(-407341422, _f.Slots()[4]); // Slicing Dash
        _f.Chat(".boss voidking");
        Assert.Equal(1185642044, _f.Slots()[6]); // Spectral Hell
    }

    [Fact]
    public void Checkbuffs_and_menu_5_list_the_boss_rune_and_item_buffs()
    {
        _f.Chat(".boss dracula");
        _f.Chat(".item buy 1031");
        _f.Chat(".item buy 1011");
        _f.Chat(".rune precision conqueror");
        // One hit makes Conqueror proc, so its active bonus appears in the listing.
        _f.Game.Hit(_f.Game.Target, 1f);
        List<string> lines = _f.Chat(".checkbuffs");
        Assert.Equal("Boss: Dracula the Immortal King (skills + stats) | +12% spell power, +8% max health, +10% spell cooldown recovery", lines[0]);
        Assert.Equal("Rune: conqueror | active proc: +3.6 physical power, +3.6 spell power", lines[1]);
        // Two items are held, but all their stats share one buff entity.
        Assert.Equal("Items: 2/5, buff entities 1 | +40 physical resistance, +350 max health", lines[2]);
        // .menu 5 returns the same three lines.
        Assert.Equal(lines, _f.Chat(".menu 5"));
    }

    [Fact]
    public void Items_pages_hold_eight_items_and_a_page_out_of_range_is_answered()
    {
        List<string> page = _f.Chat(".items 21");
        // Page 21 is the last one: 168 item profiles at eight per page make 21 pages. The page has
        // its header plus eight item lines, nine in all.
        Assert.Equal("LoL item catalog page 21/21. Use .item buy <id> (up to 5 items; no gold cost).", page[0]);
        Assert.Equal(9, page.Count);
        Assert.Equal("1011: Giant's Belt - +350 HP (LoL cost: 900)", _f.Chat(".items 1")[1]);
        // Page 22 is past the end and gets only the range message.
        Assert.Equal("Item page must be between 1 and 21.", _f.Chat(".items 22").Single());
    }

    [Fact]
    public void Item_buy_puts_all_held_items_stats_on_one_buff_that_the_queue_respawns()
    {
        Assert.StartsWith("Bought Infinity Edge (1/5)", _f.Chat(".item buy 3031").Single());
        Entity first = _f.BuffOn(Player, GameFixture.ItemBuff);
        // The quoted name stays one word and still matches the item. Buying rebuilds the item
        // buff, so the first entity is gone.
        Assert.StartsWith("Bought Berserker's Greaves (2/5)", _f.Chat(".item add \"Berserker's Greaves\"").Single());
        Entity second = _f.BuffOn(Player, GameFixture.ItemBuff);
        Assert.False(_f.Em.Exists(first));
        // The new buff holds both items' stats in buy order. Attack speed is a MultiplyAdd of 0.3,
        // and the movement bonus is a MultiplyAdd of 45/330, about 0.136.
        Assert.Equal(new[]
        {
            (UnitStatType.PhysicalPower, ModificationType.Add, 75f),
            (UnitStatType.PhysicalCriticalStrikeChance, ModificationType.Add, 0.25f),
            (UnitStatType.PrimaryAttackSpeed, ModificationType.MultiplyAdd, 0.3f),
            (UnitStatType.MovementSpeed, ModificationType.MultiplyAdd, 45f / 330f)
        }, _f.Stats(second).Select(s => (s.StatType, s.ModificationType, s.Value)));
        // Duration -1 matches the LifeTime the fixture gives its seeded buffs.
        Assert.Equal(-1f, _f.Em.GetComponentData<LifeTime>(second).Duration);

        Assert.Equal("Sold Infinity Edge. Item slots: 1/5.", _f.Chat(".item sell 3031").Single());
        // After Infinity Edge is sold, the buff is rebuilt with only the boots' two stats.
        Assert.Equal(2, _f.Stats(_f.BuffOn(Player, GameFixture.ItemBuff)).Count);
    }

    [Fact]
    public void Item_refuses_unknown_items_a_second_copy_a_sixth_item_and_selling_what_is_not_held()
    {
        Assert.Equal("Unknown or unsupported item: 9999. Use .items 1 to browse.", _f.Chat(".item buy 9999").Single());
        // Before any buy, the sell fails because no items are held, whatever the id.
        Assert.Equal("You have no LoL items equipped.", _f.Chat(".item sell 1011").Single());
        // Five buys fill every slot. After that, a buy fails either as a duplicate (given by key
        // name) or as a sixth item. remove acts like sell, and an unknown verb gets the usage
        // line.
        foreach (int id in new[] { 1011, 1031, 1043, 1053, 1057 })
            _f.Chat(".item buy " + id);
        Assert.Equal("Giant's Belt is already in your item slots.", _f.Chat(".item buy giantsbelt").Single());
        Assert.Equal("You already have 5 items. Sell one first with .item sell <id>.", _f.Chat(".item buy 2019").Single());
        Assert.Equal("Steel Sigil is not in your item slots.", _f.Chat(".item remove 2019").Single());
        Assert.Equal("Use .item buy <id> or .item sell <id>.", _f.Chat(".item trade 1011").Single());
    }

    [Fact]
    public void Myitems_and_menu_4_list_and_sell_the_held_items()
    {
        // The held count out of five is shown even when nothing is held.
        Assert.Equal("You have no LoL items equipped (0/5).", _f.Chat(".myitems").Single());
        _f.Chat(".item buy 1043");
        _f.Chat(".item buy 1057");
        Assert.Equal(new[] { "Your LoL items (2/5):", "1043: Recurve Bow - +15% attack speed", "1057: Negatron Cloak - +45 spell resistance" }, _f.Chat(".myitems"));
        // menu 4 takes the item's position in the list, 1 to 2 here, so 3 is refused and 2 sells
        // Negatron Cloak.
        Assert.Equal("Item number must be between 1 and 2.", _f.Chat(".menu 4 3").Single());
        Assert.Equal("Sold Negatron Cloak. Item slots: 1/5.", _f.Chat(".menu 4 2").Single());
    }

    [Fact]
    public void Menu_walks_champions_runes_and_items_by_number()
    {
        // The bare menu and an out-of-range 9 both give the same seven-line menu.
        Assert.Equal(7, _f.Chat(".menu").Count);
        Assert.Equal(7, _f.Chat(".menu 9").Count);
        // This reply comes from the command, not from the framework's whole-number check, so the
        // argument reaches the command as text.
        Assert.Equal("Choose a number from 1 to 5. Use .menu to see the list.", _f.Chat(".menu one").Single());
        // Index 0 is the header, so index 3 holds the third champion.
        Assert.StartsWith("3: Dracula the Immortal King - ", _f.Chat(".menu 1")[3]);
        Assert.Equal("Champion number must be between 1 and 14. Use .menu 1 to see the list.", _f.Chat(".menu 1 15").Single());
        // The form is menu 1 <champion> <option>. Option 2 applies the kit's stats only, and 4 is
        // outside 0 to 3.
        Assert.Equal("Option must be 0, 1, 2 or 3.", _f.Chat(".menu 1 3 4").Single());
        Assert.Equal("Dracula the Immortal King applied (stats only).", _f.Chat(".menu 1 3 2").Single());
        // menu 2 3 2 picks a keystone by tree and rune number. menu 3 2 1 buys the first item of
        // page 2, and the page then shows one owned item.
        Assert.StartsWith("ARCANE COMET PROC!", _f.Chat(".menu 2 3 2").Single());
        Assert.StartsWith("Bought Shurelya's Battlesong", _f.Chat(".menu 3 2 1").Single());
        Assert.Equal("Items page 2/21 (owned 1/5):", _f.Chat(".menu 3 2")[0]);
    }

    [Fact]
    public void Rune_selects_by_key_name_or_alias_and_answers_a_wrong_tree_or_keystone()
    {
        // The tree is matched ignoring case. A keystone may be given by key, alias or quoted full
        // name. A keystone from another tree, or two loose words, gets the unknown-rune reply.
        Assert.StartsWith("STORMRAIDER'S SURGE PROC!", _f.Chat(".rune Sorcery stormraiders").Single());
        Assert.StartsWith("LETHAL TEMPO PROC!", _f.Chat(".rune precision \"Lethal Tempo\"").Single());
        Assert.Equal("Unknown rune: precision aery. Use .menu 2 or .runes list.", _f.Chat(".rune precision aery").Single());
        Assert.Equal("Unknown rune: arcane comet. Use .menu 2 or .runes list.", _f.Chat(".rune arcane comet").Single());
        List<string> list = _f.Chat(".runes list");
        Assert.Equal("Precision: PTA, CONQUEROR, LETHAL TEMPO, FLEET FOOTWORK", list[0]);
        // Six lines list the trees with their keystones.
        Assert.Equal(6, list.Count);
    }

    [Fact]
    public void Nocturne_status_opens_the_path_once_Dracula_V_Blood_is_unlocked()
    {
        _f.Chat(".nocturne admin 0");
        Assert.Equal("Kill Dracula, the Immortal King to open the Nocturne path.", _f.Chat(".nocturne")[0]);
        // Once Dracula's V Blood is unlocked, reading the status saves tier 1 and marks The Void
        // King as next.
        _f.Game.UnlockVBlood(GamePrefabs.DraculaVBlood);
        try
        {
            List<string> lines = _f.Chat(".nocturne status");
            Assert.StartsWith("Nocturne path progress: [>] The Void King lvl 93 (next)  [ ] The Blood Queen lvl 95", lines[0]);
            Assert.Equal(3, lines.Count);
            Assert.Contains(GameFixture.PlatformId + "=1", File.ReadAllLines(GameFixture.ProgressFile));
        }
        finally
        {
            // Clearing the buffer keeps the unlock from reaching later tests, which share this
            // user.
            _f.Em.GetBuffer<UnlockedVBlood>(_f.Game.User).Clear();
        }
    }

    [Fact]
    public void Nocturne_admin_sets_and_saves_progress_for_admins_only()
    {
        // Setting tier 3 answers with the updated path line and saves it straight away.
        Assert.StartsWith("Nocturne progress set to 3. Nocturne path progress: [x] The Void King", _f.Chat(".nocturne admin 3").Single());
        // The file written before the load was read: its valid line stays, the others are dropped.
        Assert.Equal(new[] { "99=5", GameFixture.PlatformId + "=3" }, File.ReadAllLines(GameFixture.ProgressFile));
        // 7 is outside 0 to 6, so it gets the usage line.
        Assert.Equal("Use .nocturne admin <0-6> where 1 = Dracula killed, 6 = path complete.", _f.Chat(".nocturne admin 7").Single());

        // A non-admin is refused and the saved tier stays 3. The finally block restores admin
        // because later tests share this user.
        SetAdmin(false);
        try
        {
            Assert.Equal("Admin only.", _f.Chat(".nocturne admin 6").Single());
        }
        finally
        {
            SetAdmin(true);
        }
        Assert.Contains(GameFixture.PlatformId + "=3", File.ReadAllLines(GameFixture.ProgressFile));
    }

    private void SetAdmin(bool isAdmin)
    {
        // User is a struct, so the copy is changed and then written back.
        User user = _f.Em.GetComponentData<User>(_f.Game.User);
        user.IsAdmin = isAdmin;
        _f.Em.SetComponentData(_f.Game.User, user);
    }
}
