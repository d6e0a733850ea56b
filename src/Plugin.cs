using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using ProjectM;
using ProjectM.Gameplay.Scripting;
using ProjectM.Network;
using ProjectM.Scripting;
using ProjectM.Shared;
using Stunlock.Core;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;
using VampireCommandFramework; 

namespace NocturneMod 
{
    /// <summary>
    /// The plugin id string is reused as the Harmony instance id in Load. The hard dependency is
    /// needed because every chat command here is declared with the framework's Command attribute
    /// and registered through its CommandRegistry.
    /// </summary>
    [BepInPlugin("com.nocturne.craft", "NocturneCraft", "1.0.0")]
    [BepInDependency("gg.deca.VampireCommandFramework", BepInDependency.DependencyFlags.HardDependency)]
    public class Plugin : BasePlugin 
    {
        /// <summary>
        /// Catalog entry for one equippable kit. Slots[i] is written to ability slot i + 1, so the
        /// first id lands on slot 1. Stats stays null until SetBossStats assigns it; a null or
        /// empty Stats is reported as 'no stat bonus' and is never matched by MatchesBossStatsOnly.
        /// </summary>
        internal sealed class BossKit
        {
            /// <summary>
            /// Key is the lowercase command word and also the BossCatalog key; the status and menu
            /// code compare it with the keys stored in ActiveBossKitKeys.
            /// </summary>
            public string Key;
            public string Name;
            public string Description;
            public PrefabGUID[] Slots;
            public ModifyUnitStatBuff_DOTS[] Stats;
        }

        /// <summary>
        /// Item profile copied from LeagueItemCatalogData. Stats maps stat names to raw values.
        /// Only the names switched on in BuildItemStats and FormatItemStats have any effect; any
        /// other name is skipped without error.
        /// </summary>
        internal sealed class LeagueItem
        {
            public int Id;
            public string Name;
            /// <summary>
            /// Cost is only shown in the .items listing; buying never charges it.
            /// </summary>
            public int Cost;
            public Dictionary<string, float> Stats;
        }

        /// <summary>
        /// Tree and Key are matched case-insensitively by FindRune. Key is also the exact string
        /// ProcessRuneHit switches on, so renaming a Key requires the matching case label to change
        /// with it. Trigger is text shown to the player when the rune is listed or selected.
        /// </summary>
        internal sealed class RuneDefinition
        {
            public string Tree;
            public string Key;
            public string Name;
            public string Trigger;
            /// <summary>
            /// Null for most runes; FindRune skips a null array, so only runes that need extra
            /// spellings set it.
            /// </summary>
            public string[] Aliases;
        }

        /// <summary>
        /// Per-player hit history shared by every rune branch in ProcessRuneHit. Stacks and
        /// CooldownUntilUtc mean something different for each rune. A new instance is created on
        /// every selection, so switching runes, or reselecting the same one, starts every counter
        /// from zero.
        /// </summary>
        internal sealed class RuneCombatState
        {
            /// <summary>
            /// Generic counter: hits for PTA, electrocute and spellbook; stacks for conqueror;
            /// energy for fleet; attacks in a Hail of Blades sequence.
            /// </summary>
            public int Stacks;
            /// <summary>
            /// Total hits processed since selection, incremented after each hit; spellbook derives
            /// its bonus rotation from it.
            /// </summary>
            public int Attacks;
            /// <summary>
            /// Incremented on each Dark Harvest proc and not reset until the rune state is
            /// replaced, so its damage keeps growing.
            /// </summary>
            public int DarkHarvestSouls;
            /// <summary>
            /// Set by the third PTA hit; while true, each following hit refreshes the 6-second
            /// power amplification.
            /// </summary>
            public bool PtaExposed;
            /// <summary>
            /// default means no hit yet. ProcessRuneHit then uses TimeSpan.MaxValue as the gap,
            /// which fails every 'within n seconds' test.
            /// </summary>
            public DateTime LastHitUtc;
            public DateTime CombatStartedUtc;
            public DateTime CooldownUntilUtc;
            /// <summary>
            /// Compared with the new target to decide sameTarget; Entity.Null before the first hit.
            /// </summary>
            public Entity LastTarget;
            /// <summary>
            /// Target health seen on the previous hit, used to measure how much health the target
            /// lost between two hits.
            /// </summary>
            public float LastTargetHealth;
            /// <summary>
            /// Health lost by the current target while hits stay on it with gaps of at most 3
            /// seconds; only Stormraider's Surge reads it.
            /// </summary>
            public float DamageWindow;
        }

        /// <summary>
        /// Written on every slot replacement and required by MatchesBossKit, so a buff whose
        /// entries carry another priority is not recognized as a kit even when its group ids match.
        /// </summary>
        private const int BossKitPriority = 99;
        /// <summary>
        /// Mode strings are stored in ActiveBossKitModes and compared by value; DescribeBossMode
        /// reads anything other than stats or skills as all.
        /// </summary>
        internal const string BossModeAll = "all";
        internal const string BossModeStats = "stats";
        internal const string BossModeSkills = "skills";
        /// <summary>
        /// Buff prefab spawned on the player to carry a kit's slot replacements and stat buffer.
        /// GetBossCarrierBuffs identifies kit carriers by this prefab plus an EntityOwner equal to
        /// the player.
        /// </summary>
        private static readonly PrefabGUID BossCarrierBuffPrefab = new PrefabGUID(1171608023);
        /// <summary>
        /// Keyed by the lowercase command word; the five Nocturne tier kits live here too, added by
        /// LoadNocturneCatalog.
        /// </summary>
        internal static readonly Dictionary<string, BossKit> BossCatalog = new Dictionary<string, BossKit>();
        /// <summary>
        /// Kit key per character entity. Static and in memory, so it is empty after a restart and
        /// the status code falls back to FindBossAbilityKit.
        /// </summary>
        private static readonly Dictionary<Entity, string> ActiveBossKitKeys = new Dictionary<Entity, string>();
        // Which part(s) of each player's boss kit are applied: abilities, stats or both.
        private static readonly Dictionary<Entity, string> ActiveBossKitModes = new Dictionary<Entity, string>();
        /// <summary>
        /// Carrier buff entity spawned for each character. RemoveBossAbilityKit destroys it, and
        /// the status command prefers it over a scan while it still exists.
        /// </summary>
        private static readonly Dictionary<Entity, Entity> ActiveBossAbilityBuffs = new Dictionary<Entity, Entity>();
        /// <summary>
        /// World that RemovePersistedBossKits last scanned; a different World instance causes one
        /// more scan.
        /// </summary>
        private static World _persistedKitScanWorld;
        /// <summary>
        /// For each player and target, how many DealBonusDamage calls are still waiting to be
        /// claimed by ConsumeBonusDamageEvent. These are counts rather than flags, so two bonus
        /// hits on one target need two consumes.
        /// </summary>
        private static readonly Dictionary<Entity, Dictionary<Entity, int>> PendingBonusDamageEvents = new Dictionary<Entity, Dictionary<Entity, int>>();
        private const int ItemSlotLimit = 5;
        /// <summary>
        /// Prefab of the single item buff; its stat buffer holds the entries of every selected item
        /// at once.
        /// </summary>
        private static readonly PrefabGUID ItemBuffPrefab = new PrefabGUID(651199070);
        internal static readonly Dictionary<int, LeagueItem> ItemCatalog = new Dictionary<int, LeagueItem>();
        /// <summary>
        /// Selected item ids per character in purchase order; the .menu 4 numbering and the sell
        /// path use this order.
        /// </summary>
        private static readonly Dictionary<Entity, List<int>> PlayerItems = new Dictionary<Entity, List<int>>();
        /// <summary>
        /// Item buff entity spawned for each character; destroyed and respawned whenever the
        /// selection changes.
        /// </summary>
        private static readonly Dictionary<Entity, Entity> ActiveItemBuffs = new Dictionary<Entity, Entity>();
        /// <summary>
        /// Players whose item buff must be respawned once the old one disappears, mapped to the
        /// number of ticks already waited.
        /// </summary>
        private static readonly Dictionary<Entity, int> PendingItemBuffs = new Dictionary<Entity, int>();
        /// <summary>
        /// Limit for that wait, counted per call of TickPendingItemBuffs, not in seconds.
        /// </summary>
        private const int PendingItemBuffMaxFrames = 600;
        /// <summary>
        /// Remembers each source name passed to TickPendingItemBuffs, so the diagnostic line is
        /// written once per source.
        /// </summary>
        private static readonly HashSet<string> ItemTickSources = new HashSet<string>();
        /// <summary>
        /// Prefab whose live buff instances CleanupLegacyChampionBuffs strips and destroys.
        /// </summary>
        private static readonly PrefabGUID LegacyDuskReaverFormPrefab = new PrefabGUID(-31099041);
        /// <summary>
        /// Set after the first cleanup pass. Unlike _persistedKitScanWorld it is per process, so a
        /// second world in the same process is not scanned again.
        /// </summary>
        private static bool _legacyChampionCleanupComplete;

        /// <summary>
        /// Items listed per page in .items and .menu 3; also the upper bound for the item number
        /// picked in .menu 3.
        /// </summary>
        private const int ItemMenuPageSize = 8;

        // ---------- Nocturne: the post-Dracula path ----------
        private static readonly PrefabGUID DraculaVBloodPrefab = new PrefabGUID(-327335305);
        /// <summary>
        /// Built from the same id as RuneBuffPrefab, so the summon boost on a boss and the timed
        /// rune buffs are instances of one prefab on different entities.
        /// </summary>
        private static readonly PrefabGUID FreeCastSpellBuffPrefab = new PrefabGUID(-650272969);
        /// <summary>
        /// Filled in Order 1 to 5 by LoadNocturneCatalog; DescribeNocturneProgress and the summon
        /// usage text list tiers in this insertion order.
        /// </summary>
        internal static readonly List<NocturneTier> NocturneTiers = new List<NocturneTier>();
        /// <summary>
        /// Tier lookup by key. IsNocturneKitLocked looks tiers up by kit key, which works because
        /// each tier key equals its kit key in every AddNocturneTier call.
        /// </summary>
        private static readonly Dictionary<string, NocturneTier> TierByKey = new Dictionary<string, NocturneTier>();
        /// <summary>
        /// Progress per platform id: 0 is locked, 1 after the Dracula unlock, Order + 1 after
        /// slaying tier Order, and 6 when complete. Loaded lazily from disk on first access and
        /// written back on each change.
        /// </summary>
        private static readonly Dictionary<ulong, int> NocturneProgress = new Dictionary<ulong, int>();
        /// <summary>
        /// Summons in flight for the whole server; TryBeginSummon refuses new ones while an entry
        /// is still live.
        /// </summary>
        private static readonly List<ActiveSummon> ActiveSummons = new List<ActiveSummon>();
        /// <summary>
        /// Set before the file is read, so a failed load is not retried and progress starts empty
        /// for that process.
        /// </summary>
        private static bool _nocturneProgressLoaded;

        /// <summary>
        /// One step of the post-Dracula path. Order is 1 to 5 and gates both summoning and the
        /// tier's kit. Level only appears in replies and is not applied to the spawned unit by this
        /// code.
        /// </summary>
        internal sealed class NocturneTier
        {
            public int Order;
            public string Key;
            public string Name;
            public int Level;
            public string KitKey;
            public PrefabGUID SummonPrefab;
        }

        /// <summary>
        /// A pending or live summon. Boss stays Entity.Null until TickNocturneSummons finds a unit
        /// of Prefab near Position. Boosted records that the stat boost landed, which is required
        /// for a kill to count.
        /// </summary>
        private sealed class ActiveSummon
        {
            public PrefabGUID Prefab;      // prefab requested in the spawn event
            public float2 Position;        // ground coordinates in front of the player
            public NocturneTier Tier;
            public ulong OwnerSteamId;
            public Entity Boss;
            public bool Boosted;
            /// <summary>
            /// Set 20 seconds after the spawn request for the unit to appear, then reset to 30
            /// seconds after the boost; TryBeginSummon adds 30 more seconds of blocking on top of
            /// it.
            /// </summary>
            public double Deadline;   // Time.timeAsDouble limit
        }
        /// <summary>
        /// Order matters here. MenuRunes numbers trees by first appearance (precision 1 to
        /// inspiration 5), and ListRunes groups consecutive entries, so the runes of one tree must
        /// stay adjacent. Trigger is display text; the effects come from the matching case in
        /// ProcessRuneHit.
        /// </summary>
        internal static readonly RuneDefinition[] RuneCatalog =
        {
            new RuneDefinition { Tree="precision", Key="pta", Name="PTA", Trigger="hit the same target 3 times for level-scaled damage and 8% damage amplification" },
            new RuneDefinition { Tree="precision", Key="conqueror", Name="CONQUEROR", Trigger="gain 2 stacks per hit, up to 12; full stacks add life leech" },
            new RuneDefinition { Tree="precision", Key="lethaltempo", Name="LETHAL TEMPO", Trigger="gain attack speed for 6 hits, then bonus damage on hit" },
            new RuneDefinition { Tree="precision", Key="fleet", Name="FLEET FOOTWORK", Trigger="build 100 energy from attacks for a heal and 1-second speed boost" },
            new RuneDefinition { Tree="domination", Key="electrocute", Name="ELECTROCUTE", Trigger="hit the same target 3 times within 3 seconds" },
            new RuneDefinition { Tree="domination", Key="darkharvest", Name="DARK HARVEST", Trigger="damage a target below 50% health to deal damage and collect a soul" },
            new RuneDefinition { Tree="domination", Key="hail", Name="HAIL OF BLADES", Trigger="gain 90% attack speed and bonus on-hit damage for 3 attacks" },
            new RuneDefinition { Tree="sorcery", Key="aery", Name="SUMMON AERY", Trigger="deal level-scaled bonus damage on hit" },
            new RuneDefinition { Tree="sorcery", Key="comet", Name="ARCANE COMET", Trigger="deal level-scaled spell damage with a level-scaled cooldown" },
            new RuneDefinition { Tree="sorcery", Key="phaserush", Name="STORMRAIDER'S SURGE", Trigger="deal 25% of a target's max health within 3 seconds for a speed burst",
                Aliases=new[] { "stormraider", "stormraiders" } },
            new RuneDefinition { Tree="resolve", Key="grasp", Name="GRASP OF THE UNDYING", Trigger="stay in combat to empower your next hits" },
            new RuneDefinition { Tree="resolve", Key="aftershock", Name="AFTERSHOCK", Trigger="hit the same enemy 3 times for defenses" },
            new RuneDefinition { Tree="resolve", Key="guardian", Name="GUARDIAN", Trigger="taking a hit grants temporary defenses" },
            new RuneDefinition { Tree="inspiration", Key="glacial", Name="GLACIAL AUGMENT", Trigger="hit the same enemy 3 times for cooldown recovery" },
            new RuneDefinition { Tree="inspiration", Key="firststrike", Name="FIRST STRIKE", Trigger="hitting a new enemy grants a short power burst" },
            new RuneDefinition { Tree="inspiration", Key="spellbook", Name="UNSEALED SPELLBOOK", Trigger="cycle rune-like bonuses every 5 hits" }
        };
        /// <summary>
        /// Lethal Tempo caps at 6 stacks, and the buff is rewritten with a 6-second duration on
        /// each hit; at 6 stacks attack speed is 6 × 0.06 = +36%.
        /// </summary>
        private const int LethalTempoMaxStacks = 6;
        private const float LethalTempoStackDuration = 6f;
        private const float LethalTempoAttackSpeedPerStack = 0.06f;
        /// <summary>
        /// Prefab for every timed rune buff, on the player and on targets.
        /// </summary>
        private static readonly PrefabGUID RuneBuffPrefab = new PrefabGUID(-650272969);
        /// <summary>
        /// Only the player's own rune buff is tracked here; debuffs placed on targets by
        /// ApplyTimedStatsOnTarget are not.
        /// </summary>
        private static readonly Dictionary<Entity, Entity> ActiveRuneBuffs = new Dictionary<Entity, Entity>();
        /// <summary>
        /// Current Lethal Tempo stack count. AddLethalTempoStack reads it with the indexer, so the
        /// entry must exist before the first hit; SelectCombatRune creates it.
        /// </summary>
        private static readonly Dictionary<Entity, int> LethalTempoStacks = new Dictionary<Entity, int>();
        /// <summary>
        /// A player's presence here is what ProcessRuneHit and FindRuneOwner check to decide
        /// whether the player has a rune at all.
        /// </summary>
        private static readonly Dictionary<Entity, string> SelectedRunes = new Dictionary<Entity, string>();
        private static readonly Dictionary<Entity, RuneCombatState> RuneStates = new Dictionary<Entity, RuneCombatState>();

        /// <summary>
        /// Any action other than 'list', in any case, prints usage. The catalog prints in
        /// dictionary order and includes the Nocturne tier kits whether or not the caller has
        /// unlocked them.
        /// </summary>
        [Command("bosses", description: "List available V Rising boss ability kits: .bosses list")]
        public void Bosses(ChatCommandContext ctx, string action)
        {
            if (action.ToLowerInvariant() != "list")
            {
                ctx.Reply("Use .bosses list to see available boss kits.");
                return;
            }

            foreach (BossKit kit in BossCatalog.Values)
                ctx.Reply(kit.Key + ": " + kit.Name + " - " + kit.Description + " | " + DescribeBossStats(kit));
            ctx.Reply("Use .boss <name> for skills + stats, .boss <name> stats for stats only, .boss <name> skills for abilities only. .boss status / .boss off also work.");
        }

