using System;
using System.IO;
using System.Linq;
using Example;
using HexedRisk;
using RoR2;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

// One example host in a fresh working folder, driven by typed commands; Run returns what they printed.
internal sealed class Game : IDisposable
{
    private readonly StringWriter _out = new();
    internal readonly Host Host;

    /// <summary>
    /// The default of 99 rerolls lets Choose keep rerolling until the wanted card shows.
    /// </summary>
    internal Game(string config = "[General]\nRerollsPerStage = 99\n", bool batchMode = false)
    {
        // The working folder is process-wide, which is why test parallelization is turned off for
        // the assembly.
        Directory.SetCurrentDirectory(Directory.CreateTempSubdirectory("hexedrisk").FullName);
        Directory.CreateDirectory("BepInEx/config");
        File.WriteAllText("BepInEx/config/com.cyrarix.hexedrisk.cfg", config);
        Host = new Host(_out, batchMode);
    }

    internal string Output => _out.ToString();
    internal CharacterMaster Player => Host.Player();
    internal CharacterBody Body => Player.GetBody();

    internal string Run(params string[] commands)
    {
        // Returns only the output appended by these commands.
        var start = _out.GetStringBuilder().Length;
        foreach (var command in commands) Host.Command(command);
        return _out.ToString().Substring(start);
    }

    // Gives a hex through the choice path: the boss falls, the player leaves, rerolls until its card shows and
    // clicks it; with no rerolls left it chooses it straight through SelectHex while waiting.
    internal string Choose(HexId id)
    {
        var start = _out.GetStringBuilder().Length;
        Run("boss", "leave");
        // The index among the buttons of the card whose text holds the hex name between ">" and
        // "<", or -1 if there is none.
        int Card() => GUI.Screen.Where(e => e.kind == "button").ToList().FindIndex(e => e.text.Contains($">{HexCatalog.Get(id).Name}<"));
        while (Card() < 0 && GUI.Screen.Any(e => e.kind == "button" && e.enabled && e.text.StartsWith("刷新"))) Run("reroll");
        if (Card() >= 0) Run($"pick {Card() + 1}");
        else
        {
            // Reached only when the rerolls ran out without the card appearing. The choice is
            // still pending, so SelectHex accepts it.
            Plugin.Instance.SelectHex(Player, id);
            Host.Settle();
        }
        return _out.ToString().Substring(start);
    }

    public void Dispose() => Host.Dispose();
}
