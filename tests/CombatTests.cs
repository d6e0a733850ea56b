/*
 * Checks the combat runes and the summoned challengers on the server, using chat commands,
 * simulated hits and the game clock of the shared local game. Each rune test picks a keystone with
 * .rune and then measures the target's health or the stats on the player's rune buff. The summon
 * test also reads the saved progress file.
 */
using System.IO;
using System.Linq;
using ProjectM;
using Stunlock.Core;
using Unity.Entities;
using Unity.Transforms;
using Xunit;

namespace NocturneCraft.Tests;

public sealed class CombatTests : GameTests
{
    public CombatTests(GameFixture fixture) : base(fixture) { }

    [Fact]
    public void Pta_bursts_on_the_third_hit_and_aery_adds_its_bonus_once()
    {
        _f.Chat(".rune precision pta");
        // Two 10-point hits remove exactly 20 and leave no rune buff. The third hit removes 30
        // from hits plus a 40-point burst, 70 in all, and adds the physical and spell power buff.
        float start = _f.Health(Target);
        _f.Game.Hit(Target, 10f);
        _f.Game.Hit(Target, 10f);
        Assert.Equal(start - 20f, _f.Health(Target));
        Assert.Equal(Entity.Null, _f.BuffOn(Player, GameFixture.RuneBuff));
        _f.Game.Hit(Target, 10f);
        Assert.Equal(start - 70f, _f.Health(Target));
        Assert.Equal(new[] { UnitStatType.PhysicalPower, UnitStatType.SpellPower }, _f.Stats(_f.BuffOn(Player, GameFixture.RuneBuff)).Select(s => s.StatType));

        _f.Chat(".rune sorcery aery");
        start = _f.Health(Target);
        // A 100-point hit has cost 110 after three frames, so the bonus of 10 lands once and after
        // the hit.
        _f.Game.Hit(Target, 100f);
        _f.Game.Frame(3);
        Assert.Equal(start - 110f, _f.Health(Target));
    }

    [Fact]
    public void Lethal_tempo_stacks_attack_speed_then_deals_bonus_damage_and_decays()
    {
        _f.Chat(".rune precision lethaltempo");
        for (int i = 0; i < 5; i++)
            _f.Game.Hit(Target, 1f);
        // Five hits give 0.30 attack speed, which is 0.06 per stack.
        Assert.Equal(0.30f, _f.Stats(_f.BuffOn(Player, GameFixture.RuneBuff)).Single().Value, 4);

        float start = _f.Health(Target);
        _f.Game.Hit(Target, 1f);
        _f.Game.Frame(3);
        // The sixth stack adds 9 x 1.36 bonus damage, and the bonus hit itself procs nothing.
        Assert.Equal(start - 1f - 9f * 1.36f, _f.Health(Target), 2);

        // Seven seconds without hits let the stacks decay, so one new hit leaves a single stack of
        // 0.06.
        _f.Game.Seconds(7f);
        _f.Game.Hit(Target, 1f);
        Assert.Equal(0.06f, _f.Stats(_f.BuffOn(Player, GameFixture.RuneBuff)).Single().Value, 4);
    }

    [Fact]
    public void Guardian_gives_resistances_on_a_hit_taken_then_waits_for_its_cooldown()
    {
        _f.Chat(".rune resolve guardian");
        _f.Game.BeHit(5f);
        Entity buff = _f.BuffOn(Player, GameFixture.RuneBuff);
        Assert.Equal(new[] { UnitStatType.PhysicalResistance, UnitStatType.SpellResistance }, _f.Stats(buff).Select(s => s.StatType));
        // The resistance buff lasts 1.5 s and is gone after 2 s. A hit straight after that finds
        // the cooldown still running and adds no buff.
        Assert.Equal(1.5f, _f.Em.GetComponentData<LifeTime>(buff).Duration);
        _f.Game.Seconds(2f);
        Assert.False(_f.Em.Exists(buff));
        _f.Game.BeHit(5f);
        Assert.Equal(Entity.Null, _f.BuffOn(Player, GameFixture.RuneBuff));
    }

    [Fact]
    public void Summoned_challenger_is_boosted_and_its_death_raises_but_never_lowers_the_saved_tier()
    {
        _f.Chat(".nocturne admin 1");
        // At tier 1 the first challenger answers the summon. The spawned boss stands at z = 5 and
        // carries the rune buff as its boost, with 2 as its first stat value.
        Assert.StartsWith("The Void King (lvl 93) answers the altar", _f.Chat(".nocturne summon voidking").Single());
        Entity boss = _f.Game.LastSpawned;
        Assert.Equal(591725925, _f.Em.GetComponentData<PrefabGUID>(boss)._Value);
        Assert.Equal(5f, _f.Em.GetComponentData<Translation>(boss).Value.z, 3);
        Assert.Equal(2f, _f.Stats(_f.BuffOn(boss, GameFixture.RuneBuff))[0].Value);
        _f.Game.Seconds(61f); // past the boost's window of 30 + 30 s: the live boss still blocks
        Assert.Equal("A Nocturne summon is already active. Deal with it first.", _f.Chat(".nocturne summon 1").Single());

        // Killing the tier-1 challenger saves tier 2. With tier 4 already set, killing it again
        // leaves 4, so the saved tier only rises.
        _f.Game.Kill(boss);
        Assert.Contains(GameFixture.PlatformId + "=2", File.ReadAllLines(GameFixture.ProgressFile));
        _f.Game.Seconds(6f);

        _f.Chat(".nocturne admin 4");
        _f.Chat(".nocturne summon 1");
        _f.Game.Kill(_f.Game.LastSpawned);
        Assert.Contains(GameFixture.PlatformId + "=4", File.ReadAllLines(GameFixture.ProgressFile));
        _f.Game.Seconds(6f);
    }

    [Fact]
    public void Start_up_removes_the_persisted_kit_and_the_legacy_buffs()
    {
        // These values were recorded by the fixture around the plug-in load. Before the load the
        // Dracula kit held slots 1 to 6; after it, all three seeded buffs are gone and the slots
        // are back to base.
        Assert.Equal(GameFixture.DraculaSlots, _f.SlotsBeforeLoad.Skip(1).Take(6));
        Assert.Equal(0, _f.SeedsLeftAfterLoad);
        Assert.Equal(GameFixture.BaseSlots, _f.SlotsAfterLoad);
    }
}