        /// <summary>
        /// action is either a control word (off, none, release, status) or a catalog key. Control
        /// words are checked first, so a kit key equal to one of them could not be equipped.
        /// </summary>
        [Command("boss", description: "Equip a boss kit: .boss dracula | .boss dracula stats | .boss off")]
        public void Boss(ChatCommandContext ctx, string action, string mode = null)
        {
            string normalizedAction = action.ToLowerInvariant();
            EntityManager entityManager;
            Entity player;
            ServerGameManager serverGameManager;
            if (!TryGetPlayerContext(ctx, "Boss", out entityManager, out player, out serverGameManager))
                return;

            // Removal tries to interrupt the current cast and scans for untracked carriers even
            // with nothing tracked, which is why the reply mentions a released cast when no kit
            // was found.
            if (normalizedAction == "off" || normalizedAction == "none" || normalizedAction == "release")
            {
                ctx.Reply(RemoveBossAbilityKit(player, entityManager, serverGameManager)
                    ? "Boss kit removed and any stuck cast released; your normal abilities are restored. Runes and items were left untouched."
                    : "No boss kit is active. Any stuck cast was released.");
                return;
            }

            if (normalizedAction == "status")
            {
                // Prefers the tracked carrier while it exists; otherwise it scans the player's
                // buffs, which also finds kits left over from before a restart.
                Entity activeKit = ActiveBossAbilityBuffs.TryGetValue(player, out Entity trackedBuff) && entityManager.Exists(trackedBuff)
                    ? trackedBuff
                    : FindBossAbilityKit(entityManager, player, out _);
                string activeKey = ActiveBossKitKeys.TryGetValue(player, out string trackedKey) ? trackedKey : null;
                // With no tracked key, the scan runs again here because the first call discarded
                // its key.
                if (activeKey == null && activeKit != Entity.Null && FindBossAbilityKit(entityManager, player, out string inferredKey) != Entity.Null)
                    activeKey = inferredKey;

                if (activeKit != Entity.Null && activeKey != null && BossCatalog.TryGetValue(activeKey, out BossKit activeKitDefinition))
                {
                    // A tracked mode wins; without one, the mode is read back from the carrier's
                    // buffers.
                    string activeMode = ActiveBossKitModes.TryGetValue(player, out string m) ? m : InferBossMode(entityManager, activeKit, activeKey);
                    ctx.Reply(activeKitDefinition.Name + " is active (" + DescribeBossMode(activeMode) + "). Stat bonus: " + DescribeBossStats(activeKitDefinition) + ". Use .boss off to restore your normal setup.");
                }
                else if (activeKit != Entity.Null)
                {
                    ctx.Reply("A boss kit is active. Use .boss off to restore your normal setup.");
                }
                else
                {
                    ctx.Reply("No boss kit is active.");
                }
                return;
            }

            // The mode is parsed before the kit lookup, so a bad mode is reported even when the
            // kit name is also wrong.
            if (!TryParseBossMode(mode, out string bossMode))
            {
                ctx.Reply("Unknown mode: " + mode + ". Use all, stats or skills. Example: .boss dracula stats");
                return;
            }

            BossKit kit;
            if (!BossCatalog.TryGetValue(normalizedAction, out kit))
            {
                ctx.Reply("Unknown boss kit: " + action + ". Use .bosses list.");
                return;
            }

            // Only Nocturne tier kits can be locked. RefreshNocturneProgress may grant tier 1 from
            // the Dracula unlock before the comparison. For example, a player stored at tier 0
            // with Dracula unlocked who asks for voidking (Order 1) is raised to 1 and passes,
            // while asking for bloodqueen (Order 2) is still refused.
            Entity userEntity = ctx.Event.SenderUserEntity;
            ulong steamId = GetSteamId(entityManager, userEntity);
            if (IsNocturneKitLocked(kit, steamId, out NocturneTier kitTier) &&
                RefreshNocturneProgress(entityManager, player, userEntity, steamId) < kitTier.Order)
            {
                ctx.Reply(kit.Name + " is sealed. Kill Dracula, then climb the Nocturne path: " + DescribeNocturneProgress(steamId));
                return;
            }

            // Returns false only when no carrier entity could be obtained; slot push problems are
            // logged but still count as success.
            if (!ApplyBossAbilityKit(player, entityManager, serverGameManager, kit, bossMode))
            {
                ctx.Reply(kit.Name + "'s kit could not be applied. Check the server log for details.");
                return;
            }

            if (bossMode == BossModeStats)
                ctx.Reply(kit.Name + " stats applied: " + DescribeBossStats(kit) + ". Your abilities, appearance, runes and items are unchanged. Use .boss off to remove.");
            else if (bossMode == BossModeSkills)
                ctx.Reply(kit.Name + " abilities equipped: " + kit.Description + ". No stat bonus in this mode; add ' stats' for it, or use .boss off to remove.");
            else
                ctx.Reply(kit.Name + " abilities equipped: " + kit.Description + ". Stat bonus: " + DescribeBossStats(kit) + ". Your appearance, runes and items are unchanged. Use .boss off to remove.");
        }

        // Boss stat bonuses. Keys match the .boss <name> command words.
        private static void LoadBossCatalog()
        {
            // Each kit lists six ability group ids that go to slots 1 to 6 in this order. The
            // description names them in the same order and is only display text.
            AddBossKit("dracula", "Dracula the Immortal King", "Down Swing, Sword Throw, Quick Teleport, Blood Bolt Swarm, Ring of Blood, Blood Shower",
                new[] { -459642635, 532210332, -1940289109, 797450963, -7407393, -1765846328 });
            AddBossKit("solarus", "Solarus the Immaculate", "Charged Swing, Divine Rays, Empowered Melee, Holy Flak Cannon, Holy Spinners, Summon Angel",
                new[] { 922419960, 51772774, -947518364, 834886466, -1852467646, 1825130923 });
            AddBossKit("morgana", "Morgana the Shadow Queen", "Spectral Beam, Spectral Blast, Spectral Orb Barrage, Rings of Terror, Corrupted Vines, Spectral Hell",
                new[] { 2099754785, 1173842428, 1990869093, -616120746, 1680946425, 1185642044 });
            AddBossKit("tristan", "Tristan the Vampire Hunter", "Crossbow, Fire Rain, Leap Thrust, Horizontal Slash, Straight Slash, Whirlwind",
                new[] { -737556373, 985201241, 1501188283, 1552780633, 224496996, -1503146131 });
            AddBossKit("vincent", "Vincent the Frostbringer", "Frost Cleave, Frost Nova, Frost Shield, Ice Bolt Volley, Ice Breaker, Ice Breaker Init",
                new[] { -841402173, 1624827356, 308360499, -1110188840, -743963442, 1607170837 });
            AddBossKit("livith", "Livith the Abyssal Blade", "Blade Combo, Cutting Wind, Shadow Dance, Round Kick, Slicing Dash, Spirit Orbs",
                new[] { 139802405, -315621824, 168833229, -385314771, -407341422, 1584749067 });
            AddBossKit("magnus", "Sir Magnus the Vigilant", "Lance Swing, Spin Attack, Ice Rink, Icicle Field, Lance Charge, Piercing Charge",
                new[] { 613355091, -985136954, 896963123, 1964067196, 526997488, -1973550282 });
            AddBossKit("tourok", "Tourok the Chaos-Bringer", "Double Swing, Double Swing Finish, Chaos Charge, Chaos Parry, Chaos Wave, Rage of Chaos",
                new[] { 455219779, -453755281, 840159262, 1452056926, 2003603501, 69086718 });
            AddBossKit("carver", "The Carver", "Chop Chop, Chop Leap, Mega Cleave, Summon Carvers, Weapon Throw, Spew Corruption",
                new[] { 74226303, -1796211602, 2102431676, -1592003626, -1193077056, -833255541 });

            // Stats must be set after the kits exist, because SetBossStats ignores unknown keys.
            // Values are MultiplyAdd fractions, so 0.12 is shown as +12%.
            SetBossStats("dracula", PercentStat(UnitStatType.SpellPower, 0.12f), PercentStat(UnitStatType.MaxHealth, 0.08f), PercentStat(UnitStatType.SpellCooldownRecoveryRate, 0.10f));
            SetBossStats("solarus", PercentStat(UnitStatType.PhysicalPower, 0.10f), PercentStat(UnitStatType.SpellPower, 0.10f), PercentStat(UnitStatType.MaxHealth, 0.10f), PercentStat(UnitStatType.PhysicalResistance, 0.08f));
            SetBossStats("morgana", PercentStat(UnitStatType.SpellPower, 0.14f), PercentStat(UnitStatType.SpellCooldownRecoveryRate, 0.12f), PercentStat(UnitStatType.MovementSpeed, 0.05f));
            SetBossStats("tristan", PercentStat(UnitStatType.PhysicalPower, 0.12f), PercentStat(UnitStatType.PrimaryAttackSpeed, 0.10f), PercentStat(UnitStatType.MovementSpeed, 0.05f));
            SetBossStats("vincent", PercentStat(UnitStatType.PhysicalPower, 0.10f), PercentStat(UnitStatType.SpellPower, 0.08f), PercentStat(UnitStatType.PhysicalResistance, 0.10f), PercentStat(UnitStatType.MaxHealth, 0.08f));
            SetBossStats("livith", PercentStat(UnitStatType.PhysicalPower, 0.12f), PercentStat(UnitStatType.PrimaryAttackSpeed, 0.12f), PercentStat(UnitStatType.MovementSpeed, 0.06f));
            SetBossStats("magnus", PercentStat(UnitStatType.MaxHealth, 0.14f), PercentStat(UnitStatType.PhysicalResistance, 0.12f), PercentStat(UnitStatType.SpellResistance, 0.12f), PercentStat(UnitStatType.PhysicalPower, 0.06f));
            SetBossStats("tourok", PercentStat(UnitStatType.PhysicalPower, 0.14f), PercentStat(UnitStatType.MaxHealth, 0.08f), PercentStat(UnitStatType.MovementSpeed, 0.05f));
            SetBossStats("carver", PercentStat(UnitStatType.PhysicalPower, 0.12f), PercentStat(UnitStatType.MaxHealth, 0.10f), PercentStat(UnitStatType.PrimaryAttackSpeed, 0.08f));

            // Nocturne: the tier bosses. Their kits unlock through the .nocturne path.
            LoadNocturneCatalog();

            // The count includes the five Nocturne tier kits added just above: 14 together with
            // the nine fixed kits.
            Logger.LogInfo("Loaded " + BossCatalog.Count + " boss ability kits.");
        }

        /// <summary>
        /// Builds PrefabGUIDs from raw ids. Adding an existing key replaces the entry and drops its
        /// Stats, so SetBossStats for a key must follow the last AddBossKit for it.
        /// </summary>
        private static void AddBossKit(string key, string name, string description, params int[] slotGuids)
        {
            PrefabGUID[] slots = new PrefabGUID[slotGuids.Length];
            for (int i = 0; i < slotGuids.Length; i++)
                slots[i] = new PrefabGUID(slotGuids[i]);
            BossCatalog[key] = new BossKit { Key = key, Name = name, Description = description, Slots = slots };
        }

        /// <summary>
        /// Stores the array itself. ApplyBossStats copies each struct entry before changing its Id,
        /// so the catalog entries keep their values.
        /// </summary>
        private static void SetBossStats(string key, params ModifyUnitStatBuff_DOTS[] stats)
        {
            BossKit kit;
            if (BossCatalog.TryGetValue(key, out kit))
                kit.Stats = stats;
        }

        /// <summary>
        /// Assumes percent values: 0.12 spell power prints '+12% spell power'. The format '0.#'
        /// keeps one decimal, so 0.125 prints 12.5.
        /// </summary>
        internal static string DescribeBossStats(BossKit kit)
        {
            if (kit.Stats == null || kit.Stats.Length == 0)
                return "no stat bonus";
            var parts = new List<string>();
            foreach (ModifyUnitStatBuff_DOTS stat in kit.Stats)
                parts.Add(string.Format("+{0:0.#}% {1}", stat.Value * 100f, BossStatName(stat.StatType)));
            return string.Join(", ", parts);
        }

        /// <summary>
        /// Readable names for the stats used in the catalogs; any other type prints its enum name.
        /// </summary>
        private static string BossStatName(UnitStatType statType)
        {
            switch (statType)
            {
                case UnitStatType.PhysicalPower: return "physical power";
                case UnitStatType.SpellPower: return "spell power";
                case UnitStatType.MaxHealth: return "max health";
                case UnitStatType.PhysicalResistance: return "physical resistance";
                case UnitStatType.SpellResistance: return "spell resistance";
                case UnitStatType.PrimaryAttackSpeed: return "attack speed";
                case UnitStatType.MovementSpeed: return "movement speed";
                case UnitStatType.SpellCooldownRecoveryRate: return "spell cooldown recovery";
                case UnitStatType.WeaponCooldownRecoveryRate: return "weapon cooldown recovery";
                default: return statType.ToString();
            }
        }

