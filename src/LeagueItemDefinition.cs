/*
 * Holds one item's id, name, cost and stat-name-to-value map, set once in the constructor; the
 * stats dictionary is the caller's own instance.
 */
using System.Collections.Generic;

namespace NocturneMod;

internal sealed class LeagueItemDefinition
{
    public int Id { get; }
    public string Name { get; }
    public int Cost { get; }
    public Dictionary<string, float> Stats { get; }

    public LeagueItemDefinition(int id, string name, int cost, Dictionary<string, float> stats)
    {
        Id = id;
        Name = name;
        Cost = cost;
        Stats = stats;
    }
}
