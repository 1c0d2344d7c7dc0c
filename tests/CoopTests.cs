/*
 * Runs the example as two real dotnet processes, a host and a client joined over loopback, and
 * drives them by writing commands to standard input and waiting for text on standard output. Each
 * Proc keeps a read position, so successive waits see only new output, and Start returns only once
 * the host has seen the second player join. The tests cover a client picking on its own screen
 * while the host's stage waits, state reaching a player who joins late, the client's default port,
 * a quitting client releasing the stage, and a client ignoring a selection message.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using HexedRisk;
using UnityEngine.Networking;
using Xunit;

namespace Tests;

// Co-op across a real loopback connection: the example host started twice, as host and as client.
public class CoopTests
{
    /// <summary>
    /// Output arrives on a callback thread, so every access to the buffer takes its lock; the
    /// constructor returns only after the first stage has begun.
    /// </summary>
    private sealed class Proc : IDisposable
    {
        private readonly Process _process;
        private readonly StringBuilder _out = new();
        /// <summary>
        /// Offset into the buffer where the next Wait starts searching, so the same text can be
        /// waited for again later.
        /// </summary>
        private int _read;

        internal Proc(params string[] args)
        {
            var info = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, StandardOutputEncoding = Encoding.UTF8 };
            info.ArgumentList.Add(typeof(Example.Host).Assembly.Location);
            foreach (var arg in args) info.ArgumentList.Add(arg);
            _process = Process.Start(info);
            _process.OutputDataReceived += (_, e) => { lock (_out) _out.AppendLine(e.Data); };
            _process.BeginOutputReadLine();
            Wait("stage 1 begins");
        }

        internal void Send(string command) => _process.StandardInput.WriteLine(command);

        // Waits until the output since the last wait shows the text, and returns that output.
        internal string Wait(string text)
        {
            // Polls up to 200 times at 50 ms, about ten seconds, then throws with everything seen
            // so far.
            for (var i = 0; i < 200; i++, Thread.Sleep(50))
                lock (_out)
                {
                    var index = _out.ToString().IndexOf(text, _read, StringComparison.Ordinal);
                    if (index < 0) continue;
                    // Returns the text from the old offset to the end of the match and moves the
                    // offset past it: with _read at 10 and a five-character match at 30, it
                    // returns characters 10 to 34 and sets _read to 35.
                    var seen = _out.ToString(_read, index + text.Length - _read);
                    _read = index + text.Length;
                    return seen;
                }
            lock (_out) throw new Exception($"'{text}' not seen in:\n{_out}");
        }

        internal string Run(string command, string until)
        {
            Send(command);
            return Wait(until);
        }

        public void Dispose()
        {
            // Kills the process only if it is still running; one that has already quit is left
            // alone.
            if (!_process.HasExited) _process.Kill();
        }
    }

    // The working folder of a fresh Game (99 rerolls) is the processes' too; the port is a free one.
    private static string FreePort()
    {
        new Game().Dispose();
        // Port 0 asks the system for a free port, and the listener is stopped at once so the host
        // process can bind that port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port.ToString();
        listener.Stop();
        return port;
    }

    private static (Proc host, Proc client) Start()
    {
        var port = FreePort();
        var host = new Proc("host", port);
        var client = new Proc("client", "127.0.0.1", port);
        // The client must have joined before the boss falls, so that its player is offered a
        // choice too.
        host.Wait("player 2 joined");
        return (host, client);
    }

    [Fact]
    public void A_clients_player_picks_on_its_own_screen_and_the_stage_waits_for_it()
    {
        var (host, client) = Start();
        using (host)
        using (client)
        {
            host.Run("boss", "chat:");
            host.Send("leave");
            var offered = client.Wait("(cursor free)");
            host.Run("pick 1", "Player 1 selected hex");
            // Skips the names the filter excludes, so the picked card later shows on the client as
            // held ×1.
            var card = Regex.Matches(offered, @"\[(\d)\] \[#\w+\](\S+) — ").First(m => m.Groups[2].Value != "潘朵拉的盒子" && !m.Groups[2].Value.StartsWith("质变"));
            var name = card.Groups[2].Value;
            client.Send("pick " + card.Groups[1].Value);
            var held = host.Wait("Player 2 selected hex");
            // The client's selection is logged before any stage change, which proves the stage
            // waited for it.
            Assert.DoesNotContain("stage 2", held);
            Assert.Contains($"chat: 一名玩家", held);
            host.Wait("stage 2 begins");
            client.Wait($"{name} ×1");
        }
    }

    [Fact]
    public void A_joining_player_gets_every_hex_and_each_change_reaches_the_client()
    {
        var port = FreePort();
        using var host = new Proc("host", port);
        host.Run("boss", "chat:");
        host.Run("leave", "(cursor free)");
        host.Run("pick 1", "stage 2 begins");
        var player1 = Regex.Match(host.Run("stats", "cooldowns"), "player 1: .*").Value;
        using var client = new Proc("client", "127.0.0.1", port);
        host.Wait("player 2 joined");
        // Gives the state messages time to reach the client before its stats are read.
        Thread.Sleep(300);
        // The client shows player 1's line exactly as the host does, so the hexes of the host's
        // player reached the peer that joined late.
        Assert.Contains(player1, client.Run("stats", "player 2:"));
        host.Run("boss", "chat:");
        host.Send("leave");
        var card = client.Wait("(cursor free)");
        while (!card.Contains("罪恶快感")) card = client.Run("reroll", "(cursor free)");
        host.Run("pick 1", "selected hex");
        client.Send("pick " + Regex.Match(card, @"\[(\d)\] \[#\w+\]罪恶快感").Groups[1].Value);
        host.Wait("stage 3 begins");
        host.Run("spawn 5", "spawned");
        host.Run("as 2 hit primary", "death: monster 1");
        Thread.Sleep(300);
        client.Run("stats", "player 2:");
        // Player 2's kill gives the same 1.2 attack speed and 9.8 move speed that the
        // single-process kill test checks, and the client sees it.
        Assert.Contains("attack speed 1.2, move speed 9.8,", client.Wait("cooldowns"));
    }

    [Fact]
    public void A_client_given_only_an_address_connects_to_it_on_the_default_port()
    {
        new Game().Dispose();
        var listener = new TcpListener(IPAddress.Parse("127.0.0.2"), 7777); // this machine, but not the default address
        listener.Start();
        try
        {
            using var client = new Proc("client", "127.0.0.2");
            // Program takes the port from the last word only if it parses as a number; here that
            // word is the address, so the port falls back to 7777 and the connection lands on this
            // listener.
            Assert.True(listener.Pending());
        }
        finally { listener.Stop(); }
    }

    [Fact]
    public void A_client_who_quits_no_longer_holds_the_stage()
    {
        var (host, client) = Start();
        using (host)
        using (client)
        {
            host.Run("boss", "chat:");
            host.Run("leave", "(cursor free)");
            client.Wait("(cursor free)");
            host.Run("pick 1", "selected hex");
            client.Send("quit");
            // The host reports the departure before any stage change, and then the stage proceeds
            // without waiting for player 2.
            Assert.DoesNotContain("stage 2", host.Wait("player 2 left"));
            host.Wait("stage 2 begins");
        }
    }

    [Fact]
    public void A_client_ignores_a_SelectHexMessage_it_receives()
    {
        using var game = new Game();
        game.Run("boss", "leave");
        // NetworkServer.active is shared static state, so the finally block restores it for the
        // tests that run afterwards.
        NetworkServer.active = false;
        try { new SelectHexMessage(game.Player.gameObject, HexId.Goliath).OnReceived(); }
        finally { NetworkServer.active = true; }
        Assert.Equal(0, HexRunState.GetStacks(game.Player, HexId.Goliath));
    }
}