        // Accepts .boss <name> all | stats | skills. Nothing (or all) keeps the old behaviour: skills + stats.
        private static bool TryParseBossMode(string value, out string mode)
        {
            // mode is set to all before the switch, so it still holds all when false is returned;
            // callers must check the result. Null and empty both select all.
            mode = BossModeAll;
            switch ((value ?? "").ToLowerInvariant())
            {
                case "":
                case "all":
                case "full":
                case "both":
                    return true;
                case "stats":
                case "stat":
                case "statsonly":
                case "noskills":
                case "passive":
                    mode = BossModeStats;
                    return true;
                case "skills":
                case "skill":
                case "abilities":
                case "active":
                    mode = BossModeSkills;
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Unknown or null modes read as skills + stats.
        /// </summary>
        private static string DescribeBossMode(string mode)
        {
            switch (mode)
            {
                case BossModeStats: return "stats only";
                case BossModeSkills: return "skills only";
                default: return "skills + stats";
            }
        }

        // Mode of a buff entity we did not track ourselves (scan / restore after a restart).
        private static string InferBossMode(EntityManager entityManager, Entity buffEntity, string kitKey)
        {
            // A carrier with no recognized slot signature can only have been found by its stat
            // set, so it is stats-only. With a slot signature, a stat buffer equal to the kit's
            // stats means all; otherwise the mode is skills.
            if (!MatchesBossKit(entityManager, buffEntity, out _))
                return BossModeStats;
            return BuffHasKitStats(entityManager, buffEntity, kitKey) ? BossModeAll : BossModeSkills;
        }

        /// <summary>
        /// False for kits without stats, so a carrier of such a kit with slot swaps reads as
        /// skills.
        /// </summary>
        private static bool BuffHasKitStats(EntityManager entityManager, Entity buffEntity, string kitKey)
        {
            BossKit kit;
            return BossCatalog.TryGetValue(kitKey, out kit) && kit.Stats != null && kit.Stats.Length > 0
                && entityManager.HasBuffer<ModifyUnitStatBuff_DOTS>(buffEntity)
                && BuffStatsMatch(entityManager.GetBuffer<ModifyUnitStatBuff_DOTS>(buffEntity), kit.Stats);
        }

        /// <summary>
        /// Order-sensitive, exact-length comparison of stat type, modification type and value
        /// within 0.0001. Id and Modifier are ignored, so the fresh ids ApplyBossStats writes do
        /// not prevent a match. If two kits had identical stat arrays, the first in dictionary
        /// order would win.
        /// </summary>
        private static bool BuffStatsMatch(DynamicBuffer<ModifyUnitStatBuff_DOTS> stats, ModifyUnitStatBuff_DOTS[] expected)
        {
            if (stats.Length != expected.Length)
                return false;
            for (int i = 0; i < expected.Length; i++)
                if (stats[i].StatType != expected[i].StatType || stats[i].ModificationType != expected[i].ModificationType || Math.Abs(stats[i].Value - expected[i].Value) > 0.0001f)
                    return false;
            return true;
        }

        /// <summary>
        /// The sequence is: reuse or remove any existing kit, destroy stray carriers, spawn or
        /// adopt a carrier, rewrite its slot and stat buffers, set its lifetime and death
        /// persistence, record tracking, then push slots to the live ability buffer. Runes and
        /// items are separate buff entities and are not touched.
        /// </summary>
        private static bool ApplyBossAbilityKit(Entity player, EntityManager entityManager, ServerGameManager serverGameManager, BossKit kit, string mode)
        {
            Entity existingKit = FindBossAbilityKit(entityManager, player, out string existingKey);
            if (existingKit != Entity.Null)
            {
                string existingMode = ActiveBossKitModes.TryGetValue(player, out string m) ? m : InferBossMode(entityManager, existingKit, existingKey);
                // Same kit in the same mode: only the stats are rewritten and tracking refreshed.
                // The existing carrier and its slot swaps stay in place, and no cast is
                // interrupted.
                if (existingKey == kit.Key && existingMode == mode)
                {
                    ActiveBossAbilityBuffs[player] = existingKit;
                    ActiveBossKitKeys[player] = existingKey;
                    ActiveBossKitModes[player] = mode;
                    ApplyBossStats(entityManager, existingKit, mode == BossModeSkills ? null : kit);
                    return true;
                }
                // A different kit or mode goes through full removal, which interrupts any cast and
                // refreshes the ability slots before the new carrier is built.
                RemoveBossAbilityKit(player, entityManager, serverGameManager);
            }

            Entity buffEntity = Entity.Null;

            // Destroy leftover carrier buffs before a new one is spawned.
            foreach (Entity staleKit in GetBossCarrierBuffs(entityManager, player))
                DestroyUtility.Destroy(entityManager, staleKit, DestroyDebugReason.TryRemoveBuff);

            // When spawning does not yield a live entity, the code falls back first to the
            // player's buff of the carrier prefab and then to the first owned carrier the query
            // returns.
            bool spawned = serverGameManager.TryInstantiateBuffEntityImmediate(player, player, BossCarrierBuffPrefab, out buffEntity);
            if (!spawned || !entityManager.Exists(buffEntity))
            {
                if (BuffUtility.TryGetBuff(entityManager, player, BossCarrierBuffPrefab, out buffEntity) && entityManager.Exists(buffEntity))
                {
                    // Accept a buff that already exists.
                }
                else
                {
                    // Fall back to any carrier buff owned by the player.
                    foreach (Entity staleKit in GetBossCarrierBuffs(entityManager, player))
                    {
                        buffEntity = staleKit;
                        break;
                    }
                }
            }

            Diagnostic("boss " + kit.Key + ": mode=" + mode + " spawned=" + spawned + " carrier=" + buffEntity + " abilities=" + DescribeKitAbilities(entityManager, kit));

            // Reached only when neither the spawn nor either fallback produced a live entity.
            if (buffEntity == Entity.Null || !entityManager.Exists(buffEntity))
            {
                Logger.LogError("Boss ability kit '" + kit.Key + "' failed to spawn for player " + player + ".");
                return false;
            }

            // Existing entries are cleared first, so an adopted carrier does not keep another
            // kit's swaps. In stats mode the buffer stays empty, which is how MatchesBossStatsOnly
            // recognizes a stats-only carrier later.
            DynamicBuffer<ReplaceAbilityOnSlotBuff> slotBuffer = entityManager.HasBuffer<ReplaceAbilityOnSlotBuff>(buffEntity)
                ? entityManager.GetBuffer<ReplaceAbilityOnSlotBuff>(buffEntity)
                : entityManager.AddBuffer<ReplaceAbilityOnSlotBuff>(buffEntity);
            slotBuffer.Clear();

            // The slot index is i + 1, so kit.Slots[0] goes to slot 1 and slot 0 is never
            // replaced; priority 99 is part of the signature MatchesBossKit checks.
            if (mode != BossModeStats)
                for (int i = 0; i < kit.Slots.Length; i++)
                    slotBuffer.Add(new ReplaceAbilityOnSlotBuff
                    {
                        Target = ReplaceAbilityTarget.Self,
                        Slot = i + 1,
                        NewGroupId = kit.Slots[i],
                        Priority = BossKitPriority,
                        CopyCooldown = true,
                        CastBlockType = GroupSlotModificationCastBlockType.None
                    });

            // FreeCastBuff is dropped when the prefab brings it, as it is for the item, rune and
            // summon buffs.
            if (entityManager.HasComponent<FreeCastBuff>(buffEntity))
                entityManager.RemoveComponent<FreeCastBuff>(buffEntity);

            // Skills mode passes null, which leaves the stat buffer empty.
            int writtenStats = ApplyBossStats(entityManager, buffEntity, mode == BossModeSkills ? null : kit);
            Diagnostic("boss " + kit.Key + ": stats in buffer=" + writtenStats + " (" + DescribeBossStats(kit) + ")");

            // The lifetime is set to duration -1 with EndAction None, the same values the item and
            // summon buffs use; timed rune buffs instead get a positive duration with Destroy.
            if (!entityManager.HasComponent<LifeTime>(buffEntity))
                entityManager.AddComponent<LifeTime>(buffEntity);
            LifeTime lifeTime = entityManager.GetComponentData<LifeTime>(buffEntity);
            lifeTime.Duration = -1f;
            lifeTime.EndAction = LifeTimeEndAction.None;
            entityManager.SetComponentData(buffEntity, lifeTime);

            // The PersistsThroughDeath flag is added only when the prefab already has a
            // BuffCategory.
            if (entityManager.HasComponent<BuffCategory>(buffEntity))
            {
                BuffCategory category = entityManager.GetComponentData<BuffCategory>(buffEntity);
                category.Groups |= BuffCategoryFlag.PersistsThroughDeath;
                entityManager.SetComponentData(buffEntity, category);
            }

            // Tracking is recorded before the slot push, so status still reports the kit if some
            // slots could not be rewritten.
            ActiveBossAbilityBuffs[player] = buffEntity;
            ActiveBossKitKeys[player] = kit.Key;
            ActiveBossKitModes[player] = mode;
            Diagnostic("boss " + kit.Key + ": before=" + DescribeSlots(entityManager, player));
            // Stats-only kits write no slot entries, so there is nothing to push.
            if (mode != BossModeStats)
                PushBossKitSlots(player, entityManager, serverGameManager, buffEntity, kit);
            return true;
        }

        // (Re)writes the boss stat bonuses onto a kit carrier buff; the buffer is rebuilt on each call.
        // Passing kit=null clears the stats, as for skills-only mode.
        private static int ApplyBossStats(EntityManager entityManager, Entity buffEntity, BossKit kit)
        {
            // Reuses the buffer if present. Clearing it makes each call a full rewrite rather than
            // an append.
            DynamicBuffer<ModifyUnitStatBuff_DOTS> statBuffer = entityManager.HasBuffer<ModifyUnitStatBuff_DOTS>(buffEntity)
                ? entityManager.GetBuffer<ModifyUnitStatBuff_DOTS>(buffEntity)
                : entityManager.AddBuffer<ModifyUnitStatBuff_DOTS>(buffEntity);
            statBuffer.Clear();
            if (kit != null && kit.Stats != null)
                foreach (ModifyUnitStatBuff_DOTS stat in kit.Stats)
                {
                    ModifyUnitStatBuff_DOTS entry = stat;
                    // Catalog entries received an Id once when they were built; each write
                    // requests a new one, so every player's buffer gets its own ids.
                    entry.Id = ModificationId.NewId(0);
                    statBuffer.Add(entry);
                }
            // Used for the diagnostic line only: 3 for Dracula's stats, 0 in skills mode.
            return statBuffer.Length;
        }

        // Destroys the tracked and any untracked kit carrier; the engine then restores the original ability slots.
        private static bool RemoveBossAbilityKit(Entity player, EntityManager entityManager, ServerGameManager serverGameManager)
        {
            // Cancel any cast in progress first.
            try { serverGameManager.InterruptCast(player); }
            catch (Exception ex) { Diagnostic("boss off: InterruptCast failed " + ex.GetType().Name + ": " + ex.Message); }

            // Reports whether anything was destroyed. Callers use it for the reply text, and it
            // decides whether the slots are refreshed.
            var removed = false;

            // The tracked entry is removed whether or not its entity still exists.
            if (ActiveBossAbilityBuffs.TryGetValue(player, out Entity tracked))
            {
                if (entityManager.Exists(tracked))
                {
                    DestroyUtility.Destroy(entityManager, tracked, DestroyDebugReason.TryRemoveBuff);
                    removed = true;
                }
                ActiveBossAbilityBuffs.Remove(player);
            }

            // Key and mode are dropped unconditionally, so a later status falls back to a scan.
            ActiveBossKitKeys.Remove(player);
            ActiveBossKitModes.Remove(player);

            // A second scan catches one untracked carrier. Comparing with tracked avoids
            // destroying the tracked entity twice if the scan still finds it; when nothing was
            // tracked, tracked is Entity.Null and the comparison passes. Only the first match is
            // removed per call.
            Entity carrier = FindBossAbilityKit(entityManager, player, out _);
            if (carrier != Entity.Null && entityManager.Exists(carrier) && carrier != tracked)
            {
                DestroyUtility.Destroy(entityManager, carrier, DestroyDebugReason.TryRemoveBuff);
                removed = true;
            }

            if (removed)
            {
                Logger.LogInfo("Boss ability kit removed; the engine restores the original ability slots.");
                // Runs the replace system immediately, so the original groups return without
                // waiting for the next update.
                ForceAbilitySlotRefresh();
                Diagnostic("boss off: after=" + DescribeSlots(entityManager, player));
            }

            return removed;
        }

        // A kit can be recognised even after the player's tracking dictionary was lost
        // (mod update, world restart, or an older equipped kit).
        private static Entity FindBossAbilityKit(EntityManager entityManager, Entity player, out string kitKey)
        {
            // Makes two passes over one list: slot signatures first, then stats-only signatures,
            // so a carrier with slot swaps is preferred. kitKey stays null when nothing matches.
            kitKey = null;
            List<Entity> carriers = GetBossCarrierBuffs(entityManager, player);

            foreach (Entity carrier in carriers)
            {
                if (MatchesBossKit(entityManager, carrier, out kitKey))
                    return carrier;
            }

            // Stats-only kits carry no slot swaps; recognise them by their exact stat set instead.
            foreach (Entity carrier in carriers)
            {
                if (MatchesBossStatsOnly(entityManager, carrier, out kitKey))
                    return carrier;
            }

            return Entity.Null;
        }

        // A carrier with boss stats, no skill swaps, and those stats belonging to a known catalog kit.
        private static bool MatchesBossStatsOnly(EntityManager entityManager, Entity buffEntity, out string kitKey)
        {
            // Any slot entry disqualifies the carrier, so a skills or all kit never matches here.
            kitKey = null;
            if (entityManager.HasBuffer<ReplaceAbilityOnSlotBuff>(buffEntity) && entityManager.GetBuffer<ReplaceAbilityOnSlotBuff>(buffEntity).Length > 0)
                return false;
            if (!entityManager.HasBuffer<ModifyUnitStatBuff_DOTS>(buffEntity))
                return false;
            DynamicBuffer<ModifyUnitStatBuff_DOTS> stats = entityManager.GetBuffer<ModifyUnitStatBuff_DOTS>(buffEntity);
            foreach (BossKit kit in BossCatalog.Values)
            {
                if (kit.Stats == null || kit.Stats.Length == 0 || !BuffStatsMatch(stats, kit.Stats))
                    continue;
                kitKey = kit.Key;
                return true;
            }
            return false;
        }

        private static bool MatchesBossKit(EntityManager entityManager, Entity buffEntity, out string kitKey)
        {
            // The signature is: same length as the kit, slot i + 1, priority 99 and the group ids
            // in order. Skills and all carriers share this signature; their stat buffers tell them
            // apart in InferBossMode.
            kitKey = null;
            if (!entityManager.HasBuffer<ReplaceAbilityOnSlotBuff>(buffEntity))
                return false;

            DynamicBuffer<ReplaceAbilityOnSlotBuff> buffer = entityManager.GetBuffer<ReplaceAbilityOnSlotBuff>(buffEntity);
            foreach (BossKit kit in BossCatalog.Values)
            {
                if (buffer.Length != kit.Slots.Length)
                    continue;

                bool matches = true;
                for (int i = 0; i < kit.Slots.Length; i++)
                {
                    ReplaceAbilityOnSlotBuff entry = buffer[i];
                    if (entry.Slot != i + 1 || entry.Priority != BossKitPriority || !entry.NewGroupId.Equals(kit.Slots[i]))
                    {
                        matches = false;
                        break;
                    }
                }

                if (matches)
                {
                    kitKey = kit.Key;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Merges the BuffUtility lookup with a query over every non-prefab buff in the world,
        /// keeping carriers of the kit prefab whose EntityOwner is this player, without duplicates.
        /// Both native arrays are Temp allocations disposed in finally.
        /// </summary>
        private static List<Entity> GetBossCarrierBuffs(EntityManager entityManager, Entity player)
        {
            var result = new List<Entity>();
            if (BuffUtility.TryGetBuff(entityManager, player, BossCarrierBuffPrefab, out Entity fastLookup) && entityManager.Exists(fastLookup))
                result.Add(fastLookup);

            EntityQuery buffQuery = entityManager.CreateEntityQuery(
                new ComponentType[] { ComponentType.ReadOnly<PrefabGUID>(), ComponentType.ReadOnly<Buff>() });
            NativeArray<Entity> entities = buffQuery.ToEntityArray(Allocator.Temp);
            NativeArray<PrefabGUID> guids = buffQuery.ToComponentDataArray<PrefabGUID>(Allocator.Temp);
            try
            {
                for (int i = 0; i < entities.Length; i++)
                {
                    Entity entity = entities[i];
                    // Prefab templates carry the same PrefabGUID; they are skipped so they are
                    // never returned as carriers.
                    if (entityManager.HasComponent<Prefab>(entity) || !guids[i].Equals(BossCarrierBuffPrefab) || result.Contains(entity))
                        continue;
                    if (!entityManager.HasComponent<EntityOwner>(entity) || entityManager.GetComponentData<EntityOwner>(entity).Owner != player)
                        continue;
                    result.Add(entity);
                }
            }
            finally
            {
                entities.Dispose();
                guids.Dispose();
            }

            return result;
        }

        // Writing the carrier buffer alone does not refresh the player's already materialized slots,
        // so ask the server to rewrite each live slot.
        private static void PushBossKitSlots(Entity player, EntityManager entityManager, ServerGameManager serverGameManager, Entity buffEntity, BossKit kit)
        {
            // A missing slot buffer gives 0, so every slot is skipped and only diagnostics are
            // written.
            int liveSlots = entityManager.HasBuffer<AbilityGroupSlotBuffer>(player)
                ? entityManager.GetBuffer<AbilityGroupSlotBuffer>(player).Length
                : 0;

            for (int i = 0; i < kit.Slots.Length; i++)
            {
                int slot = i + 1;
                // Index 0 of the live buffer is not a kit slot. With length 7, slots 1 to 6 are
                // pushed; with length 6, slot 6 is skipped because it would need index 6.
                if (slot >= liveSlots)    // bounds check against the live slot buffer
                {
                    Diagnostic("boss " + kit.Key + ": slot=" + slot + " skipped, live slot buffer is only " + liveSlots + " long");
                    continue;
                }
                try
                {
                    // Each slot call is isolated: a failing slot is logged and the remaining slots
                    // are still tried.
                    serverGameManager.ModifyAbilityGroupOnSlot(buffEntity, player, slot, kit.Slots[i], 0);
                }
                catch (Exception ex)
                {
                    Diagnostic("boss " + kit.Key + ": ModifyAbilityGroupOnSlot slot=" + slot + " threw " + ex.GetType().Name + ": " + ex.Message);
                }
            }
            // After the server calls, the slots are tagged dirty and the replace system runs once.
            MarkBossSlotsDirty(entityManager, player, kit.Slots.Length);
            ForceAbilitySlotRefresh();
            Diagnostic("boss " + kit.Key + ": after=" + DescribeSlots(entityManager, player));
        }

        // Tags the player's live ability slots dirty so the engine re-reads them and picks up the swapped group ids.
        private static void MarkBossSlotsDirty(EntityManager entityManager, Entity player, int slotCount)
        {
            // Without the slot buffer nothing can be tagged; this is logged, and the caller still
            // runs the refresh.
            if (!entityManager.HasBuffer<AbilityGroupSlotBuffer>(player))
            {
                Diagnostic("slot dirty tag skipped: player has no AbilityGroupSlotBuffer");
                return;
            }

            DynamicBuffer<AbilityGroupSlotBuffer> slotBuffer = entityManager.GetBuffer<AbilityGroupSlotBuffer>(player);
            // The limit keeps indices in range: 6 kit slots with a buffer of length 5 give limit
            // 4, tagging indices 1 to 4.
            int limit = Math.Min(slotCount, slotBuffer.Length - 1);
            for (int i = 1; i <= limit; i++)
            {
                Entity slotEntity = slotBuffer[i].GroupSlotEntity._Entity;
                if (!entityManager.Exists(slotEntity))
                    continue;

                // The tag is added as ReadWrite so the engine's sync can remove it again.
                try
                {
                    // The tag is a nested IL2CPP type, so its ComponentType is built through
                    // Il2CppType.Of.
                    ComponentType dirty = ComponentType.ReadWrite(Il2CppType.Of<AbilityGroupSlot.DirtyTag>());
                    if (!entityManager.HasComponent(slotEntity, dirty))
                        entityManager.AddComponent(slotEntity, dirty);
                }
                catch (Exception ex)
                {
                    Diagnostic("slot dirty tag failed: " + ex.GetType().Name + ": " + ex.Message);
                    // The first failure ends the loop; the remaining slots stay untagged.
                    return;
                }
            }
        }

        // Runs the server world's ReplaceAbilityOnSlotSystem once so pending slot swaps are applied immediately.
        private static void ForceAbilitySlotRefresh()
        {
            // Uses the first created world named Server and calls OnUpdate directly, outside the
            // normal update order. It returns after that world whether or not the system was
            // found.
            foreach (World world in World.All)
            {
                if (!world.IsCreated || world.Name != "Server")
                    continue;
                ReplaceAbilityOnSlotSystem replaceSystem = world.GetExistingSystemManaged<ReplaceAbilityOnSlotSystem>();
                if (replaceSystem != null)
                    replaceSystem.OnUpdate();
                return;
            }
        }

        // Diagnostic only: slot[n] = groupId as the engine currently sees it (i.e. after applying every
        // ReplaceAbilityOnSlotBuff in its buffer). Compare before/after a boss kit apply; with an active
        // kit slots 1-6 should become the requested groups.
        private static string DescribeSlots(EntityManager entityManager, Entity player)
        {
            // Output looks like 'len=7 [1:base -> state] ...', where base is the slot's base group
            // id and state is the PrefabGUID of its current state entity when one exists; at most
            // indices 1 to 6 are shown.
            if (!entityManager.HasBuffer<AbilityGroupSlotBuffer>(player))
                return "no-slot-buffer";
            DynamicBuffer<AbilityGroupSlotBuffer> slotBuffer = entityManager.GetBuffer<AbilityGroupSlotBuffer>(player);
            var sb = new System.Text.StringBuilder();
            sb.Append("len=").Append(slotBuffer.Length);
            for (int i = 1; i < slotBuffer.Length && i <= 6; i++)
            {
                sb.Append(" [").Append(i).Append(':').Append(slotBuffer[i].BaseAbilityGroupOnSlot._Value);
                Entity slotEntity = slotBuffer[i].GroupSlotEntity._Entity;
                if (entityManager.Exists(slotEntity) && entityManager.HasComponent<AbilityGroupSlot>(slotEntity))
                {
                    Entity state = entityManager.GetComponentData<AbilityGroupSlot>(slotEntity).StateEntity._Entity;
                    if (entityManager.Exists(state))
                        sb.Append(" -> ").Append(entityManager.GetComponentData<PrefabGUID>(state)._Value);
                }
                sb.Append(']');
            }
            return sb.ToString();
        }

        // Diagnostic only: tags each kit ability as V Blood, boss or missing from the prefab map.
        private static string DescribeKitAbilities(EntityManager entityManager, BossKit kit)
        {
            // A prefab with VBloodAbilityData is tagged vblood, any other mapped prefab is tagged
            // boss, and an id absent from the prefab map is tagged missing.
            var sb = new System.Text.StringBuilder();
            PrefabCollectionSystem prefabs = entityManager.World.GetExistingSystemManaged<PrefabCollectionSystem>();
            foreach (PrefabGUID guid in kit.Slots)
            {
                sb.Append(guid._Value);
                Entity prefabEntity;
                if (prefabs != null && prefabs._PrefabGuidToEntityMap.TryGetValue(guid, out prefabEntity))
                    sb.Append(entityManager.HasComponent<VBloodAbilityData>(prefabEntity) ? "(vblood)" : "(boss)");
                else
                    sb.Append("(missing)");
                sb.Append(" | ");
            }
            return sb.ToString();
        }

        // Older NocturneCraft builds could write boss ability kits onto an ability-group prefab
        // carrier. That replacement then persisted into world saves and broke normal abilities.
        // Once per world, remove only entities whose slot swaps match a catalog kit.
        internal static void RemovePersistedBossKits(EntityManager entityManager)
        {
            // Runs once per World instance. Matching here uses group ids only, ignoring slot and
            // priority, so any non-prefab entity whose buffer equals a catalog kit's id sequence
            // is stripped and destroyed. That includes a carrier applied by ApplyBossAbilityKit in
            // that world.
            World world = entityManager.World;
            if (_persistedKitScanWorld == world)
                return;
            _persistedKitScanWorld = world;

            EntityQuery query = entityManager.CreateEntityQuery(new ComponentType[]
            {
                ComponentType.ReadOnly<ReplaceAbilityOnSlotBuff>()
            });

            NativeArray<Entity> entities = query.ToEntityArray(Allocator.Temp);
            try
            {
                foreach (Entity entity in entities)
                {
                    if (entityManager.HasComponent<Prefab>(entity) || !MatchesAnyBossKitSlots(entityManager, entity))
                        continue;

                    // Both replacement components are removed before the destroy call.
                    if (entityManager.HasComponent<ReplaceAbilityOnSlotData>(entity))
                        entityManager.RemoveComponent<ReplaceAbilityOnSlotData>(entity);
                    entityManager.RemoveComponent<ReplaceAbilityOnSlotBuff>(entity);
                    DestroyUtility.Destroy(entityManager, entity, DestroyDebugReason.TryRemoveBuff);
                    Logger.LogInfo("Removed a persisted boss ability kit so the ability slots could be restored.");
                }
            }
            finally
            {
                entities.Dispose();
            }
        }

        /// <summary>
        /// The caller's query guarantees the buffer exists, so GetBuffer is called without a
        /// HasBuffer check.
        /// </summary>
        private static bool MatchesAnyBossKitSlots(EntityManager entityManager, Entity entity)
        {
            DynamicBuffer<ReplaceAbilityOnSlotBuff> buffer = entityManager.GetBuffer<ReplaceAbilityOnSlotBuff>(entity);
            foreach (BossKit kit in BossCatalog.Values)
            {
                if (buffer.Length != kit.Slots.Length)
                    continue;

                bool matches = true;
                for (int i = 0; i < kit.Slots.Length; i++)
                {
                    ReplaceAbilityOnSlotBuff entry = buffer[i];
                    if (!entry.NewGroupId.Equals(kit.Slots[i]))
                    {
                        matches = false;
                        break;
                    }
                }

                if (matches)
                    return true;
            }
            return false;
        }


        // ---------- Buff status: boss, runes and items ----------
        [Command("checkbuffs", description: "Show boss, rune and item buffs together: .checkbuffs")]
        public void CheckBuffs(ChatCommandContext ctx)
        {
            // The same report is shown by .menu 5.
            ShowBuffStatus(ctx);
        }

        internal static void ShowBuffStatus(ChatCommandContext ctx)
        {
            EntityManager entityManager;
            Entity player;
            ServerGameManager serverGameManager;
            if (!TryGetPlayerContext(ctx, "Buffs", out entityManager, out player, out serverGameManager))
                return;

            // The boss line comes from a scan rather than tracking, so it also reports kits
            // applied before a restart.
            Entity bossBuff = FindBossAbilityKit(entityManager, player, out string bossKey);
            if (bossBuff != Entity.Null && BossCatalog.TryGetValue(bossKey, out BossKit boss))
            {
                string bossMode = ActiveBossKitModes.TryGetValue(player, out string m) ? m : InferBossMode(entityManager, bossBuff, bossKey);
                ctx.Reply("Boss: " + boss.Name + " (" + DescribeBossMode(bossMode) + ") | " + DescribeStatBuffer(entityManager, bossBuff));
            }
            else
            {
                ctx.Reply("Boss: none.");
            }

            // An untracked rune buff found on the player is reported as active too.
            if (!ActiveRuneBuffs.TryGetValue(player, out Entity runeBuff) || !entityManager.Exists(runeBuff))
            {
                // Fall back to an untracked rune buff on the player.
                runeBuff = BuffUtility.TryGetBuff(entityManager, player, RuneBuffPrefab, out Entity untracked) && entityManager.Exists(untracked)
                    ? untracked : Entity.Null;
            }
            string selectedRune = SelectedRunes.TryGetValue(player, out string rune) ? rune : "none";
            ctx.Reply(runeBuff != Entity.Null
                ? "Rune: " + selectedRune + " | active proc: " + DescribeStatBuffer(entityManager, runeBuff)
                : "Rune: " + selectedRune + " | no timed buff right now (stats appear while a proc is active).");

            List<Entity> itemBuffs = GetPlayerBuffEntities(entityManager, player, ItemBuffPrefab);
            PlayerItems.TryGetValue(player, out List<int> selectedItems);
            selectedItems = selectedItems ?? new List<int>();
            if (selectedItems.Count == 0)
            {
                ctx.Reply("Items: none.");
            }
            else
            {
                var parts = new List<string>();
                foreach (Entity buff in itemBuffs)
                    parts.Add(DescribeStatBuffer(entityManager, buff));
                // One item-prefab buff carries every selected item, so anything but one is a mismatch.
                string mismatch = itemBuffs.Count == 1 ? string.Empty : " MISMATCH (expected 1)";
                ctx.Reply("Items: " + selectedItems.Count + "/" + ItemSlotLimit + ", buff entities " + itemBuffs.Count + mismatch + " | " + string.Join(" + ", parts));
            }

            // rune 'waiting' means no timed rune buff exists right now, although a rune may still
            // be selected. items shows buff entities over selected items, e.g. 1/3 when one buff
            // carries three items.
            ctx.Reply("Coexistence: boss=" + (bossBuff != Entity.Null ? "on" : "off") + ", rune=" + (runeBuff != Entity.Null ? "on" : "waiting") + ", " +
                "items=" + itemBuffs.Count + "/" + selectedItems.Count + ". Each subsystem owns separate buff entities, so none removes another.");
        }

        /// <summary>
        /// Same query pattern as GetBossCarrierBuffs, for any prefab and without the fast lookup.
        /// </summary>
        private static List<Entity> GetPlayerBuffEntities(EntityManager entityManager, Entity player, PrefabGUID prefab)
        {
            var result = new List<Entity>();
            EntityQuery query = entityManager.CreateEntityQuery(new ComponentType[] { ComponentType.ReadOnly<PrefabGUID>(), ComponentType.ReadOnly<Buff>() });
            NativeArray<Entity> entities = query.ToEntityArray(Allocator.Temp);
            NativeArray<PrefabGUID> guids = query.ToComponentDataArray<PrefabGUID>(Allocator.Temp);
            try
            {
                for (int i = 0; i < entities.Length; i++)
                {
                    Entity entity = entities[i];
                    if (entityManager.HasComponent<Prefab>(entity) || !guids[i].Equals(prefab))
                        continue;
                    if (!entityManager.HasComponent<EntityOwner>(entity) || entityManager.GetComponentData<EntityOwner>(entity).Owner != player)
                        continue;
                    result.Add(entity);
                }
            }
            finally
            {
                entities.Dispose();
                guids.Dispose();
            }
            return result;
        }

        /// <summary>
        /// Every non-Add modification prints as a percent: MultiplyAdd 0.12 prints +12%, Add 3
        /// prints +3, and a negative value keeps its sign, so -0.3 movement prints -30%.
        /// </summary>
        private static string DescribeStatBuffer(EntityManager entityManager, Entity buffEntity)
        {
            if (buffEntity == Entity.Null || !entityManager.Exists(buffEntity) || !entityManager.HasBuffer<ModifyUnitStatBuff_DOTS>(buffEntity))
                return "no stats";
            DynamicBuffer<ModifyUnitStatBuff_DOTS> stats = entityManager.GetBuffer<ModifyUnitStatBuff_DOTS>(buffEntity);
            var parts = new List<string>();
            foreach (ModifyUnitStatBuff_DOTS stat in stats)
            {
                bool percent = stat.ModificationType != ModificationType.Add;
                float amount = percent ? stat.Value * 100f : stat.Value;
                string sign = amount < 0f ? "-" : "+";
                parts.Add(sign + Math.Abs(amount).ToString("0.#") + (percent ? "%" : "") + " " + BossStatName(stat.StatType));
            }
            return parts.Count > 0 ? string.Join(", ", parts) : "no stats";
        }

        /// <summary>
        /// A missing UnitLevel gives 1. Otherwise the level is clamped to 1..100 and mapped onto
        /// 1..18 with integer division: level 50 gives 1 + 49 × 17 / 99 = 1 + 8 = 9, and level 100
        /// gives 18.
        /// </summary>
        private static int GetLeagueLevel(Entity entity, EntityManager entityManager)
        {
            if (!entityManager.HasComponent<UnitLevel>(entity))
                return 1;

            int unitLevel = entityManager.GetComponentData<UnitLevel>(entity).Level._Value;
            int clampedLevel = Math.Min(Math.Max(unitLevel, 1), 100);
            // League level: 1 + (level - 1) * 17 / 99  => 1-18 range
            return 1 + ((clampedLevel - 1) * 17) / 99;
        }

        // Use runtime player level so damage/heal can "grow" as player levels up.
        private static float ScaleByLeagueLevel(float minimum, float maximum, Entity entity, EntityManager entityManager)
        {
            // Linear from minimum at league level 1 to maximum at 18: 40..160 at level 9 is 40 +
            // 120 × 8 / 17 ≈ 96.5. A maximum below the minimum gives a value that shrinks with
            // level; the cooldowns use this, e.g. 20..8 seconds.
            int leagueLevel = GetLeagueLevel(entity, entityManager);
            return minimum + (maximum - minimum) * (leagueLevel - 1) / 17f;
        }

        /// <summary>
        /// Skips targets without Health or already dead. Each damage call is counted in
        /// PendingBonusDamageEvents for ConsumeBonusDamageEvent to claim. damageType defaults to
        /// physical.
        /// </summary>
        private static void DealBonusDamage(Entity player, Entity target, EntityManager entityManager, ServerGameManager serverGameManager, float amount, MainDamageType damageType = MainDamageType.Physical)
        {
            if (!entityManager.Exists(target) || !entityManager.HasComponent<Health>(target))
                return;
            Health health = entityManager.GetComponentData<Health>(target);
            if (health.IsDead || health.Value <= 0f)
                return;

            serverGameManager.DealDamage(player, target, default, amount, 0f, 1f, true, false, false, null, damageType);
            MarkBonusDamageEvent(player, target);
        }

        /// <summary>
        /// Writes Health directly, capped at max: 90 + 20 with max 100 gives 100. Only the
        /// component changes; no heal event is created here.
        /// </summary>
        private static void Heal(Entity entity, EntityManager entityManager, float amount)
        {
            if (!entityManager.Exists(entity) || !entityManager.HasComponent<Health>(entity))
                return;
            Health health = entityManager.GetComponentData<Health>(entity);
            health.Value = Math.Min(health.Value + amount, health.MaxHealth.Value);
            entityManager.SetComponentData(entity, health);
        }

        /// <summary>
        /// Creates the per-player map on first use and counts up per target.
        /// </summary>
        private static void MarkBonusDamageEvent(Entity player, Entity target)
        {
            if (!PendingBonusDamageEvents.TryGetValue(player, out Dictionary<Entity, int> byTarget))
            {
                byTarget = new Dictionary<Entity, int>();
                PendingBonusDamageEvents[player] = byTarget;
            }

            byTarget.TryGetValue(target, out int count);
            byTarget[target] = count + 1;
        }

        /// <summary>
        /// Takes one pending count: 2 becomes 1, and 1 removes the target and, once the map is
        /// empty, the player. Returns false when nothing is pending for that pair.
        /// </summary>
        internal static bool ConsumeBonusDamageEvent(Entity player, Entity target)
        {
            if (!PendingBonusDamageEvents.TryGetValue(player, out Dictionary<Entity, int> byTarget) || !byTarget.TryGetValue(target, out int count))
                return false;

            if (count > 1)
                byTarget[target] = count - 1;
            else
            {
                byTarget.Remove(target);
                if (byTarget.Count == 0) PendingBonusDamageEvents.Remove(player);
            }
            return true;
        }

        /// <summary>
        /// Bound in Load with a default of true; it is null before that.
        /// </summary>
        internal static ConfigEntry<bool> DebugLogging { get; private set; }

        /// <summary>
        /// Writes when the setting is null or true. Each call opens, appends to and closes a file
        /// next to the plugin assembly with shared read-write access. Any exception is swallowed,
        /// so a diagnostic cannot abort the command that wrote it.
        /// </summary>
        private static void Diagnostic(string message)
        {
            if (DebugLogging != null && !DebugLogging.Value) return;
            try
            {
                string folder = Path.GetDirectoryName(typeof(Plugin).Assembly.Location);
                using (var stream = new FileStream(Path.Combine(folder, "NocturneCraft-debug.log"), FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
                using (var writer = new StreamWriter(stream)) writer.WriteLine(DateTime.UtcNow.ToString("O") + " " + message);
            }
            catch { }
        }

        /// <summary>
        /// Flat Add entry with Modifier 1, used for item stats and some rune procs.
        /// </summary>
        private static ModifyUnitStatBuff_DOTS Stat(UnitStatType statType, float value)
            => new ModifyUnitStatBuff_DOTS
            {
                StatType = statType,
                ModificationType = ModificationType.Add,
                AttributeCapType = AttributeCapType.Uncapped,
                Value = value,
                Modifier = 1f,
                Id = ModificationId.NewId(0)
            };

        /// <summary>
        /// MultiplyAdd entry whose Value is a fraction: 0.12 reads as +12% in DescribeStatBuffer.
        /// </summary>
        private static ModifyUnitStatBuff_DOTS PercentStat(UnitStatType statType, float value)
            => new ModifyUnitStatBuff_DOTS
            {
                StatType = statType,
                ModificationType = ModificationType.MultiplyAdd,
                AttributeCapType = AttributeCapType.Uncapped,
                Value = value,
                Modifier = 1f,
                Id = ModificationId.NewId(0)
            };

        private static ModifyUnitStatBuff_DOTS AttackSpeed(float value)
            => PercentStat(UnitStatType.PrimaryAttackSpeed, value);

        /// <summary>
        /// The outputs are default or Entity.Null when false is returned, and each failure replies
        /// with the feature name. The character comes from the chat sender, so this fails while the
        /// sender has no live character entity.
        /// </summary>
        private static bool TryGetPlayerContext(ChatCommandContext ctx, string feature, out EntityManager entityManager, out Entity player, out ServerGameManager serverGameManager)
        {
            entityManager = default;
            player = Entity.Null;
            serverGameManager = default;

            World serverWorld = null;
            foreach (World world in World.All)
                if (world.Name == "Server" && world.IsCreated)
                {
                    serverWorld = world;
                    break;
                }
            if (serverWorld == null)
            {
                ctx.Reply(feature + " failed: the server world is not available.");
                return false;
            }

            entityManager = serverWorld.EntityManager;
            player = ctx.Event.SenderCharacterEntity;
            if (!entityManager.Exists(player))
            {
                ctx.Reply(feature + " failed: your character is not available.");
                return false;
            }

            ServerScriptMapper mapper = serverWorld.GetExistingSystemManaged<ServerScriptMapper>();
            if (mapper == null)
            {
                ctx.Reply(feature + " failed: the server buff system is not ready.");
                return false;
            }

            serverGameManager = mapper.GetServerGameManager();
            return true;
        }

        // ---------- LoL item catalog and player item slots ----------
        [Command("items", description: "Show League items: .items 1")]
        public void Items(ChatCommandContext ctx, int page)
        {
            // Items are sorted by Id on each call. The page count is a ceiling: 20 items at 8 per
            // page gives (20 + 7) / 8 = 3 pages, the last holding 4.
            LeagueItem[] orderedItems = ItemCatalog.Values.OrderBy(item => item.Id).ToArray();
            int totalPages = (orderedItems.Length + ItemMenuPageSize - 1) / ItemMenuPageSize;
            if (page < 1 || page > totalPages)
            {
                ctx.Reply($"Item page must be between 1 and {totalPages}.");
                return;
            }

            ctx.Reply($"LoL item catalog page {page}/{totalPages}. Use .item buy <id> (up to {ItemSlotLimit} items; no gold cost).");
            int firstIndex = (page - 1) * ItemMenuPageSize;
            int lastExclusive = Math.Min(firstIndex + ItemMenuPageSize, orderedItems.Length);
            for (int i = firstIndex; i < lastExclusive; i++)
            {
                LeagueItem item = orderedItems[i];
                ctx.Reply($"{item.Id}: {item.Name} - {FormatItemStats(item)} (LoL cost: {item.Cost})");
            }
        }

        [Command("item", description: "Buy or sell an item: .item buy 3031")]
        public void Item(ChatCommandContext ctx, string action, string itemKey)
        {
            LeagueItem item;
            // The item is resolved before the player context, so an unknown item is reported even
            // when the server world is not ready.
            if (!TryFindItem(itemKey, out item))
            {
                ctx.Reply("Unknown or unsupported item: " + itemKey + ". Use .items 1 to browse.");
                return;
            }

            EntityManager entityManager;
            Entity player;
            ServerGameManager serverGameManager;
            if (!TryGetPlayerContext(ctx, "Item", out entityManager, out player, out serverGameManager))
                return;

            string normalizedAction = action.ToLowerInvariant();
            List<int> selectedItems;
            // A list is created only for buy or add, so a sell with no list replies early.
            if (!PlayerItems.TryGetValue(player, out selectedItems))
            {
                if (normalizedAction != "buy" && normalizedAction != "add")
                {
                    ctx.Reply("You have no LoL items equipped.");
                    return;
                }
                selectedItems = new List<int>();
                PlayerItems[player] = selectedItems;
            }

            if (normalizedAction == "buy" || normalizedAction == "add")
            {
                // Duplicates are rejected first, then the five-slot limit is checked.
                if (selectedItems.Contains(item.Id))
                {
                    ctx.Reply(item.Name + " is already in your item slots.");
                    return;
                }
                if (selectedItems.Count >= ItemSlotLimit)
                {
                    ctx.Reply($"You already have {ItemSlotLimit} items. Sell one first with .item sell <id>.");
                    return;
                }
                // The id is added before applying because ApplyItemStats reads PlayerItems. On
                // failure it is rolled back, and an emptied list is removed.
                selectedItems.Add(item.Id);
                if (!ApplyItemStats(player, entityManager, serverGameManager))
                {
                    selectedItems.Remove(item.Id);
                    if (selectedItems.Count == 0) PlayerItems.Remove(player);
                    ctx.Reply("Item failed: V Rising could not apply the item stats.");
                    return;
                }
                ctx.Reply($"Bought {item.Name} ({selectedItems.Count}/{ItemSlotLimit}): {FormatItemStats(item)}. Its own buff is now active; your V Rising weapon is unchanged.");
            }
            else if (normalizedAction == "sell" || normalizedAction == "remove")
            {
                // On sell, the id is removed before the refresh and stays removed even when the
                // refresh fails.
                if (!selectedItems.Remove(item.Id))
                {
                    ctx.Reply(item.Name + " is not in your item slots.");
                    return;
                }
                if (!ApplyItemStats(player, entityManager, serverGameManager))
                {
                    ctx.Reply("Item removal failed: the remaining item stats could not be refreshed.");
                    return;
                }
                ctx.Reply($"Sold {item.Name}. Item slots: {selectedItems.Count}/{ItemSlotLimit}.");
            }
            else
            {
                ctx.Reply("Use .item buy <id> or .item sell <id>.");
            }
        }

        [Command("myitems", description: "Show your equipped LoL items")]
        public void MyItems(ChatCommandContext ctx)
        {
            Entity player;
            List<int> selectedItems;
            EntityManager entityManager;
            ServerGameManager serverGameManager;
            if (!TryGetPlayerContext(ctx, "Item", out entityManager, out player, out serverGameManager))
                return;

            if (!PlayerItems.TryGetValue(player, out selectedItems) || selectedItems.Count == 0)
            {
                ctx.Reply($"You have no LoL items equipped (0/{ItemSlotLimit}).");
                return;
            }

            ctx.Reply($"Your LoL items ({selectedItems.Count}/{ItemSlotLimit}):");
            foreach (int itemId in selectedItems)
            {
                // Selected ids come from the catalog, so the indexer lookup finds them.
                LeagueItem item = ItemCatalog[itemId];
                ctx.Reply($"{item.Id}: {item.Name} - {FormatItemStats(item)}");
            }
        }

        private static void LoadItemCatalog()
        {
            // Stats dictionaries are assigned by reference from the definitions. A duplicate id or
            // an empty catalog throws, which aborts Load before the boss catalog and commands are
            // set up.
            foreach (LeagueItemDefinition definition in LeagueItemCatalogData.Items)
            {
                LeagueItem item = new LeagueItem
                {
                    Id = definition.Id,
                    Name = definition.Name,
                    Cost = definition.Cost,
                    Stats = definition.Stats
                };
                if (ItemCatalog.ContainsKey(item.Id))
                    throw new InvalidOperationException($"Duplicate League item ID: {item.Id}");
                ItemCatalog.Add(item.Id, item);
            }
            if (ItemCatalog.Count == 0)
                throw new InvalidOperationException("The League item catalog is empty.");
            Logger.LogInfo("Loaded " + ItemCatalog.Count + " League item stat profiles from patch " + LeagueItemCatalogData.Patch + ".");
        }

        private static string NormalizeItemKey(string value)
        {
            // Keeps letters and digits only, lowercased, so 'Iron-Shield!' becomes 'ironshield'.
            var sb = new System.Text.StringBuilder();
            foreach (char c in value)
                if (char.IsLetterOrDigit(c))
                    sb.Append(char.ToLowerInvariant(c));
            return sb.ToString();
        }

        private static bool TryFindItem(string key, out LeagueItem item)
        {
            int itemId;
            // A numeric key is tried as an id first; a number not in the catalog still falls
            // through to the name comparison. Names match after normalization, taking the first
            // match in dictionary order.
            if (int.TryParse(key, out itemId) && ItemCatalog.TryGetValue(itemId, out item))
                return true;

            string normalized = NormalizeItemKey(key);
            foreach (LeagueItem candidate in ItemCatalog.Values)
            {
                if (NormalizeItemKey(candidate.Name) == normalized)
                {
                    item = candidate;
                    return true;
                }
            }
            item = null;
            return false;
        }

        private static List<ModifyUnitStatBuff_DOTS> BuildItemStats(IEnumerable<int> itemIds)
        {
            // One entry per recognized key per item, so the same stat from two items becomes two
            // separate entries rather than one summed entry. Unknown keys add nothing.
            var stats = new List<ModifyUnitStatBuff_DOTS>();
            foreach (int itemId in itemIds)
            {
                LeagueItem item = ItemCatalog[itemId];
                foreach (KeyValuePair<string, float> stat in item.Stats)
                {
                    switch (stat.Key)
                    {
                        case "FlatHPPoolMod": stats.Add(Stat(UnitStatType.MaxHealth, stat.Value)); break;
                        case "FlatPhysicalDamageMod": stats.Add(Stat(UnitStatType.PhysicalPower, stat.Value)); break;
                        case "FlatMagicDamageMod": stats.Add(Stat(UnitStatType.SpellPower, stat.Value)); break;
                        case "FlatArmorMod": stats.Add(Stat(UnitStatType.PhysicalResistance, stat.Value)); break;
                        case "FlatSpellBlockMod": stats.Add(Stat(UnitStatType.SpellResistance, stat.Value)); break;
                        case "PercentAttackSpeedMod": stats.Add(AttackSpeed(stat.Value)); break;
                        case "PercentMovementSpeedMod": stats.Add(PercentStat(UnitStatType.MovementSpeed, stat.Value)); break;
                        // League flat movement speed is converted against a 330 base to a multiply-added fraction.
                        case "FlatMovementSpeedMod": stats.Add(PercentStat(UnitStatType.MovementSpeed, stat.Value / 330f)); break;
                        // Crit chance and life steal are flat Add entries of the raw value.
                        case "FlatCritChanceMod": stats.Add(Stat(UnitStatType.PhysicalCriticalStrikeChance, stat.Value)); break;
                        case "PercentLifeStealMod": stats.Add(Stat(UnitStatType.PhysicalLifeLeech, stat.Value)); break;
                    }
                }
            }
            return stats;
        }

        // Equipped items are applied by spawning the catalog's own prefab buff entity with the
        // selected items' stat buffer, like boss kits and runes spawn their own carriers.
        // The player's character, live weapon, original ability slots and stats are never written.
        private static bool ApplyItemStats(Entity player, EntityManager entityManager, ServerGameManager serverGameManager)
        {
            // The buff is rebuilt from the whole current list rather than patched. A missing or
            // empty list removes the player entry and ends with no item buff.
            bool hasItems = PlayerItems.TryGetValue(player, out List<int> itemIds) && itemIds.Count > 0;
            if (!hasItems)
                PlayerItems.Remove(player);

            // While a respawn is queued, nothing is destroyed again. The tick reads the list at
            // spawn time, so later changes are picked up; an emptied list cancels the queue
            // instead.
            bool pendingSpawn = PendingItemBuffs.ContainsKey(player);
            if (pendingSpawn)
            {
                // A respawn is already waiting for the old item buff entity to disappear.
                if (!hasItems) PendingItemBuffs.Remove(player);
                return true;
            }

            bool destroyedExisting = DestroyTrackedItemBuffs(player, entityManager);
            // Sweep orphaned item buff entities (left behind after a server restart or a failed removal).
            destroyedExisting |= DestroyStaleItemBuffs(player, entityManager);
            if (!hasItems)
                return true;

            // After a destroy, the spawn is deferred until TickPendingItemBuffs no longer finds an
            // item buff through BuffUtility. Without an old buff, the spawn happens now. The
            // deferred path returns true before any new buff exists.
            if (destroyedExisting)
            {
                // The pending queue re-spawns once the old entity is gone (TickPendingItemBuffs),
                // so both sell and replace update without re-buying.
                PendingItemBuffs[player] = 0;
                Diagnostic($"items {player}: old buff destroyed, respawn queued for {itemIds.Count} item(s)");
                return true;
            }

            return TrySpawnItemBuff(player, entityManager, serverGameManager, itemIds);
        }

        private static bool TrySpawnItemBuff(Entity player, EntityManager entityManager, ServerGameManager serverGameManager, List<int> itemIds)
        {
            // On success the buff is configured and tracked; on failure nothing is tracked and the
            // caller decides about rollback.
            if (!serverGameManager.TryInstantiateBuffEntityImmediate(player, player, ItemBuffPrefab, out Entity buffEntity) || !entityManager.Exists(buffEntity))
            {
                Logger.LogError("League item buff failed to apply for player " + player + ".");
                return false;
            }
            ConfigureItemBuff(entityManager, buffEntity, itemIds);
            ActiveItemBuffs[player] = buffEntity;
            Diagnostic($"items {player}: 1 buff active holding {itemIds.Count} item(s)");
            return true;
        }

        // Respawns queued item buffs once the old buff entity is gone; gives up after
        // PendingItemBuffMaxFrames ticks if the old buff never disappears.
        internal static void TickPendingItemBuffs(string source)
        {
            // Cheap exit for the common empty case, before any world lookup.
            if (PendingItemBuffs.Count == 0)
                return;
            if (ItemTickSources.Add(source))
                Diagnostic("item refresh tick running from " + source);

            World serverWorld = null;
            foreach (World world in World.All)
                if (world.Name == "Server" && world.IsCreated)
                {
                    serverWorld = world;
                    break;
                }
            // Without the server world or its script mapper the queue waits for a later call, and
            // the tick counts are not advanced.
            ServerScriptMapper mapper = serverWorld?.GetExistingSystemManaged<ServerScriptMapper>();
            if (mapper == null)
                return;

            EntityManager entityManager = serverWorld.EntityManager;
            ServerGameManager serverGameManager = mapper.GetServerGameManager();
            // Iterates a copy of the keys because entries are removed or updated inside the loop.
            foreach (Entity player in new List<Entity>(PendingItemBuffs.Keys))
            {
                // Entries for characters that no longer exist or no longer have items are dropped.
                if (!entityManager.Exists(player) || !PlayerItems.TryGetValue(player, out List<int> itemIds) || itemIds.Count == 0)
                {
                    PendingItemBuffs.Remove(player);
                    continue;
                }

                // Counts one per call. At one call per frame and 60 frames per second, the 600
                // limit is about 10 seconds, after which the entry is dropped and an error logged.
                if (BuffUtility.TryGetBuff(entityManager, player, ItemBuffPrefab, out Entity _))
                {
                    int frames = PendingItemBuffs[player] + 1;
                    if (frames >= PendingItemBuffMaxFrames)
                    {
                        Logger.LogError("League item buff for player " + player + " was not refreshed: the old buff never went away.");
                        PendingItemBuffs.Remove(player);
                    }
                    else
                    {
                        PendingItemBuffs[player] = frames;
                    }
                    continue;
                }

                // The old prefab buff is gone now; spawn one carrying the current item set.
                PendingItemBuffs.Remove(player);
                // The queue entry is removed before spawning, so a failed spawn here is not
                // retried.
                TrySpawnItemBuff(player, entityManager, serverGameManager, itemIds);
            }
        }

        /// <summary>
        /// The dictionary entry is removed even when its entity is already gone; the result is true
        /// only for a real destroy.
        /// </summary>
        private static bool DestroyTrackedItemBuffs(Entity player, EntityManager entityManager)
        {
            if (!ActiveItemBuffs.TryGetValue(player, out Entity tracked))
                return false;
            ActiveItemBuffs.Remove(player);
            if (!entityManager.Exists(tracked))
                return false;
            DestroyUtility.Destroy(entityManager, tracked, DestroyDebugReason.TryRemoveBuff);
            return true;
        }

        /// <summary>
        /// Destroys every owned item buff the query finds, which can include the tracked one if it
        /// still appears there.
        /// </summary>
        private static bool DestroyStaleItemBuffs(Entity player, EntityManager entityManager)
        {
            bool destroyedAny = false;
            EntityQuery query = entityManager.CreateEntityQuery(
                new ComponentType[] { ComponentType.ReadOnly<PrefabGUID>(), ComponentType.ReadOnly<Buff>() });
            NativeArray<Entity> entities = query.ToEntityArray(Allocator.Temp);
            NativeArray<PrefabGUID> guids = query.ToComponentDataArray<PrefabGUID>(Allocator.Temp);
            try
            {
                for (int i = 0; i < entities.Length; i++)
                {
                    Entity entity = entities[i];
                    if (entityManager.HasComponent<Prefab>(entity) || !guids[i].Equals(ItemBuffPrefab))
                        continue;
                    if (!entityManager.HasComponent<EntityOwner>(entity) || entityManager.GetComponentData<EntityOwner>(entity).Owner != player)
                        continue;
                    DestroyUtility.Destroy(entityManager, entity, DestroyDebugReason.TryRemoveBuff);
                    destroyedAny = true;
                }
            }
            finally
            {
                entities.Dispose();
                guids.Dispose();
            }
            return destroyedAny;
        }

        /// <summary>
        /// Shared setup for every spawned item buff: stats rebuilt from the ids, age reset, and a
        /// lifetime of -1 with no end action.
        /// </summary>
        private static void ConfigureItemBuff(EntityManager entityManager, Entity buffEntity, List<int> itemIds)
        {
            if (entityManager.HasComponent<FreeCastBuff>(buffEntity))
                entityManager.RemoveComponent<FreeCastBuff>(buffEntity);

            DynamicBuffer<ModifyUnitStatBuff_DOTS> statBuffer = entityManager.HasBuffer<ModifyUnitStatBuff_DOTS>(buffEntity)
                ? entityManager.GetBuffer<ModifyUnitStatBuff_DOTS>(buffEntity)
                : entityManager.AddBuffer<ModifyUnitStatBuff_DOTS>(buffEntity);
            statBuffer.Clear();
            foreach (ModifyUnitStatBuff_DOTS stat in BuildItemStats(itemIds))
                statBuffer.Add(stat);

            if (entityManager.HasComponent<Age>(buffEntity))
                entityManager.SetComponentData(buffEntity, new Age { Value = 0f });
            else
                entityManager.AddComponentData(buffEntity, new Age { Value = 0f });

            if (entityManager.HasComponent<LifeTime>(buffEntity))
            {
                LifeTime lifeTime = entityManager.GetComponentData<LifeTime>(buffEntity);
                lifeTime.Duration = -1f;
                lifeTime.EndAction = LifeTimeEndAction.None;
                entityManager.SetComponentData(buffEntity, lifeTime);
            }
            else
            {
                entityManager.AddComponentData(buffEntity, new LifeTime { Duration = -1f, EndAction = LifeTimeEndAction.None });
            }

            if (entityManager.HasComponent<BuffCategory>(buffEntity))
            {
                BuffCategory category = entityManager.GetComponentData<BuffCategory>(buffEntity);
                category.Groups |= BuffCategoryFlag.PersistsThroughDeath;
                entityManager.SetComponentData(buffEntity, category);
            }
        }

        /// <summary>
        /// Flat values print rounded to whole numbers, and fractions print as percents with one
        /// decimal: 0.35 attack speed prints +35%, and FlatMovementSpeedMod 33 prints 33 / 330 ×
        /// 100 = +10%. Unknown keys are omitted, so an item with only unknown keys prints an empty
        /// string.
        /// </summary>
        internal static string FormatItemStats(LeagueItem item)
        {
            var parts = new List<string>();
            foreach (KeyValuePair<string, float> stat in item.Stats)
            {
                switch (stat.Key)
                {
                    case "FlatHPPoolMod": parts.Add($"+{stat.Value:0} HP"); break;
                    case "FlatPhysicalDamageMod": parts.Add($"+{stat.Value:0} physical power"); break;
                    case "FlatMagicDamageMod": parts.Add($"+{stat.Value:0} spell power"); break;
                    case "FlatArmorMod": parts.Add($"+{stat.Value:0} physical resistance"); break;
                    case "FlatSpellBlockMod": parts.Add($"+{stat.Value:0} spell resistance"); break;
                    case "PercentAttackSpeedMod": parts.Add($"+{stat.Value * 100f:0.#}% attack speed"); break;
                    case "PercentMovementSpeedMod": parts.Add($"+{stat.Value * 100f:0.#}% movement speed"); break;
                    // League flat movement speed is converted against a 330 base to a multiply-added fraction.
                    case "FlatMovementSpeedMod": parts.Add($"+{stat.Value / 330f * 100f:0.#}% movement speed"); break;
                    case "FlatCritChanceMod": parts.Add($"+{stat.Value * 100f:0.#}% physical critical chance"); break;
                    case "PercentLifeStealMod": parts.Add($"+{stat.Value * 100f:0.#}% physical life leech"); break;
                }
            }
            return string.Join(", ", parts);
        }

        // Removes buff carriers from the old untracked rune and uniquely-named Dusk Reaver Blade
        // implementations. Their buffers also contained Script_Buff_Shapeshift_DataShared; we remove
        // only those stale components, not ability slot buffers vanilla uses for normal transforms.
        // The exact signatures written by the removed implementations are used to find them.
        internal static void CleanupLegacyChampionBuffs(EntityManager entityManager)
        {
            // Runs at most once per process.
            if (_legacyChampionCleanupComplete)
                return;

            EntityQuery query = entityManager.CreateEntityQuery(new ComponentType[]
            {
                ComponentType.ReadOnly<PrefabGUID>(),
                ComponentType.ReadOnly<Buff>()
            });

            NativeArray<Entity> entities = query.ToEntityArray(Allocator.Temp);
            NativeArray<PrefabGUID> guids = query.ToComponentDataArray<PrefabGUID>(Allocator.Temp);
            bool destroyedAny = false;
            try
            {
                for (int i = 0; i < entities.Length; i++)
                {
                    Entity entity = entities[i];
                    if (entityManager.HasComponent<Prefab>(entity)) continue;

                    PrefabGUID guid = guids[i];
                    // Two kinds match: any live instance of the legacy form prefab, and
                    // rune-prefab buffs whose stats carry the three values IsLegacyDuskReaverStats
                    // checks. Both kinds are destroyed, but only the form kind has components
                    // stripped first and sets destroyedAny, so a run that removes only rune buffs
                    // logs just the completion line.
                    bool legacyChampionForm = guid.Equals(LegacyDuskReaverFormPrefab);
                    bool legacyRune = guid.Equals(RuneBuffPrefab) && IsLegacyDuskReaverStats(entityManager, entity);
                    if (!legacyChampionForm && !legacyRune)
                        continue;

                    if (legacyChampionForm)
                    {
                        if (entityManager.HasBuffer<ReplaceAbilityOnSlotBuff>(entity))
                            entityManager.RemoveComponent<ReplaceAbilityOnSlotBuff>(entity);
                        if (entityManager.HasComponent<ReplaceAbilityOnSlotData>(entity))
                            entityManager.RemoveComponent<ReplaceAbilityOnSlotData>(entity);
                        if (entityManager.HasComponent<Script_Buff_Shapeshift_DataShared>(entity))
                            entityManager.RemoveComponent<Script_Buff_Shapeshift_DataShared>(entity);
                        destroyedAny = true;
                    }

                    DestroyUtility.Destroy(entityManager, entity, DestroyDebugReason.TryRemoveBuff);
                }
            }
            finally
            {
                entities.Dispose();
                guids.Dispose();
            }

            _legacyChampionCleanupComplete = true;
            if (destroyedAny)
                Logger.LogInfo("Legacy champion form buffs were removed.");
            Logger.LogInfo("Legacy champion state cleanup completed.");
        }

        private static bool IsLegacyDuskReaverStats(EntityManager entityManager, Entity buffEntity)
        {
            // True when the buffer contains PhysicalPower 3, SpellPower 5 and PrimaryAttackSpeed 1
            // anywhere, whatever else it holds and whatever the modification type. A spellbook
            // proc writes a single flat 3 power entry, so it does not match.
            if (!entityManager.HasBuffer<ModifyUnitStatBuff_DOTS>(buffEntity))
                return false;

            DynamicBuffer<ModifyUnitStatBuff_DOTS> stats = entityManager.GetBuffer<ModifyUnitStatBuff_DOTS>(buffEntity);
            bool physicalPower = false;
            bool spellPower = false;
            bool attackSpeed = false;
            foreach (ModifyUnitStatBuff_DOTS stat in stats)
            {
                physicalPower |= stat.StatType == UnitStatType.PhysicalPower && Math.Abs(stat.Value - 3f) < 0.0001f;
                spellPower |= stat.StatType == UnitStatType.SpellPower && Math.Abs(stat.Value - 5f) < 0.0001f;
                attackSpeed |= stat.StatType == UnitStatType.PrimaryAttackSpeed && Math.Abs(stat.Value - 1f) < 0.0001f;
            }
            return physicalPower && spellPower && attackSpeed;
        }

        // ---------- Menu: numbered category navigation for players ----------
        [Command("menu", description: "Open the Nocturne menu: .menu")]
        public void Menu(ChatCommandContext ctx, string category = null, string choice = null, string option = null)
        {
            // No category shows the main menu, and so does a number outside 1 to 5; a non-number
            // replies with an error.
            if (category == null)
            {
                ReplyMainMenu(ctx);
                return;
            }

            int n;
            if (!int.TryParse(category, out n))
            {
                ctx.Reply("Choose a number from 1 to 5. Use .menu to see the list.");
                return;
            }

            switch (n)
            {
                case 1:
                    MenuChampions(ctx, choice, option);
                    break;
                case 2:
                    MenuRunes(ctx, choice, option);
                    break;
                case 3:
                    MenuItems(ctx, choice, option);
                    break;
                case 4:
                    MenuOwnedItems(ctx, choice);
                    break;
                case 5:
                    ShowBuffStatus(ctx);
                    break;
                default:
                    ReplyMainMenu(ctx);
                    break;
            }
        }

        /// <summary>
        /// The numbers listed here match the switch in Menu.
        /// </summary>
        private static void ReplyMainMenu(ChatCommandContext ctx)
        {
            ctx.Reply("Nocturne menu:");
            ctx.Reply("1 - Champions (boss abilities + stats)");
            ctx.Reply("2 - Runes (League keystones)");
            ctx.Reply("3 - Items (League item stats)");
            ctx.Reply("4 - Your items (sell)");
            ctx.Reply("5 - Status (what is active right now)");
            ctx.Reply("Open a category with .menu <number>, for example .menu 1.");
        }

        private void MenuChampions(ChatCommandContext ctx, string choice, string option)
        {
            // Kits are sorted by key with ordinal comparison, so the numbers are stable between
            // calls: bloodqueen is 1, carver 2, dracula 3, and voidking 14 among the current 14
            // keys.
            BossKit[] kits = BossCatalog.Values.OrderBy(kit => kit.Key, StringComparer.Ordinal).ToArray();
            if (choice == null)
            {
                EntityManager entityManager;
                Entity player;
                ServerGameManager serverGameManager;
                if (!TryGetPlayerContext(ctx, "Champions", out entityManager, out player, out serverGameManager))
                    return;
                string activeKey;
                // The marker uses tracked keys only, so a kit recognized only by a scan is not
                // starred.
                ActiveBossKitKeys.TryGetValue(player, out activeKey);

                ctx.Reply("Champions:");
                for (int i = 0; i < kits.Length; i++)
                {
                    string marker = kits[i].Key == activeKey ? "* " : string.Empty;
                    ctx.Reply((i + 1) + ": " + marker + kits[i].Name + " - " + DescribeBossStats(kits[i]));
                }
                ctx.Reply("Pick one with .menu 1 <number>, for example .menu 1 1.");
                return;
            }

            int picked;
            if (!int.TryParse(choice, out picked) || picked < 1 || picked > kits.Length)
            {
                ctx.Reply("Champion number must be between 1 and " + kits.Length + ". Use .menu 1 to see the list.");
                return;
            }

            BossKit kit = kits[picked - 1];
            if (option == null)
            {
                ctx.Reply(kit.Name + " - " + kit.Description);
                ctx.Reply("1 - abilities + stats (" + DescribeBossStats(kit) + ")");
                ctx.Reply("2 - stats only (your own abilities stay)");
                ctx.Reply("3 - abilities only (no stats)");
                ctx.Reply("0 - remove the champion");
                ctx.Reply("Choose with .menu 1 " + picked + " <option>.");
                return;
            }

            EntityManager entityManager2;
            Entity player2;
            ServerGameManager serverGameManager2;
            if (!TryGetPlayerContext(ctx, "Champion", out entityManager2, out player2, out serverGameManager2))
                return;

            // Option 0 removes whatever kit is active, not necessarily the one picked.
            if (option == "0")
            {
                ctx.Reply(RemoveBossAbilityKit(player2, entityManager2, serverGameManager2) ? kit.Name + " removed. Runes and items are untouched." : "No champion was active.");
                return;
            }
            string mode;
            // Options 1 to 3 map to all, stats and skills, matching the list printed above.
            switch (option)
            {
                case "1": mode = BossModeAll; break;
                case "2": mode = BossModeStats; break;
                case "3": mode = BossModeSkills; break;
                default:
                    ctx.Reply("Option must be 0, 1, 2 or 3.");
                    return;
            }
            ctx.Reply(ApplyBossAbilityKit(player2, entityManager2, serverGameManager2, kit, mode) ? kit.Name + " applied (" + DescribeBossMode(mode) + ")." : kit.Name + " could not be applied. Check the server log.");
        }

        private void MenuRunes(ChatCommandContext ctx, string choice, string option)
        {
            // Trees are numbered in order of first appearance in RuneCatalog: precision 1,
            // domination 2, sorcery 3, resolve 4, inspiration 5.
            var trees = new List<string>();
            foreach (RuneDefinition definition in RuneCatalog)
                if (!trees.Contains(definition.Tree)) trees.Add(definition.Tree);

            if (choice == null)
            {
                ctx.Reply("Rune trees:");
                for (int i = 0; i < trees.Count; i++)
                {
                    var names = new List<string>();
                    foreach (RuneDefinition definition in RuneCatalog)
                        if (definition.Tree == trees[i]) names.Add(definition.Name);
                    ctx.Reply((i + 1) + ": " + MenuTitle(trees[i]) + " - " + string.Join(", ", names));
                }
                ctx.Reply("Open a tree with .menu 2 <number>.");
                return;
            }

            int treeIndex;
            if (!int.TryParse(choice, out treeIndex) || treeIndex < 1 || treeIndex > trees.Count)
            {
                ctx.Reply("Tree number must be between 1 and " + trees.Count + ". Use .menu 2 to see the list.");
                return;
            }
            string tree = trees[treeIndex - 1];
            RuneDefinition[] runes = RuneCatalog.Where(definition => definition.Tree == tree).ToArray();

            if (option == null)
            {
                EntityManager entityManager;
                Entity player;
                ServerGameManager serverGameManager;
                if (!TryGetPlayerContext(ctx, "Runes", out entityManager, out player, out serverGameManager))
                    return;
                string activeKey;
                SelectedRunes.TryGetValue(player, out activeKey);

                ctx.Reply(MenuTitle(tree) + " keystones:");
                for (int i = 0; i < runes.Length; i++)
                {
                    string marker = runes[i].Key == activeKey ? "* " : string.Empty;
                    ctx.Reply((i + 1) + ": " + marker + runes[i].Name + " - " + runes[i].Trigger);
                }
                ctx.Reply("Select with .menu 2 " + treeIndex + " <number>.");
                return;
            }

            int pickedRune;
            if (!int.TryParse(option, out pickedRune) || pickedRune < 1 || pickedRune > runes.Length)
            {
                ctx.Reply("Keystone number must be between 1 and " + runes.Length + ".");
                return;
            }
            RuneDefinition rune = runes[pickedRune - 1];
            // Same path as .rune, so selecting from the menu clears the previous rune the same
            // way.
            SelectCombatRune(ctx, rune.Key, rune.Name, rune.Trigger);
        }

        private void MenuItems(ChatCommandContext ctx, string choice, string option)
        {
            LeagueItem[] ordered = ItemCatalog.Values.OrderBy(item => item.Id).ToArray();
            int totalPages = (ordered.Length + ItemMenuPageSize - 1) / ItemMenuPageSize;

            // The page defaults to 1 when choice is omitted.
            int page = 1;
            if (choice != null && (!int.TryParse(choice, out page) || page < 1 || page > totalPages))
            {
                ctx.Reply("Page must be between 1 and " + totalPages + ".");
                return;
            }

            if (option != null)
            {
                int slot;
                if (!int.TryParse(option, out slot) || slot < 1 || slot > ItemMenuPageSize)
                {
                    ctx.Reply("Item number must be between 1 and " + ItemMenuPageSize + ".");
                    return;
                }
                // option is a 1-based position on the page: page 2, option 3 is index (2 - 1) × 8
                // + 3 - 1 = 10 in id order. Buying goes through Item with the id as text, so every
                // check of .item buy applies.
                int index = (page - 1) * ItemMenuPageSize + slot - 1;
                if (index >= ordered.Length)
                {
                    ctx.Reply("That slot is empty on this page.");
                    return;
                }
                Item(ctx, "buy", ordered[index].Id.ToString());
                return;
            }

            EntityManager entityManager;
            Entity player;
            ServerGameManager serverGameManager;
            if (!TryGetPlayerContext(ctx, "Items", out entityManager, out player, out serverGameManager))
                return;
            PlayerItems.TryGetValue(player, out List<int> owned);
            owned = owned ?? new List<int>();

            ctx.Reply("Items page " + page + "/" + totalPages + " (owned " + owned.Count + "/" + ItemSlotLimit + "):");
            int firstIndex = (page - 1) * ItemMenuPageSize;
            int lastExclusive = Math.Min(firstIndex + ItemMenuPageSize, ordered.Length);
            for (int i = firstIndex; i < lastExclusive; i++)
            {
                string marker = owned.Contains(ordered[i].Id) ? "* " : string.Empty;
                ctx.Reply((i - firstIndex + 1) + ": " + marker + ordered[i].Name + " - " + FormatItemStats(ordered[i]));
            }
            ctx.Reply("Buy with .menu 3 " + page + " <number>. Other pages: .menu 3 <page>.");
        }

        private void MenuOwnedItems(ChatCommandContext ctx, string choice)
        {
            Entity player;
            List<int> owned;
            EntityManager entityManager;
            ServerGameManager serverGameManager;
            if (!TryGetPlayerContext(ctx, "Your items", out entityManager, out player, out serverGameManager))
                return;

            if (!PlayerItems.TryGetValue(player, out owned) || owned.Count == 0)
            {
                ctx.Reply("You have no items (" + ItemSlotLimit + " slots). Add some with .menu 3.");
                return;
            }

            if (choice == null)
            {
                ctx.Reply("Your items (" + owned.Count + "/" + ItemSlotLimit + "):");
                for (int i = 0; i < owned.Count; i++)
                {
                    LeagueItem item = ItemCatalog[owned[i]];
                    ctx.Reply((i + 1) + ": " + item.Name + " - " + FormatItemStats(item));
                }
                ctx.Reply("Sell with .menu 4 <number>.");
                return;
            }

            int pickedItem;
            if (!int.TryParse(choice, out pickedItem) || pickedItem < 1 || pickedItem > owned.Count)
            {
                ctx.Reply("Item number must be between 1 and " + owned.Count + ".");
                return;
            }
            // Sells by position in purchase order, through the same Item path.
            Item(ctx, "sell", owned[pickedItem - 1].ToString());
        }

        internal static string MenuTitle(string value)
        {
            // 'precision' becomes 'Precision'; null or empty is returned unchanged.
            return string.IsNullOrEmpty(value) ? value : char.ToUpperInvariant(value[0]) + value.Substring(1);
        }

        // ---------- Nocturne: the slow realm-level progression past Dracula ----------
        [Command("nocturne", description: "Post-Dracula path: .nocturne | .nocturne summon voidking | .nocturne admin 2")]
        public void Nocturne(ChatCommandContext ctx, string action = null, string arg = null)
        {
            EntityManager entityManager;
            Entity player;
            ServerGameManager serverGameManager;
            if (!TryGetPlayerContext(ctx, "Nocturne", out entityManager, out player, out serverGameManager))
                return;

            // steamId is the platform id, or 0 when the user entity has no User component;
            // RefreshNocturneProgress returns 0 for it.
            Entity userEntity = ctx.Event.SenderUserEntity;
            ulong steamId = GetSteamId(entityManager, userEntity);

            // 'status' is compared as given, while the switch below lowercases the action.
            if (string.IsNullOrEmpty(action) || action == "status")
            {
                ReplyNocturneStatus(ctx, entityManager, player, userEntity, steamId);
                return;
            }

            switch (action.ToLowerInvariant())
            {
                case "summon":
                case "spawn":
                    HandleNocturneSummon(ctx, entityManager, player, userEntity, serverGameManager, arg, steamId);
                    break;
                case "admin":
                    HandleNocturneAdmin(ctx, entityManager, userEntity, arg, steamId);
                    break;
                default:
                    ctx.Reply("Use .nocturne for progress, .nocturne summon <voidking|bloodqueen|mordekaiser|viego|nocturne>, or .nocturne admin <0-6>.");
                    break;
            }
        }

        private void ReplyNocturneStatus(ChatCommandContext ctx, EntityManager entityManager, Entity player, Entity userEntity, ulong steamId)
        {
            // Refreshing first lets a Dracula unlock grant tier 1 before the progress text is
            // built.
            int tier = RefreshNocturneProgress(entityManager, player, userEntity, steamId);
            ctx.Reply(DescribeNocturneProgress(steamId));
            ctx.Reply("Summon a challenger with .nocturne summon <name>. Equip unlocked kits with .boss <name>. Kits: voidking, bloodqueen, mordekaiser, viego, nocturne.");
            if (tier >= 1)
                ctx.Reply("The altar takes Dracula's blood as proof; the rest is up to you. Difficulty is tuned for a group of 5.");
        }

        private void HandleNocturneSummon(ChatCommandContext ctx, EntityManager entityManager, Entity player, Entity userEntity, ServerGameManager serverGameManager, string key, ulong steamId)
        {
            // The usage line lists keys in tier order.
            if (string.IsNullOrEmpty(key))
            {
                ctx.Reply("Summon who? Use: " + string.Join(", ", NocturneTiers.ConvertAll(t => t.Key).ToArray()) + " — or a number 1-5.");
                return;
            }

            NocturneTier tier;
            if (!TryGetNocturneTier(key, out tier))
            {
                ctx.Reply("Unknown challenger: " + key + ". Use voidking, bloodqueen, mordekaiser, viego or nocturne.");
                return;
            }

            // A tier can be summoned once progress reaches its Order: a tier-1 player can summon
            // only voidking, and a tier-3 player voidking, bloodqueen or mordekaiser.
            int reached = RefreshNocturneProgress(entityManager, player, userEntity, steamId);
            if (reached < tier.Order)
            {
                ctx.Reply(tier.Name + " (lvl " + tier.Level + ") is still sealed. " + DescribeNocturneProgress(steamId));
                return;
            }

            string error;
            if (!TryBeginSummon(entityManager, player, userEntity, serverGameManager, tier, steamId, out error))
            {
                ctx.Reply(error);
                return;
            }

            ctx.Reply(tier.Name + " (lvl " + tier.Level + ") answers the altar, boosted for a 5-player fight. Slay it to deepen the path.");
        }

        private void HandleNocturneAdmin(ChatCommandContext ctx, EntityManager entityManager, Entity userEntity, string arg, ulong steamId)
        {
            // Admins only; the tier is set for the calling player's own platform id.
            if (userEntity == Entity.Null || !entityManager.Exists(userEntity) || !entityManager.HasComponent<User>(userEntity) || !entityManager.GetComponentData<User>(userEntity).IsAdmin)
            {
                ctx.Reply("Admin only.");
                return;
            }

            int tier;
            if (!int.TryParse(arg, out tier) || tier < 0 || tier > 6)
            {
                ctx.Reply("Use .nocturne admin <0-6> where 1 = Dracula killed, 6 = path complete.");
                return;
            }

            SetNocturneTier(steamId, tier);
            ctx.Reply("Nocturne progress set to " + tier + ". " + DescribeNocturneProgress(steamId));
        }

        private static string NocturneProgressPath
        {
            // Stored in a NocturneCraft subfolder of the BepInEx config folder.
            get { return Path.Combine(Paths.ConfigPath, "NocturneCraft", "nocturne_progression.txt"); }
        }

        private static void LoadNocturneCatalog()
        {
            // Each tier adds a boss kit under the same key, with the tier order appended to its
            // description, and then sets its stats; orders 1 to 5 are added in that sequence.
            AddNocturneTier(1, "voidking", "The Void King", 93, "voidking", 591725925, "Void Step, Spectral Beam, Spectral Blast, Orb Barrage, Rings of Terror, Spectral Hell",
                new[] { 797450963, 2099754785, 1173842428, 1990869093, -616120746, 1185642044 });
            SetBossStats("voidking", PercentStat(UnitStatType.SpellPower, 0.15f), PercentStat(UnitStatType.MaxHealth, 0.12f), PercentStat(UnitStatType.SpellCooldownRecoveryRate, 0.12f));
            AddNocturneTier(2, "bloodqueen", "The Blood Queen", 95, "bloodqueen", -484556888, "Down Swing, Blood Bolt Swarm, Blood Shower, Ring of Blood, Frost Nova, Ice Breaker",
                new[] { -459642635, -1940289109, -1765846328, -7407393, 1624827356, -743963442 });
            SetBossStats("bloodqueen", PercentStat(UnitStatType.SpellPower, 0.18f), PercentStat(UnitStatType.PhysicalPower, 0.12f), PercentStat(UnitStatType.MaxHealth, 0.15f), PercentStat(UnitStatType.SpellCooldownRecoveryRate, 0.10f));
            AddNocturneTier(3, "mordekaiser", "Mordekaiser, the Iron Revenant", 96, "mordekaiser", 326378955, "Lance Swing, Spin Attack, Icicle Field, Lance Charge, Chaos Charge, Rage of Chaos",
                new[] { 613355091, -985136954, 1964067196, 526997488, 840159262, 69086718 });
            SetBossStats("mordekaiser", PercentStat(UnitStatType.PhysicalPower, 0.20f), PercentStat(UnitStatType.MaxHealth, 0.20f), PercentStat(UnitStatType.PhysicalResistance, 0.15f), PercentStat(UnitStatType.SpellResistance, 0.15f));
            AddNocturneTier(4, "viego", "Viego, the Ruined King", 98, "viego", -1383529374, "Blade Combo, Cutting Wind, Shadow Dance, Slicing Dash, Sword Throw, Quick Teleport",
                new[] { 139802405, -315621824, 168833229, -407341422, 532210332, 797450963 });
            SetBossStats("viego", PercentStat(UnitStatType.PhysicalPower, 0.24f), PercentStat(UnitStatType.PrimaryAttackSpeed, 0.15f), PercentStat(UnitStatType.MaxHealth, 0.18f), PercentStat(UnitStatType.MovementSpeed, 0.08f));
            AddNocturneTier(5, "nocturne", "Nocturne, the Eternal Nightmare", 100, "nocturne", -327335305, "Quick Teleport, Blood Bolt Swarm, Rings of Terror, Spectral Hell, Holy Spinners, Summon Angel",
                new[] { 797450963, -1940289109, -616120746, 1185642044, -1852467646, 1825130923 });
            SetBossStats("nocturne", PercentStat(UnitStatType.SpellPower, 0.28f), PercentStat(UnitStatType.PhysicalPower, 0.20f), PercentStat(UnitStatType.MaxHealth, 0.25f), PercentStat(UnitStatType.SpellCooldownRecoveryRate, 0.18f), PercentStat(UnitStatType.PhysicalResistance, 0.10f), PercentStat(UnitStatType.SpellResistance, 0.10f));
            Logger.LogInfo("Loaded " + NocturneTiers.Count + " Nocturne tiers.");
        }

        private static void AddNocturneTier(int order, string key, string name, int level, string kitKey, int summonPrefab, string kitDescription, params int[] slotGuids)
        {
            // Kit and tier are registered together, so a tier always has a catalog kit under
            // KitKey.
            AddBossKit(kitKey, name, kitDescription + string.Format(" (Nocturne tier {0})", order), slotGuids);
            NocturneTier tier = new NocturneTier
            {
                Order = order,
                Key = key,
                Name = name,
                Level = level,
                KitKey = kitKey,
                SummonPrefab = new PrefabGUID(summonPrefab)
            };
            NocturneTiers.Add(tier);
            TierByKey[key] = tier;
        }

        private static void EnsureNocturneProgressLoaded()
        {
            if (_nocturneProgressLoaded) return;
            _nocturneProgressLoaded = true;

            try
            {
                string path = NocturneProgressPath;
                if (!File.Exists(path))
                    return;

                // Each line is 'platform id = tier'. Lines without '=', starting with '=', or with
                // unparsable numbers are skipped, and a later line for the same id overwrites an
                // earlier one.
                foreach (string line in File.ReadAllLines(path))
                {
                    string trimmed = line.Trim();
                    int equals = trimmed.IndexOf('=');
                    if (equals <= 0) continue;

                    ulong steamId;
                    if (!ulong.TryParse(trimmed.Substring(0, equals), out steamId))
                        continue;
                    int tier;
                    if (int.TryParse(trimmed.Substring(equals + 1), out tier))
                        NocturneProgress[steamId] = tier;
                }

                Logger.LogInfo("Loaded Nocturne progression for " + NocturneProgress.Count + " players.");
            }
            catch (Exception ex)
            {
                // A read error keeps whatever was parsed before it and is only logged.
                Logger.LogError("Nocturne progression could not be loaded: " + ex.Message);
            }
        }

        private static void SaveNocturneProgress()
        {
            try
            {
                // The whole file is rewritten from the dictionary on every change, in dictionary
                // order.
                string path = NocturneProgressPath;
                Directory.CreateDirectory(Path.GetDirectoryName(path));

                var sb = new System.Text.StringBuilder();
                foreach (KeyValuePair<ulong, int> entry in NocturneProgress)
                    sb.Append(entry.Key).Append('=').Append(entry.Value).Append('\n');
                File.WriteAllText(path, sb.ToString());
            }
            catch (Exception ex)
            {
                Logger.LogError("Nocturne progression could not be saved: " + ex.Message);
            }
        }

        /// <summary>
        /// Players without an entry are at tier 0.
        /// </summary>
        internal static int GetNocturneTier(ulong steamId)
        {
            EnsureNocturneProgressLoaded();
            int tier;
            return NocturneProgress.TryGetValue(steamId, out tier) ? tier : 0;
        }

        internal static void SetNocturneTier(ulong steamId, int tier)
        {
            EnsureNocturneProgressLoaded();
            // Written to disk immediately.
            NocturneProgress[steamId] = tier;
            SaveNocturneProgress();
        }

        internal static ulong GetSteamId(EntityManager entityManager, Entity userEntity)
        {
            if (userEntity == Entity.Null || !entityManager.Exists(userEntity) || !entityManager.HasComponent<User>(userEntity))
                return 0;
            return entityManager.GetComponentData<User>(userEntity).PlatformId;
        }

        private static bool HasDraculaUnlock(EntityManager entityManager, Entity player, Entity userEntity)
        {
            // The Dracula unlock counts whether it is on the character or on the user entity.
            if (HasUnlockedVBlood(entityManager, player) || (userEntity != Entity.Null && HasUnlockedVBlood(entityManager, userEntity)))
                return true;
            return false;
        }

        private static bool HasUnlockedVBlood(EntityManager entityManager, Entity entity)
        {
            if (entity == Entity.Null || !entityManager.Exists(entity) || !entityManager.HasBuffer<UnlockedVBlood>(entity))
                return false;
            DynamicBuffer<UnlockedVBlood> unlocked = entityManager.GetBuffer<UnlockedVBlood>(entity);
            for (int i = 0; i < unlocked.Length; i++)
                if (unlocked[i].VBlood.Equals(DraculaVBloodPrefab))
                    return true;
            return false;
        }

        // Tier 1 is granted by the Dracula V Blood unlock; higher tiers come from summoned bosses.
        // Returns the player's current tier.
        internal static int RefreshNocturneProgress(EntityManager entityManager, Entity player, Entity userEntity, ulong steamId)
        {
            // Platform id 0 gets no progress and nothing is saved for it. Only the step from 0 to
            // 1 is made here; higher tiers come from TickNocturneSummons, and progress is only
            // lowered by the admin command.
            if (steamId == 0) return 0;
            int tier = GetNocturneTier(steamId);
            if (tier < 1 && HasDraculaUnlock(entityManager, player, userEntity))
            {
                tier = 1;
                SetNocturneTier(steamId, tier);
                Logger.LogInfo("Nocturne path unlocked for " + steamId + " (Dracula kill detected).");
            }
            return tier;
        }

        internal static bool IsNocturneKitLocked(BossKit kit, ulong steamId, out NocturneTier tier)
        {
            EnsureNocturneProgressLoaded();
            // Kits that are not tiers are never locked; a tier kit is locked while stored progress
            // is below its Order.
            if (TierByKey.TryGetValue(kit.Key, out tier))
                return GetNocturneTier(steamId) < tier.Order;
            tier = null;
            return false;
        }

        internal static bool TryGetNocturneTier(string key, out NocturneTier tier)
        {
            EnsureNocturneProgressLoaded();
            // Keys are lowercased first; a number from 1 to 5 then selects a tier by Order.
            if (TierByKey.TryGetValue((key ?? string.Empty).ToLowerInvariant(), out tier))
                return true;

            int index;
            if (int.TryParse(key, out index))
                foreach (NocturneTier candidate in NocturneTiers)
                    if (candidate.Order == index)
                    {
                        tier = candidate;
                        return true;
                    }
            tier = null;
            return false;
        }

        internal static string DescribeNocturneProgress(ulong steamId)
        {
            int tier = GetNocturneTier(steamId);
            if (tier < 1)
                return "Kill Dracula, the Immortal King to open the Nocturne path.";

            var parts = new System.Text.StringBuilder("Nocturne path progress: ");
            foreach (NocturneTier candidate in NocturneTiers)
            {
                // At tier 3, voidking and bloodqueen print as done, mordekaiser as next and the
                // last two as locked; at 6 all five print as done.
                if (tier >= candidate.Order + 1 || (tier == 6 && candidate.Order == 5))
                    parts.Append("[x] " + candidate.Name + " lvl " + candidate.Level + "  ");
                else if (tier >= candidate.Order)
                    parts.Append("[>] " + candidate.Name + " lvl " + candidate.Level + " (next)  ");
                else
                    parts.Append("[ ] " + candidate.Name + " lvl " + candidate.Level + "  ");
            }

            if (tier >= 6)
                parts.Append(" The Eternal Nightmare is defeated. The night is yours.");

            return parts.ToString();
        }

        internal static bool TryBeginSummon(EntityManager entityManager, Entity player, Entity userEntity, ServerGameManager serverGameManager, NocturneTier tier, ulong steamId, out string error)
        {
            error = null;

            // Summons are tracked for the whole server, not per player. Any entry still within its
            // Deadline plus 30 seconds, or whose boss still exists, blocks every new summon, and
            // other entries are dropped here.
            for (int i = ActiveSummons.Count - 1; i >= 0; i--)
            {
                ActiveSummon summon = ActiveSummons[i];
                if (summon.Boss != Entity.Null && !entityManager.Exists(summon.Boss) && !entityManager.HasComponent<Dead>(summon.Boss))
                {
                    ActiveSummons.RemoveAt(i);
                    continue;
                }
                // For example, a boss boosted at t=100 s has Deadline 130, so new summons are
                // refused until t=160, and after that while the boss exists, unless the tick
                // removed the entry earlier.
                if (Time.timeAsDouble < summon.Deadline + 30 || entityManager.Exists(summon.Boss))
                {
                    error = "A Nocturne summon is already active. Deal with it first.";
                    return false;
                }
                ActiveSummons.RemoveAt(i);
            }

            float3 position;
            quaternion rotation;
            try
            {
                // Reading the position can throw when the components are missing; the exception
                // message becomes the error text.
                position = entityManager.GetComponentData<Translation>(player).Value;
                rotation = entityManager.GetComponentData<Rotation>(player).Value;
            }
            catch (Exception ex)
            {
                error = "Could not read your position: " + ex.Message;
                return false;
            }

            // Rotating the +Z axis by the player's rotation gives the facing direction. The spawn
            // point is 5 units ahead, and only x and z are kept.
            float3 facing = math.mul(rotation, new float3(0f, 0f, 1f));
            float3 spawnPoint = position + facing * 5f;

            // The spawn is requested as an admin SpawnUnitEvent from this character and user. The
            // unit appears later, so the summon is recorded with Boss unset and a 20-second
            // deadline for TickNocturneSummons to find it.
            Entity request = entityManager.CreateEntity(
                ComponentType.ReadWrite<FromCharacter>(),
                ComponentType.ReadWrite<NetworkEventType>(),
                ComponentType.ReadWrite<SendNetworkEventTag>(),
                ComponentType.ReadWrite<SpawnUnitEvent>());

            entityManager.SetComponentData(request, new FromCharacter { Character = player, User = userEntity });
            entityManager.SetComponentData(request, new NetworkEventType
            {
                IsAdminEvent = true,
                EventId = NetworkEvents.EventId_SpawnUnitEvent,
                IsDebugEvent = false
            });
            entityManager.SetComponentData(request, new SpawnUnitEvent
            {
                UnitPrefabGuid = tier.SummonPrefab,
                Position = new float2(spawnPoint.x, spawnPoint.z)
            });

            ActiveSummons.Add(new ActiveSummon
            {
                Prefab = tier.SummonPrefab,
                Position = new float2(spawnPoint.x, spawnPoint.z),
                Tier = tier,
                OwnerSteamId = steamId,
                Boss = Entity.Null,
                Boosted = false,
                Deadline = Time.timeAsDouble + 20
            });
            Logger.LogInfo("Nocturne summon started: " + tier.Name + " for " + steamId + " at " + spawnPoint.x.ToString("0.0") + "," + spawnPoint.z.ToString("0.0") + ".");
            return true;
        }

        // Locates the summoned challenger, applies its 5-player boost once, and advances
        // progress when it is slain.
        internal static void TickNocturneSummons()
        {
            if (ActiveSummons.Count == 0) return;

            World serverWorld = null;
            foreach (World world in World.All)
                if (world.Name == "Server" && world.IsCreated)
                {
                    serverWorld = world;
                    break;
                }
            if (serverWorld == null) return;

            EntityManager entityManager = serverWorld.EntityManager;
            // Nullable because the mapper may be missing; without it, bosses are still located and
            // deaths still processed, but no boost is applied.
            ServerGameManager? serverGameManager = null;
            try
            {
                ServerScriptMapper mapper = serverWorld.GetExistingSystemManaged<ServerScriptMapper>();
                serverGameManager = mapper?.GetServerGameManager();
            }
            catch { }

            // Reverse iteration, so RemoveAt does not skip entries.
            for (int i = ActiveSummons.Count - 1; i >= 0; i--)
            {
                ActiveSummon summon = ActiveSummons[i];
                try
                {
                    // Locate the spawned challenger: nearest unit of the summoned prefab near the
                    // recorded summon point.
                    if (summon.Boss == Entity.Null)
                    {
                        // The 20-second search window has passed with no unit found.
                        if (Time.timeAsDouble > summon.Deadline)
                        {
                            Logger.LogWarning("Nocturne summon of " + summon.Tier.Name + " timed out before the unit appeared.");
                            ActiveSummons.RemoveAt(i);
                            continue;
                        }
                        // A boost that fails leaves Boosted false and is retried on later ticks by
                        // the check at the end of the loop body.
                        summon.Boss = FindSummonedBoss(entityManager, summon);
                        if (summon.Boss != Entity.Null && serverGameManager.HasValue)
                            ApplySummonBoost(entityManager, serverGameManager.Value, summon);
                        continue;
                    }

                    if (entityManager.HasComponent<Dead>(summon.Boss) || !entityManager.Exists(summon.Boss))
                    {
                        // Only a boosted boss advances progress, by at most one step to Order + 1
                        // and never downward: a tier-4 player killing voidking stays at 4.
                        // Progress goes to the summoner, whoever dealt the killing blow.
                        if (summon.Boosted)
                        {
                            int tier = GetNocturneTier(summon.OwnerSteamId);
                            if (tier < summon.Tier.Order + 1)
                            {
                                SetNocturneTier(summon.OwnerSteamId, summon.Tier.Order + 1);
                                Logger.LogInfo(summon.Tier.Name + " was slain. " + summon.OwnerSteamId + " advanced to Nocturne tier " + (summon.Tier.Order + 1) + ".");
                            }
                        }
                        ActiveSummons.RemoveAt(i);
                        continue;
                    }

                    if (!summon.Boosted && serverGameManager.HasValue)
                        ApplySummonBoost(entityManager, serverGameManager.Value, summon);
                }
                catch (Exception ex)
                {
                    // Any exception drops that summon, so one bad entry does not stay in the list.
                    Logger.LogError("Nocturne summon tick failed for " + summon.Tier.Name + ": " + ex);
                    ActiveSummons.RemoveAt(i);
                }
            }
        }

        private static Entity FindSummonedBoss(EntityManager entityManager, ActiveSummon summon)
        {
            // Scans every non-prefab entity with a PrefabGUID and returns the first in query order
            // that has the summoned prefab and lies within 15 units of the recorded point (squared
            // distance under 225). That can also be a unit of that prefab that was already there.
            EntityQuery query = entityManager.CreateEntityQuery(
                new ComponentType[] { ComponentType.ReadOnly<PrefabGUID>(), ComponentType.Exclude<Prefab>() });
            NativeArray<Entity> entities = query.ToEntityArray(Allocator.Temp);
            NativeArray<PrefabGUID> guids = query.ToComponentDataArray<PrefabGUID>(Allocator.Temp);
            try
            {
                for (int i = 0; i < entities.Length; i++)
                {
                    if (!guids[i].Equals(summon.Prefab)) continue;
                    if (!entityManager.HasComponent<Translation>(entities[i])) continue;

                    float3 unitPosition = entityManager.GetComponentData<Translation>(entities[i]).Value;
                    float2 delta = new float2(unitPosition.x, unitPosition.z) - summon.Position;
                    if (math.lengthsq(delta) < 15f * 15f) // 15 units around the summon point
                        return entities[i];
                }
            }
            finally
            {
                entities.Dispose();
                guids.Dispose();
            }
            return Entity.Null;
        }

        private static void ApplySummonBoost(EntityManager entityManager, ServerGameManager serverGameManager, ActiveSummon summon)
        {
            // Tier 3 gives health 2.0 + 0.5 × 2 = 3.0 (+300%) and power 0.7 + 0.15 × 2 = 1.0
            // (+100%); resistances are +20% at every tier.
            int order = summon.Tier.Order; // 1..5
            float healthBonus = 2.0f + 0.5f * (order - 1);  // +200% ... +400%
            float powerBonus = 0.7f + 0.15f * (order - 1);  // +70% ... +130%

            bool spawned = serverGameManager.TryInstantiateBuffEntityImmediate(summon.Boss, summon.Boss, FreeCastSpellBuffPrefab, out Entity buffEntity);
            // Returns without setting Boosted, so a later tick retries.
            if (!spawned || !entityManager.Exists(buffEntity))
            {
                Logger.LogWarning("Summon boost buff could not be spawned for " + summon.Tier.Name + "; retrying.");
                return;
            }

            if (entityManager.HasComponent<FreeCastBuff>(buffEntity))
                entityManager.RemoveComponent<FreeCastBuff>(buffEntity);

            if (!entityManager.HasComponent<LifeTime>(buffEntity))
                entityManager.AddComponent<LifeTime>(buffEntity);
            LifeTime lifeTime = entityManager.GetComponentData<LifeTime>(buffEntity);
            lifeTime.Duration = -1f;
            lifeTime.EndAction = LifeTimeEndAction.None;
            entityManager.SetComponentData(buffEntity, lifeTime);

            DynamicBuffer<ModifyUnitStatBuff_DOTS> statBuffer = entityManager.HasBuffer<ModifyUnitStatBuff_DOTS>(buffEntity)
                ? entityManager.GetBuffer<ModifyUnitStatBuff_DOTS>(buffEntity)
                : entityManager.AddBuffer<ModifyUnitStatBuff_DOTS>(buffEntity);
            statBuffer.Clear();
            ModifyUnitStatBuff_DOTS[] stats = new ModifyUnitStatBuff_DOTS[]
            {
                PercentStat(UnitStatType.MaxHealth, healthBonus),
                PercentStat(UnitStatType.PhysicalPower, powerBonus),
                PercentStat(UnitStatType.SpellPower, powerBonus),
                PercentStat(UnitStatType.PhysicalResistance, 0.20f),
                PercentStat(UnitStatType.SpellResistance, 0.20f)
            };
            foreach (ModifyUnitStatBuff_DOTS stat in stats)
            {
                ModifyUnitStatBuff_DOTS entry = stat;
                entry.Id = ModificationId.NewId(0);
                statBuffer.Add(entry);
            }

            // The deadline moves 30 seconds past the boost. The tick does not expire boosted
            // summons, but TryBeginSummon blocks new summons until 30 seconds after this deadline.
            summon.Boosted = true;
            summon.Deadline = Time.timeAsDouble + 30; // generous kill window once live
            Logger.LogInfo(summon.Tier.Name + " boosted for a 5-player fight: +" + (healthBonus * 100f).ToString("0") + "% health, +" + (powerBonus * 100f).ToString("0") + "% power.");
        }

        internal static ManualLogSource Logger { get; private set; }

        public override void Load()
        {
            // Logger is assigned first because the catalog loaders log through it; item catalog
            // errors throw and stop the rest of Load.
            Logger = Log;
            DebugLogging = Config.Bind("Diagnostics", "DetailedLog", true, "Write boss kit and ability slot diagnostics to NocturneCraft-debug.log.");
            Log.LogInfo("NocturneCraft Loaded!");
            LoadItemCatalog();
            LoadBossCatalog();
            Diagnostic("plugin loaded with " + ItemCatalog.Count + " item profiles and " + BossCatalog.Count + " boss kits.");
            // Commands and patches are registered after both catalogs are filled.
            CommandRegistry.RegisterAll();
            var harmony = new Harmony("com.nocturne.craft");
            harmony.PatchAll();
            ClientBridge.Init(harmony);
            InstallClientUi();
            InstallServerBridge();
        }

        private void InstallServerBridge()
        {
            // Registration errors are ignored; the GameObject step below reports its own failure.
            try { ClassInjector.RegisterTypeInIl2Cpp<NocturneServerBehaviour>(); }
            catch { }

            try
            {
                GameObject bridge = new GameObject("NocturneServerBridge");
                // DontDestroyOnLoad keeps the bridge object across scene loads.
                UnityEngine.Object.DontDestroyOnLoad(bridge);
                bridge.AddComponent<NocturneServerBehaviour>();
            }
            catch (Exception ex)
            {
                Log.LogWarning("Nocturne server bridge could not start: " + ex.Message);
            }
        }

        private void InstallClientUi()
        {
            // Batch mode, as on a headless server, skips the UI.
            if (Application.isBatchMode)
                return;

            try { ClassInjector.RegisterTypeInIl2Cpp<NocturneClientBehaviour>(); }
            catch { }

            try
            {
                GameObject ui = new GameObject("NocturneCraftUI");
                UnityEngine.Object.DontDestroyOnLoad(ui);
                ui.AddComponent<NocturneClientBehaviour>();
            }
            catch (Exception ex)
            {
                Log.LogWarning("Nocturne UI could not start: " + ex.Message);
            }
        }

        // ---------- Runes ----------
        [Command("rune", description: "Select a rune: .rune precision pta")]
        public void Rune(ChatCommandContext ctx, string tree, string keystone)
        {
            // Looks the rune up first; selection then goes through SelectCombatRune, as it does
            // from the menu.
            RuneDefinition rune = FindRune(tree, keystone);
            if (rune == null)
            {
                ctx.Reply("Unknown rune: " + tree + " " + keystone + ". Use .menu 2 or .runes list.");
                return;
            }
            SelectCombatRune(ctx, rune.Key, rune.Name, rune.Trigger);
        }

        private static RuneDefinition FindRune(string tree, string keystone)
        {
            // The tree must match. The keystone may be the key, the display name or an alias, all
            // case-insensitive, so 'sorcery stormraider' selects phaserush.
            foreach (RuneDefinition definition in RuneCatalog)
            {
                if (!string.Equals(definition.Tree, tree, StringComparison.OrdinalIgnoreCase))
                    continue;
                if (string.Equals(definition.Key, keystone, StringComparison.OrdinalIgnoreCase) || string.Equals(definition.Name, keystone, StringComparison.OrdinalIgnoreCase))
                    return definition;
                if (definition.Aliases == null)
                    continue;
                foreach (string alias in definition.Aliases)
                    if (string.Equals(alias, keystone, StringComparison.OrdinalIgnoreCase))
                        return definition;
            }
            return null;
        }

        [Command("runes", description: "List all keystones: .runes list")]
        public void ListRunes(ChatCommandContext ctx, string action)
        {
            if (action.ToLowerInvariant() != "list")
            {
                ctx.Reply("Use .runes list to see all keystones.");
                return;
            }

            string currentTree = null;
            var names = new List<string>();
            // Groups consecutive entries of one tree into one reply line.
            foreach (RuneDefinition definition in RuneCatalog)
            {
                if (currentTree != null && !string.Equals(currentTree, definition.Tree, StringComparison.OrdinalIgnoreCase))
                {
                    ctx.Reply(MenuTitle(currentTree) + ": " + string.Join(", ", names));
                    names.Clear();
                }
                currentTree = definition.Tree;
                names.Add(definition.Name);
            }
            if (currentTree != null)
                ctx.Reply(MenuTitle(currentTree) + ": " + string.Join(", ", names));
            ctx.Reply("Tip: .menu 2 gives the same lists with numbers.");
        }

        private static void Proc(ChatCommandContext ctx, string name, string effect)
        {
            // Used at selection to echo the rune's trigger text.
            ctx.Reply(name + " PROC! " + effect);
        }

        private static bool ClearSelectedCombatStyle(Entity player, EntityManager entityManager)
        {
            // Destroys the tracked rune buff and any untracked one of the same prefab, then clears
            // all four per-player rune entries; returns whether any entity was destroyed.
            bool removed = false;
            bool hadTracked = ActiveRuneBuffs.TryGetValue(player, out Entity tracked);
            if (hadTracked && entityManager.Exists(tracked))
            {
                DestroyUtility.Destroy(entityManager, tracked, DestroyDebugReason.TryRemoveBuff);
                removed = true;
            }

            if (BuffUtility.TryGetBuff(entityManager, player, RuneBuffPrefab, out Entity observed) && entityManager.Exists(observed) && (!hadTracked || observed != tracked))
            {
                DestroyUtility.Destroy(entityManager, observed, DestroyDebugReason.TryRemoveBuff);
                removed = true;
            }

            ActiveRuneBuffs.Remove(player);
            LethalTempoStacks.Remove(player);
            SelectedRunes.Remove(player);
            RuneStates.Remove(player);
            return removed;
        }

        private static void SelectCombatRune(ChatCommandContext ctx, string key, string name, string trigger)
        {
            EntityManager entityManager;
            Entity player;
            ServerGameManager serverGameManager;
            if (!TryGetPlayerContext(ctx, "Rune", out entityManager, out player, out serverGameManager))
                return;
            // When nothing was destroyed but a buff of the rune prefab still exists, the selection
            // is refused; the previous rune's state has already been cleared by then.
            if (!ClearSelectedCombatStyle(player, entityManager) && BuffUtility.TryGetBuff(entityManager, player, RuneBuffPrefab, out _))
            {
                ctx.Reply("Rune failed: the attack-speed buff is already active. Try again after it ends.");
                return;
            }

            // A fresh state resets every counter; Lethal Tempo also needs its stack entry.
            SelectedRunes[player] = key;
            RuneStates[player] = new RuneCombatState();
            if (key == "lethaltempo")
                LethalTempoStacks[player] = 0;
            Proc(ctx, name, trigger);
        }

        private static bool ApplyTimedStats(Entity player, EntityManager entityManager, ServerGameManager serverGameManager, float duration, params ModifyUnitStatBuff_DOTS[] stats)
        {
            return ApplyTimedStatsOnTarget(player, player, entityManager, serverGameManager, duration, stats);
        }

        private static bool ApplyTimedStatsOnTarget(Entity player, Entity receiver, EntityManager entityManager, ServerGameManager serverGameManager, float duration, params ModifyUnitStatBuff_DOTS[] stats)
        {
            // Player buffs reuse one entity, so each proc replaces the previous proc's stats
            // instead of adding to them; each conqueror hit, for example, rewrites the buffer with
            // the new stack total. Target debuffs create a new instance on each call. A failed
            // player spawn also deselects the rune.
            bool playerBuff = receiver == player;
            Entity buffEntity;
            if (playerBuff && ActiveRuneBuffs.TryGetValue(player, out Entity tracked) && entityManager.Exists(tracked))
            {
                buffEntity = tracked;
            }
            else
            {
                // A persistent prefab instance can remain on the player after a crash or old package.
                // Reuse it only for player-owned rune buffs. Target debuffs are per enemy,
                // so each hit must create or refresh that target's own buff.
                if (playerBuff && BuffUtility.TryGetBuff(
                    entityManager,
                    receiver,
                    RuneBuffPrefab,
                    out buffEntity) && entityManager.Exists(buffEntity))
                {
                    // Reuse the existing buff entity; no new instantiate needed.
                }
                else
                {
                    bool spawned = serverGameManager.TryInstantiateBuffEntityImmediate(player, receiver, RuneBuffPrefab, out buffEntity);
                    if (!spawned || !entityManager.Exists(buffEntity))
                    {
                        Logger.LogError("Rune buff failed to apply for player " + player + ".");
                        if (playerBuff)
                        {
                            SelectedRunes.Remove(player);
                            RuneStates.Remove(player);
                            LethalTempoStacks.Remove(player);
                        }
                        return false;
                    }
                }
            }
            if (entityManager.HasComponent<FreeCastBuff>(buffEntity)) entityManager.RemoveComponent<FreeCastBuff>(buffEntity);
            DynamicBuffer<ModifyUnitStatBuff_DOTS> statBuffer = entityManager.HasBuffer<ModifyUnitStatBuff_DOTS>(buffEntity) ? entityManager.GetBuffer<ModifyUnitStatBuff_DOTS>(buffEntity) : entityManager.AddBuffer<ModifyUnitStatBuff_DOTS>(buffEntity);
            statBuffer.Clear();
            foreach (ModifyUnitStatBuff_DOTS stat in stats) statBuffer.Add(stat);
            // Age is reset and the lifetime rewritten on every call, so a reused buff gets its
            // duration again from this call.
            if (entityManager.HasComponent<Age>(buffEntity)) entityManager.SetComponentData(buffEntity, new Age { Value = 0f });
            else entityManager.AddComponentData(buffEntity, new Age { Value = 0f });
            if (entityManager.HasComponent<LifeTime>(buffEntity)) { LifeTime lifeTime = entityManager.GetComponentData<LifeTime>(buffEntity); lifeTime.Duration = duration; lifeTime.EndAction = LifeTimeEndAction.Destroy; entityManager.SetComponentData(buffEntity, lifeTime); }
            else entityManager.AddComponentData(buffEntity, new LifeTime { Duration = duration, EndAction = LifeTimeEndAction.Destroy });
            if (playerBuff)
                ActiveRuneBuffs[player] = buffEntity;
            return true;
        }

        internal static void ProcessRuneHit(Entity player, Entity target, EntityManager entityManager, ServerGameManager serverGameManager)
        {
            // Does nothing unless the player has both a selected rune and its state.
            if (!SelectedRunes.TryGetValue(player, out string rune) || !RuneStates.TryGetValue(player, out RuneCombatState state)) return;
            DateTime now = DateTime.UtcNow;
            // The first hit after selection has no previous time, so hitGap is TimeSpan.MaxValue.
            TimeSpan hitGap = state.LastHitUtc == default ? TimeSpan.MaxValue : now - state.LastHitUtc;
            bool sameTarget = target == state.LastTarget;
            // A target without Health reads as default: value 0 and max health 0.
            Health health = entityManager.HasComponent<Health>(target) ? entityManager.GetComponentData<Health>(target) : default;
            float observedHealth = health.Value;
            // A new target or a gap over 3 seconds restarts the damage window; otherwise health
            // lost since the last hit is added, so 1000 before and 850 now adds 150.
            if (!sameTarget || hitGap.TotalSeconds > 3)
            {
                state.DamageWindow = 0f;
                state.LastTargetHealth = observedHealth;
            }
            else
            {
                state.DamageWindow += Math.Max(0f, state.LastTargetHealth - observedHealth);
            }

            switch (rune)
            {
                // Stacks build on every hit, and at 6 stacks each hit also deals damage: at league
                // level 18 that is 30 × (1 + 6 × 0.06) = 40.8.
                case "lethaltempo":
                    AddLethalTempoStack(player, entityManager, serverGameManager);
                    int stacks = LethalTempoStacks.TryGetValue(player, out int currentStacks) ? currentStacks : 0;
                    if (stacks >= LethalTempoMaxStacks)
                    {
                        float amount = ScaleByLeagueLevel(9f, 30f, player, entityManager) * (1f + stacks * LethalTempoAttackSpeedPerStack);
                        DealBonusDamage(player, target, entityManager, serverGameManager, amount);
                    }
                    break;
                // Hits on one target with gaps of at most 4 seconds count up. The third deals the
                // burst, resets the count and sets PtaExposed, which then refreshes the 8% power
                // buff on every hit until the target changes or a gap exceeds 6 seconds.
                case "pta":
                    if (state.PtaExposed && (!sameTarget || hitGap.TotalSeconds > 6)) state.PtaExposed = false;
                    state.Stacks = sameTarget && hitGap.TotalSeconds <= 4 ? state.Stacks + 1 : 1;
                    if (state.Stacks >= 3)
                    {
                        float amount = ScaleByLeagueLevel(40f, 160f, player, entityManager);
                        DealBonusDamage(player, target, entityManager, serverGameManager, amount);
                        state.Stacks = 0;
                        state.PtaExposed = true;
                    }
                    if (state.PtaExposed)
                        ApplyTimedStats(player, entityManager, serverGameManager, 6f, PercentStat(UnitStatType.PhysicalPower, 0.08f), PercentStat(UnitStatType.SpellPower, 0.08f));
                    break;
                // +2 stacks per hit within 5 seconds of the last, capped at 12; otherwise the
                // count restarts at 2. At league level 1 and 12 stacks, power is 1.8 × 12 = 21.6
                // flat each, plus 0.08 flat leech entries.
                case "conqueror":
                    state.Stacks = hitGap.TotalSeconds <= 5 ? Math.Min(state.Stacks + 2, 12) : 2;
                    float conquest = ScaleByLeagueLevel(1.8f, 4f, player, entityManager) * state.Stacks;
                    var stats = new List<ModifyUnitStatBuff_DOTS>
                    {
                        Stat(UnitStatType.PhysicalPower, conquest),
                        Stat(UnitStatType.SpellPower, conquest)
                    };
                    if (state.Stacks == 12)
                    {
                        stats.Add(Stat(UnitStatType.PhysicalLifeLeech, 0.08f));
                        stats.Add(Stat(UnitStatType.SpellLifeLeech, 0.08f));
                    }
                    ApplyTimedStats(player, entityManager, serverGameManager, 5f, stats.ToArray());
                    break;
                // +15 energy per hit, capped at 100, and the hit after reaching 100 procs: from 0,
                // hit 7 reaches 100 and hit 8 heals and grants 20% speed for 1 second. Fleet
                // ignores target changes and gaps.
                case "fleet":
                    if (state.Stacks >= 100)
                    {
                        Heal(player, entityManager, ScaleByLeagueLevel(15f, 160f, player, entityManager));
                        ApplyTimedStats(player, entityManager, serverGameManager, 1f, PercentStat(UnitStatType.MovementSpeed, 0.20f));
                        state.Stacks = 0;
                    }
                    else state.Stacks = Math.Min(100, state.Stacks + 15);
                    break;
                // Hits count only off cooldown. Three hits on one target with gaps of at most 3
                // seconds deal the burst and start a 20-second cooldown.
                case "electrocute":
                    if (now >= state.CooldownUntilUtc)
                    {
                        state.Stacks = sameTarget && hitGap.TotalSeconds <= 3 ? state.Stacks + 1 : 1;
                        if (state.Stacks >= 3)
                        {
                            DealBonusDamage(player, target, entityManager, serverGameManager, ScaleByLeagueLevel(70f, 240f, player, entityManager));
                            state.Stacks = 0;
                            state.CooldownUntilUtc = now.AddSeconds(20);
                        }
                    }
                    break;
                // Needs the target at or below half its max health. Damage is 30 + 11 per soul
                // after the increment: 41 on the first proc and 52 on the second. The cooldown is
                // 35 seconds, or 1 second when the health read in this call marks the target dead.
                case "darkharvest":
                    if (health.MaxHealth.Value > 0 && health.Value <= health.MaxHealth.Value * 0.5f && now >= state.CooldownUntilUtc)
                    {
                        state.DarkHarvestSouls++;
                        DealBonusDamage(player, target, entityManager, serverGameManager, 30f + state.DarkHarvestSouls * 11f);
                        state.CooldownUntilUtc = now.AddSeconds(health.IsDead ? 1f : 35f);
                    }
                    break;
                case "hail":
                    ProcessHailOfBlades(player, target, state, entityManager, serverGameManager, now, hitGap);
                    break;
                // Bonus damage at most every 1.5 seconds.
                case "aery":
                    if (now >= state.CooldownUntilUtc)
                    {
                        DealBonusDamage(player, target, entityManager, serverGameManager, ScaleByLeagueLevel(10f, 50f, player, entityManager));
                        state.CooldownUntilUtc = now.AddSeconds(1.5);
                    }
                    break;
                // Magic damage; the cooldown shrinks from 20 seconds at league level 1 to 8 at 18.
                case "comet":
                    if (now >= state.CooldownUntilUtc)
                    {
                        DealBonusDamage(player, target, entityManager, serverGameManager, ScaleByLeagueLevel(15f, 100f, player, entityManager), MainDamageType.Magic);
                        state.CooldownUntilUtc = now.AddSeconds(ScaleByLeagueLevel(20f, 8f, player, entityManager));
                    }
                    break;
                // Needs a damage window of at least a quarter of the target's max health; a target
                // without Health has max 0, so any window satisfies it. The cooldown goes from 20
                // seconds down to 10.
                case "phaserush":
                    if (now >= state.CooldownUntilUtc && state.DamageWindow >= health.MaxHealth.Value * 0.25f)
                    {
                        ApplyTimedStats(player, entityManager, serverGameManager, 4f, PercentStat(UnitStatType.MovementSpeed, 0.48f));
                        state.CooldownUntilUtc = now.AddSeconds(ScaleByLeagueLevel(20f, 10f, player, entityManager));
                        state.DamageWindow = 0f;
                    }
                    break;
                // The combat timer starts on the first hit or after a gap over 4 seconds. After 4
                // seconds of continued hits, off cooldown, it adds 5 to MaxHealth on the Health
                // component, then deals 3.5% and heals 1.3% of the max measured before that
                // increase: with 1000 max, 35 magic damage and 13 healing.
                case "grasp":
                    if (state.CombatStartedUtc == default || hitGap.TotalSeconds > 4) state.CombatStartedUtc = now;
                    else if ((now - state.CombatStartedUtc).TotalSeconds >= 4 && now >= state.CooldownUntilUtc)
                    {
                        if (entityManager.HasComponent<Health>(player))
                        {
                            Health selfHealth = entityManager.GetComponentData<Health>(player);
                            float selfMax = selfHealth.MaxHealth.Value;
                            selfHealth.MaxHealth._Value += 5f;
                            entityManager.SetComponentData(player, selfHealth);
                            DealBonusDamage(player, target, entityManager, serverGameManager, selfMax * 0.035f, MainDamageType.Magic);
                            Heal(player, entityManager, selfMax * 0.013f);
                        }
                        state.CombatStartedUtc = now;
                        state.CooldownUntilUtc = now.AddSeconds(4);
                    }
                    break;
                // Needs one of the three buff prefabs IsImmobilized checks on the target, and has
                // a 20-second cooldown. Damage is the scaled value plus 8% of the player's max
                // health.
                case "aftershock":
                    if (IsImmobilized(target, entityManager) && now >= state.CooldownUntilUtc)
                    {
                        float selfMax = entityManager.HasComponent<Health>(player) ? entityManager.GetComponentData<Health>(player).MaxHealth.Value : 0f;
                        ApplyTimedStats(player, entityManager, serverGameManager, 2.5f, PercentStat(UnitStatType.PhysicalResistance, 0.20f), PercentStat(UnitStatType.SpellResistance, 0.20f));
                        DealBonusDamage(player, target, entityManager, serverGameManager, ScaleByLeagueLevel(25f, 120f, player, entityManager) + selfMax * 0.08f, MainDamageType.Magic);
                        state.CooldownUntilUtc = now.AddSeconds(20);
                    }
                    break;
                // Lowers the target's movement speed by 30% for 2 seconds with its own debuff; the
                // 25-second cooldown starts only if that buff was applied.
                case "glacial":
                    if (now >= state.CooldownUntilUtc)
                    {
                        if (ApplyTimedStatsOnTarget(player, target, entityManager, serverGameManager, 2f, PercentStat(UnitStatType.MovementSpeed, -0.30f)))
                            state.CooldownUntilUtc = now.AddSeconds(25);
                    }
                    break;
                // Procs on the first hit after selection or after more than 10 seconds without
                // hits. The cooldown starts only when the buff was applied, 25 seconds down to 15.
                case "firststrike":
                    if ((state.LastHitUtc == default || hitGap.TotalSeconds > 10) && now >= state.CooldownUntilUtc && ApplyTimedStats(player, entityManager, serverGameManager, 3f, PercentStat(UnitStatType.PhysicalPower, 0.07f), PercentStat(UnitStatType.SpellPower, 0.07f)))
                        state.CooldownUntilUtc = now.AddSeconds(ScaleByLeagueLevel(25f, 15f, player, entityManager));
                    break;
                // Every fifth hit procs. Attacks counts all hits since selection and is
                // incremented after the switch, so on hit 5 it is 4 and mode (4 / 5) % 3 = 0 gives
                // physical power; hit 10 gives spell power, hit 15 cooldown recovery, and hit 20
                // physical again.
                case "spellbook":
                    state.Stacks++;
                    if (state.Stacks >= 5)
                    {
                        int mode = (state.Attacks / 5) % 3;
                        if (mode == 0) ApplyTimedStats(player, entityManager, serverGameManager, 5f, Stat(UnitStatType.PhysicalPower, 3f));
                        else if (mode == 1) ApplyTimedStats(player, entityManager, serverGameManager, 5f, Stat(UnitStatType.SpellPower, 3f));
                        else ApplyTimedStats(player, entityManager, serverGameManager, 5f, PercentStat(UnitStatType.CooldownRecoveryRate, 0.15f));
                        state.Stacks = 0;
                    }
                    break;
            }

            // Bookkeeping comes after the switch so every branch sees the previous hit's values.
            state.LastHitUtc = now;
            state.LastTarget = target;
            state.LastTargetHealth = observedHealth;
            state.Attacks++;
        }

        private static void ProcessHailOfBlades(Entity player, Entity target, RuneCombatState state, EntityManager entityManager, ServerGameManager serverGameManager, DateTime now, TimeSpan hitGap)
        {
            // Stacks 0 means idle. A gap over 3 seconds or a missing rune buff resets a running
            // sequence.
            if (state.Stacks > 0 && (hitGap.TotalSeconds > 3 || !ActiveRuneBuffs.TryGetValue(player, out Entity buff) || !entityManager.Exists(buff)))
            {
                ActiveRuneBuffs.Remove(player);
                state.Stacks = 0;
            }
            if (now < state.CooldownUntilUtc) return;
            // The first hit off cooldown applies +90% attack speed for 4 seconds and deals damage.
            // Later hits deal damage and refresh the buff, and the third ends the sequence,
            // removing the buff and starting a 10-second cooldown.
            if (state.Stacks == 0)
            {
                if (ApplyTimedStats(player, entityManager, serverGameManager, 4f, AttackSpeed(0.90f)))
                {
                    state.Stacks = 1;
                    DealBonusDamage(player, target, entityManager, serverGameManager, ScaleByLeagueLevel(2f, 20f, player, entityManager));
                }
                return;
            }

            state.Stacks++;
            DealBonusDamage(player, target, entityManager, serverGameManager, ScaleByLeagueLevel(2f, 20f, player, entityManager));
            if (state.Stacks >= 3)
            {
                if (ActiveRuneBuffs.TryGetValue(player, out Entity existing) && entityManager.Exists(existing))
                    DestroyUtility.Destroy(entityManager, existing, DestroyDebugReason.TryRemoveBuff);
                ActiveRuneBuffs.Remove(player);
                state.Stacks = 0;
                state.CooldownUntilUtc = now.AddSeconds(10);
            }
            else ApplyTimedStats(player, entityManager, serverGameManager, 4f, AttackSpeed(0.90f));
        }

        internal static void AddLethalTempoStack(Entity player, EntityManager entityManager, ServerGameManager serverGameManager)
        {
            // Indexer read, so the entry must exist; SelectCombatRune creates it for Lethal Tempo.
            // If the tracked rune buff no longer exists, stacks restart from 0.
            int stacks = LethalTempoStacks[player];
            if (ActiveRuneBuffs.TryGetValue(player, out Entity buff) && !entityManager.Exists(buff))
            {
                ActiveRuneBuffs.Remove(player);
                stacks = 0;
            }
            // From 2 stacks, the buff is rewritten with 3 × 0.06 = +18% attack speed; the count is
            // stored only after the buff write succeeds.
            stacks = Math.Min(stacks + 1, LethalTempoMaxStacks);
            if (!ApplyTimedStats(player, entityManager, serverGameManager, LethalTempoStackDuration, AttackSpeed(LethalTempoAttackSpeedPerStack * stacks)))
                return;
            LethalTempoStacks[player] = stacks;
        }

        internal static Entity FindRuneOwner(Entity source, EntityManager entityManager)
        {
            // Walks up the EntityOwner chain from the source for at most 8 hops, returning the
            // first entity with a selected rune. A self-owned or ownerless entity ends the walk
            // with Entity.Null.
            Entity current = source;
            for (var hop = 0; hop < 8 && current != Entity.Null && entityManager.Exists(current); hop++)
            {
                if (SelectedRunes.ContainsKey(current))
                    return current;
                if (!entityManager.HasComponent<EntityOwner>(current))
                    return Entity.Null;
                Entity owner = entityManager.GetComponentData<EntityOwner>(current).Owner;
                if (owner == current)
                    return Entity.Null;
                current = owner;
            }
            return Entity.Null;
        }

        internal static void ProcessRuneDamageTaken(Entity player, EntityManager entityManager, ServerGameManager serverGameManager)
        {
            // Only Guardian reacts to damage taken. Its buff lasts 1.5 seconds, and the cooldown,
            // from 75 seconds down to 40, is set only when the buff was applied.
            if (!SelectedRunes.TryGetValue(player, out string rune) || rune != "guardian" || !RuneStates.TryGetValue(player, out RuneCombatState state)) return;
            DateTime now = DateTime.UtcNow;
            if (now < state.CooldownUntilUtc) return;
            if (ApplyTimedStats(player, entityManager, serverGameManager, 1.5f, PercentStat(UnitStatType.PhysicalResistance, 0.20f), PercentStat(UnitStatType.SpellResistance, 0.20f)))
                state.CooldownUntilUtc = now.AddSeconds(ScaleByLeagueLevel(75f, 40f, player, entityManager));
        }

        private static bool IsImmobilized(Entity target, EntityManager entityManager)
        {
            // True if the target carries any of three fixed buff prefabs; each is looked up
            // separately.
            return BuffUtility.TryGetBuff(entityManager, target, new PrefabGUID(-1548063130), out _) ||
                BuffUtility.TryGetBuff(entityManager, target, new PrefabGUID(355774169), out _) ||
                BuffUtility.TryGetBuff(entityManager, target, new PrefabGUID(-948292568), out _);
        }
    }
}
