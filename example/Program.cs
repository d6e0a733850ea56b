// The hosts' part, to try the plug-in by hand: the stand-ins' local game, BepInEx's config folder,
// the plug-in loaded as BepInEx loads it, then one line of standard input at a time.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using ProjectM;
using Unity.Entities;
using UnityEngine;

var game = new LocalGame();
Paths.ConfigPath = Path.Combine(AppContext.BaseDirectory, "config");
IL2CPPChainloader.LoadPlugins(typeof(NocturneMod.Plugin).Assembly);
game.Frame(LocalGame.ReplyFrames);
Console.WriteLine("Chat lines start with '.', e.g. .bosses list. Acts: hit [amount], behit [amount], kill, respawn, unlock, frames <n>, wait <seconds>, f8, click <label> [n], panel, quit.");

string line;
// Trim runs before the null test, so end of input (ReadLine giving null) ends the loop, while a
// blank line becomes empty and is skipped below.
while ((line = Console.ReadLine()?.Trim()) != null)
{
    string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    // Replies already in the chat log are counted here so that only those this input adds are
    // printed after the act.
    int seen = game.ChatLog.Count;
    if (line.StartsWith("."))
        game.Chat(line);
    else if (words.Length == 0)
        continue;
    else
        switch (words[0].ToLowerInvariant())
        {
            case "hit":
                game.Hit(game.Target, Number(1, 50f));
                Console.WriteLine("  target health: " + Health(game.Target));
                break;
            case "behit":
                game.BeHit(Number(1, 50f));
                Console.WriteLine("  your health: " + Health(game.Character));
                break;
            case "kill":
                // Only the last summoned unit is killed, and only while it still exists in the
                // server world; otherwise Kill is not called at all.
                if (!game.Server.EntityManager.Exists(game.LastSpawned))
                {
                    Console.WriteLine("  No summoned unit is alive.");
                    break;
                }
                Entity unit = game.LastSpawned;
                game.Kill(unit);
                Console.WriteLine("  " + unit + " health: " + Health(unit));
                break;
            case "respawn":
                game.Respawn();
                Console.WriteLine("  Your character was made anew.");
                break;
            case "unlock":
                game.UnlockVBlood(GamePrefabs.DraculaVBlood);
                Console.WriteLine("  Dracula's V Blood unlocked.");
                break;
            case "frames":
                // The number is truncated, so frames 2.7 calls Frame(2).
                game.Frame((int)Number(1, 1f));
                break;
            case "wait":
                game.Seconds(Number(1, 1f));
                break;
            case "f8":
                game.Press(KeyCode.F8);
                break;
            case "click":
                // A last word that parses as an integer is the click count only when a label comes
                // before it: for click Open panel 3 the label is Open panel and the count 3; for
                // click 3 alone the label is 3 and the count 1.
                bool counted = words.Length > 2 && int.TryParse(words[^1], out _);
                string label = string.Join(" ", words.Skip(1).Take(words.Length - (counted ? 2 : 1)));
                if (!game.Click(label, counted ? int.Parse(words[^1]) : 1))
                    Console.WriteLine("  No button labelled '" + label + "' is on screen.");
                break;
            case "panel":
                foreach (string text in game.UiLines())
                    Console.WriteLine("  | " + text.Replace("\n", "\n  | "));
                break;
            case "quit":
                return;
            default:
                Console.WriteLine("  Unknown act: " + words[0]);
                break;
        }
    foreach (string reply in game.ChatLog.Skip(seen))
        Console.WriteLine("  " + reply);

    // Reads the word at index as an invariant-culture number, so 1.5 reads the same under any
    // locale; a missing or unreadable word gives the fallback, e.g. a bare hit passes 50.
    float Number(int index, float fallback) => words.Length > index && float.TryParse(words[index], NumberStyles.Float, CultureInfo.InvariantCulture, out float value) ? value : fallback;
}

string Health(Entity unit)
{
    ProjectM.Health health = game.Server.EntityManager.GetComponentData<ProjectM.Health>(unit);
    // Current health shows at most one decimal and maximum health none, e.g. 37.5 / 100, or 0 /
    // 100 (dead) once IsDead is set.
    return health.Value.ToString("0.#", CultureInfo.InvariantCulture) + " / " + health.MaxHealth.Value.ToString("0", CultureInfo.InvariantCulture) + (health.IsDead ? " (dead)" : string.Empty);
}
