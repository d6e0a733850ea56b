/*
 * Builds the one local game that every test shares and loads the plug-in into it once. Before the
 * load it plants leftovers on the player so the start-up clean-up can be checked. The constructor
 * points the config path at a fresh temporary folder, writes a progress file, seeds three buffs
 * and records the slots. It then loads the plug-in, records the slots again and counts the seeds
 * that survive. The helpers read the server world: live slots, a buff by prefab, its stat buffer
 * and health. GameTests calls Reset from its constructor, so every test starts with no kit, no
 * items and the neutral rune.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using NocturneMod;
using ProjectM;
using ProjectM.Gameplay.Scripting;
using ProjectM.Scripting;
using Stunlock.Core;
using Unity.Entities;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NocturneCraft.Tests;

/// <summary>
/// One local game for the whole run, with the plug-in loaded once as BepInEx loads it (its catalogs
/// are static). Before the load, the player carries what older builds left behind.
/// </summary>
public sealed class GameFixture
{
    public const ulong PlatformId = 76561198000000001;
    /// <summary>
    /// The Dracula kit's groups for slots 1 to 6. They are seeded as the persisted kit and expected
    /// whenever that kit is equipped.
    /// </summary>
    public static readonly int[] DraculaSlots = { -459642635, 532210332, -1940289109, 797450963, -7407393, -1765846328 };
    /// <summary>
    /// Buff prefabs for the boss kit carrier, the shared item buff and the rune buff.
    /// </summary>
    public const int Carrier = 1171608023, ItemBuff = 651199070, RuneBuff = -650272969;

    public GameFixture()
    {
        // This must be set before the load so the plug-in writes its config and progress under
        // this run's folder.
        Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "nocturne-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(Paths.ConfigPath, "NocturneCraft"));
        // One valid line, one without '=' and one without an id. A later test checks that only
        // 99=5 survives the load.
        File.WriteAllText(ProgressFile, "99=5\nnot a line\n=3\n");
        Game = new LocalGame(PlatformId);

        PersistedKit = SeedBuff(Carrier);
        // Array.IndexOf plus one maps the groups onto slots 1 to 6.
        foreach (int group in DraculaSlots)
            Em.GetBuffer<ReplaceAbilityOnSlotBuff>(PersistedKit).Add(new ReplaceAbilityOnSlotBuff { Slot = Array.IndexOf(DraculaSlots, group) + 1, NewGroupId = new PrefabGUID(group), Priority = 1 });
        LegacyForm = SeedBuff(-31099041);
        // Shapeshift data makes this seeded buff look like a legacy form, which the load must
        // remove.
        Em.AddComponent<Script_Buff_Shapeshift_DataShared>(LegacyForm);
        LegacyRune = SeedBuff(RuneBuff);
        foreach ((UnitStatType stat, float value) in new[] { (UnitStatType.PhysicalPower, 3f), (UnitStatType.SpellPower, 5f), (UnitStatType.PrimaryAttackSpeed, 1f) })
            Em.GetBuffer<ModifyUnitStatBuff_DOTS>(LegacyRune).Add(new ModifyUnitStatBuff_DOTS { StatType = stat, Value = value });
        // One frame lets the seeded slot replacements apply before the snapshot is taken.
        Game.Frame();
        SlotsBeforeLoad = Slots();

        IL2CPPChainloader.LoadPlugins(typeof(Plugin).Assembly);
        // ReplyFrames lets the load's start-up work run before the after-load snapshot.
        Game.Frame(LocalGame.ReplyFrames);
        SlotsAfterLoad = Slots();
        // Counts how many of the three seeded buffs still exist; the start-up test expects 0.
        SeedsLeftAfterLoad = new[] { PersistedKit, LegacyForm, LegacyRune }.Count(Em.Exists);
    }

    public LocalGame Game { get; }
    public EntityManager Em => Game.Server.EntityManager;
    public Entity PersistedKit { get; }
    public Entity LegacyForm { get; }
    public Entity LegacyRune { get; }
    public int[] SlotsBeforeLoad { get; }
    public int[] SlotsAfterLoad { get; }
    public int SeedsLeftAfterLoad { get; }
    public static int[] BaseSlots => GamePrefabs.PlayerAbilities.Select(group => group._Value).ToArray();
    public static string ProgressFile => Path.Combine(Paths.ConfigPath, "NocturneCraft", "nocturne_progression.txt");

    public List<string> Chat(string line) => Game.Chat(line);

    /// <summary>The ability group on each of the player's live slots.</summary>
    public int[] Slots()
    {
        var slots = new List<int>();
        // Each slot entity leads to its state entity, and that entity's prefab is the group on the
        // slot.
        foreach (AbilityGroupSlotBuffer slot in Em.GetBuffer<AbilityGroupSlotBuffer>(Game.Character))
            slots.Add(Em.GetComponentData<PrefabGUID>(Em.GetComponentData<AbilityGroupSlot>(slot.GroupSlotEntity._Entity).StateEntity._Entity)._Value);
        return slots.ToArray();
    }

    /// <summary>
    /// Returns Entity.Null when the unit has no buff of that prefab.
    /// </summary>
    public Entity BuffOn(Entity unit, int prefab) => BuffUtility.TryGetBuff(Em, unit, new PrefabGUID(prefab), out Entity buff) ? buff : Entity.Null;

    public List<ModifyUnitStatBuff_DOTS> Stats(Entity buff)
    {
        var stats = new List<ModifyUnitStatBuff_DOTS>();
        foreach (ModifyUnitStatBuff_DOTS stat in Em.GetBuffer<ModifyUnitStatBuff_DOTS>(buff))
            stats.Add(stat);
        return stats;
    }

    public float Health(Entity unit) => Em.GetComponentData<Health>(unit).Value;

    /// <summary>Clears what earlier tests left: boss kit, items, rune choice.</summary>
    public void Reset()
    {
        Chat(".boss off");
        // Sells the first held item until a reply no longer says Sold, running a frame between
        // sales.
        while (Chat(".menu 4 1").Any(line => line.StartsWith("Sold")))
            Game.Frame();
        // Aftershock is the rune used as the neutral starting state.
        Chat(".rune resolve aftershock");
    }

    private Entity SeedBuff(int prefab)
    {
        // The buff is created immediately so its buffers and lifetime can be set on it at once.
        Game.Server.GetExistingSystemManaged<ServerScriptMapper>().GetServerGameManager()
            .TryInstantiateBuffEntityImmediate(Game.Character, Game.Character, new PrefabGUID(prefab), out Entity buff);
        Em.AddBuffer<ReplaceAbilityOnSlotBuff>(buff);
        Em.AddBuffer<ModifyUnitStatBuff_DOTS>(buff);
        // Duration -1, the same LifeTime the plug-in's item buff carries.
        Em.SetComponentData(buff, new LifeTime { Duration = -1f });
        return buff;
    }
}

/// <summary>
/// Every class in the game collection shares one fixture instance. Parallel runs are off because
/// all tests act on the same player.
/// </summary>
[CollectionDefinition("game")]
public sealed class GameCollection : ICollectionFixture<GameFixture> { }

/// <summary>Each test starts from a player with no boss kit, no items and a neutral rune.</summary>
[Collection("game")]
public abstract class GameTests
{
    protected readonly GameFixture _f;

    protected GameTests(GameFixture fixture)
    {
        _f = fixture;
        // xUnit builds a new test class instance for each test, so this reset runs before every
        // test.
        _f.Reset();
    }

    protected Entity Player => _f.Game.Character;
    protected Entity Target => _f.Game.Target;
}
