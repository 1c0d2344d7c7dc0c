// The example host: plays BepInEx's and the game's part for HexedRisk on the stand-ins in stubs/. It loads the
// plug-in as BepInEx does, starts a run with the local player and the teleporter, runs one typed command at a
// time, then frames until the plug-in's pending work is done and prints what changed on the screen.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using HexedRisk;
using RoR2;
using Stubs;
using UnityEngine;
using UnityEngine.Networking;

namespace Example;

public sealed class Host : IDisposable
{
    /// <summary>
    /// Shared with Engine.Out, so lines from the stubs and the plug-in's logger land in the same
    /// stream as the host's own output, in order.
    /// </summary>
    private readonly TextWriter _out;
    /// <summary>
    /// Slot 1 is the hosting player and slot 2 the second one, on both ends of a connection.
    /// </summary>
    private readonly Dictionary<int, CharacterMaster> _players = new();
    /// <summary>
    /// 2 on a client and 1 otherwise. It marks which NetworkUser is local, and which player a
    /// command acts as when it has no "as N" prefix.
    /// </summary>
    private readonly int _localSlot;
    private GameObject _run;
    /// <summary>
    /// The last screen printed, compared in Settle so an unchanged screen is not printed again.
    /// </summary>
    private string _screen = "";
    /// <summary>
    /// One counter for monsters and drones, so names stay distinct across both, e.g. "monster 1"
    /// then "drone 2".
    /// </summary>
    private int _spawned;

    /// <summary>
    /// The order matters: a client connects before the plug-in exists, so NetworkServer.active is
    /// already false when the plug-in and the run are created. A host adds player 1 before it
    /// starts listening, and player 2 arrives later through Join. A client builds both players
    /// itself, with slot 2 local.
    /// </summary>
    public Host(TextWriter output, bool batchMode = false, string mode = null, string address = "127.0.0.1", int port = 7777)
    {
        _out = Engine.Out = output;
        Application.isBatchMode = batchMode;
        if (mode == "client") NetworkServer.Connect(address, port);
        new GameObject("BepInEx").AddComponent<Plugin>();
        _run = new GameObject("Run").AddComponent<Run>().gameObject;
        _localSlot = mode == "client" ? 2 : 1;
        AddPlayer(1, null);
        if (mode == "client") AddPlayer(2, null);
        if (mode == "host") NetworkServer.Listen(address, port);
        NetworkServer.onConnect += Join;
        NetworkServer.onDisconnect += Leave;
        // Settles once so the first screen is printed before any command is typed.
        Settle();
    }

    public CharacterMaster Player(int slot = 1) => _players.TryGetValue(slot, out var master) ? master : null;

    /// <summary>
    /// The NetworkServer events are static, so without unhooking them a disposed host would still
    /// be called on later connects and disconnects.
    /// </summary>
    public void Dispose()
    {
        NetworkServer.onConnect -= Join;
        NetworkServer.onDisconnect -= Leave;
        Engine.Reset();
    }

    /// <summary>
    /// master.netId is the slot, and SpawnBody gives the body netId slot + 100, so both can be sent
    /// by id. The PlayerCharacterMasterController keeps the master alive when its body dies and
    /// puts the body on the players' line in PrintStats.
    /// </summary>
    private void AddPlayer(int slot, NetworkConnection connection)
    {
        var user = new GameObject($"player {slot} user").AddComponent<NetworkUser>();
        user.isLocalPlayer = slot == _localSlot;
        user.connectionToClient = connection;
        var master = user.master = _players[slot] = new GameObject($"player {slot}").AddComponent<CharacterMaster>();
        master.netId = (uint)slot;
        master.teamIndex = TeamIndex.Player;
        master.gameObject.AddComponent<PlayerCharacterMasterController>();
        master.SpawnBody(default);
    }

    /// <summary>
    /// Any accepted connection becomes slot 2 and is stored as that user's connectionToClient.
    /// </summary>
    private void Join(NetworkConnection connection)
    {
        _out.WriteLine("player 2 joined");
        AddPlayer(2, connection);
    }

    private void Leave(NetworkConnection connection)
    {
        // Only the host removes the leaving player's objects. On a client, active is false, so
        // losing the connection is reported as the host leaving and nothing is destroyed.
        _out.WriteLine(NetworkServer.active ? "player 2 left" : "the host left");
        var master = Player(2);
        if (!NetworkServer.active || master == null) return;
        // The matching users are copied to an array first, since each NetworkUser removes itself
        // from that list when destroyed.
        foreach (var user in NetworkUser.readOnlyInstancesList.Where(u => u.master == master).ToArray()) UnityEngine.Object.Destroy(user.gameObject);
        if (master.GetBody() != null) UnityEngine.Object.Destroy(master.GetBody().gameObject);
        UnityEngine.Object.Destroy(master.gameObject);
    }

    /// <summary>
    /// "as 2 hit primary" acts as slot 2. The prefix needs a number and a command after it, so "as
    /// 2" alone or "as x hit" fall through to the help text. A blank line returns before Settle, so
    /// it runs no frames.
    /// </summary>
    public void Command(string line)
    {
        var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var actor = Player(_localSlot);
        if (words.Length > 2 && words[0] == "as" && int.TryParse(words[1], out var slot))
        {
            actor = Player(slot);
            words = words[2..];
        }
        if (words.Length == 0) return;
        // An unknown slot, as in "as 3 stats", is reported, but the frames still settle.
        if (actor == null) _out.WriteLine("no such player");
        else Execute(words, actor, actor.GetBody());
        Settle();
    }

    private void Execute(string[] words, CharacterMaster actor, CharacterBody body)
    {
        // Every numeric word after the command, in order, with the rest skipped: "spawn elite 300
        // 8" gives [300, 8], so health is 300, distance is 8 and size falls back to 1.
        var numbers = words.Skip(1).Select(w => float.TryParse(w, NumberStyles.Float, CultureInfo.InvariantCulture, out var n) ? n : (float?)null).Where(n => n != null).Select(n => n.Value).ToArray();
        float Number(int index, float fallback) => numbers.Length > index ? numbers[index] : fallback;
        // These commands use the actor's body. A body that is missing or at zero health blocks
        // them, and the message points to the next stage because BeginStage respawns dead players.
        var needsBody = new[] { "hit", "skill", "hurt", "heal", "minion" }.Contains(words[0]);
        if (needsBody && (body == null || !body.healthComponent.alive))
        {
            _out.WriteLine($"{actor.name} is dead until the next stage");
            return;
        }
        switch (words[0])
        {
            case "boss":
                TeleporterInteraction.instance.bossGroup.OnDefeatedServer();
                break;
            case "leave":
                // Named for the stage after the next clear: with stageClearCount 0 the target is
                // "stage 2". It goes through the BeginAdvanceStage hook chain, so a hook can hold
                // back or change the advance.
                Stage.instance.BeginAdvanceStage(new SceneDef { name = $"stage {Run.instance.stageClearCount + 2}" });
                break;
            case "pick":
                // N is 1-based over the buttons in draw order, the same numbers Settle prints.
                // "pick 2" skips one button, and "pick 0" gives Skip(-1), which skips none.
                Click(GUI.Screen.Where(e => e.kind == "button").Skip((int)Number(0, 1) - 1).FirstOrDefault());
                break;
            case "reroll":
                Click(GUI.Screen.FirstOrDefault(e => e.kind == "button" && e.text.StartsWith("刷新")));
                break;
            case "f7":
                Engine.Press(KeyCode.F7);
                break;
            case "stats":
                PrintStats();
                break;
            case "newrun":
                // Destroying the old run raises onRunDestroyGlobal and removes its stage. The new
                // Run's Start begins "stage 1" with stageClearCount back at 0.
                UnityEngine.Object.Destroy(_run);
                _run = new GameObject("Run").AddComponent<Run>().gameObject;
                break;
            case "spawn":
                // Health, distance along x from the origin and size come from the numbers in that
                // order. Armor is fixed at 20, so with 100/(100 + armor) a 10-point hit deals
                // 8.33.
                var monster = new GameObject($"monster {++_spawned}").AddComponent<CharacterMaster>().SpawnBody(new Vector3(Number(1, 5f), 0f, 0f));
                monster.baseMaxHealth = Number(0, 100f);
                monster.bestFitRadius = Number(2, 1f);
                monster.armor = 20f;
                monster.isElite = words.Contains("elite");
                monster.isBoss = words.Contains("boss");
                _out.WriteLine($"spawned {monster.name}");
                break;
            case "minion":
                // Its MinionOwnership makes DamageReport give the actor as attackerOwnerMaster for
                // this drone's hits. The drone spawns 1 m along z from the actor and, having netId
                // 0, its body gets no netId.
                var drone = new GameObject($"drone {++_spawned}").AddComponent<CharacterMaster>();
                drone.teamIndex = TeamIndex.Player;
                drone.gameObject.AddComponent<MinionOwnership>().ownerMaster = actor;
                drone.SpawnBody(body.corePosition + new Vector3(0f, 0f, 1f));
                _out.WriteLine($"spawned {drone.name}");
                break;
            case "hit" when words.Length > 1:
                // The slot word picks the DamageSource, and any other word gives Equipment. "crit"
                // anywhere in the line doubles the hit under the stub's damage rule.
                Hit(body, words[1], words.Contains("crit"));
                break;
            // The guard fails for an unknown slot, where Skill gives null, and "skill" then falls
            // to the help text, as does "hit" or "skill" with no slot.
            case "skill" when words.Length > 1 && Skill(body, words[1]) is GenericSkill skill:
                _out.WriteLine(skill.ExecuteIfReady() ? $"{skill.skillName}: cast" : $"{skill.skillName}: not cast ({skill.cooldownRemaining:0.##} s left)");
                break;
            case "hurt":
                // The first living monster is named as attacker, or none, so the damage comes from
                // the world. procCoefficient 0 keeps OnHitEnemy-style follow-ups from treating it
                // as a proc.
                var attacker = CharacterBody.readOnlyInstancesList.FirstOrDefault(b => b.teamComponent.teamIndex == TeamIndex.Monster && b.healthComponent.alive);
                body.healthComponent.TakeDamage(new DamageInfo { attacker = attacker?.gameObject, damage = Number(0, 10f), procCoefficient = 0f, position = body.corePosition });
                break;
            case "heal":
                // Prints what Heal returns after the hook chain, e.g. 5 when a body at 95/100 asks
                // for 10 and no hook changes it.
                _out.WriteLine($"healed {body.healthComponent.Heal(Number(0, 10f), default, true):0.##}");
                break;
            case "wait":
                // Runs ceil(S / Engine.FrameTime) frames, so one second at a 0.02 s frame time is
                // 50 frames.
                for (var i = 0; i < Number(0, 1f) / Engine.FrameTime; i++) Engine.Frame();
                break;
            default:
                _out.WriteLine("commands: boss, leave, pick N, reroll, f7, stats, newrun, quit, spawn [elite|boss] [health] [distance] [size], minion, hit SLOT [crit], skill SLOT, hurt N, heal N, wait S, as 2 COMMAND");
                break;
        }
    }

    /// <summary>
    /// The point is only stored here. A button drawn under it in a later OnGUI pass, during
    /// Settle's frames, returns true and clears it; a disabled one leaves it set.
    /// </summary>
    private void Click(GUI.Element button)
    {
        if (button == null) _out.WriteLine("no such button on the screen");
        else GUI.click = button.rect.center;
    }

    private static GenericSkill Skill(CharacterBody body, string slot) => slot switch
    {
        "primary" => body.skillLocator.primary,
        "secondary" => body.skillLocator.secondary,
        "utility" => body.skillLocator.utility,
        "special" => body.skillLocator.special,
        _ => null,
    };

    private void Hit(CharacterBody body, string slot, bool crit)
    {
        var source = slot switch
        {
            "primary" => DamageSource.Primary,
            "secondary" => DamageSource.Secondary,
            "utility" => DamageSource.Utility,
            "special" => DamageSource.Special,
            _ => DamageSource.Equipment,
        };
        // The nearest living monster to the actor's body.
        var target = CharacterBody.readOnlyInstancesList
            .Where(b => b.teamComponent.teamIndex == TeamIndex.Monster && b.healthComponent.alive)
            .OrderBy(b => Vector3.Distance(b.corePosition, body.corePosition)).FirstOrDefault();
        if (target == null)
        {
            _out.WriteLine("no monster to hit");
            return;
        }
        // Uses the actor's current damage stat and the default procCoefficient of 1, so OnHitEnemy
        // adds its follow-up hit.
        var info = new DamageInfo { attacker = body.gameObject, inflictor = body.gameObject, damage = body.damage, crit = crit, damageType = new DamageTypeCombo { damageSource = source }, position = target.corePosition };
        target.healthComponent.TakeDamage(info);
        // Runs after TakeDamage. A victim killed by the hit is only queued for destruction at
        // frame end, so it still exists here.
        GlobalEventManager.instance.OnHitEnemy(info, target.gameObject);
    }

    /// <summary>
    /// Monsters get elite, boss, size and distance from the origin. Other bodies without a
    /// PlayerCharacterMasterController, such as drones, get the common line. Players also get
    /// speeds, crit and all four cooldowns as remaining/final seconds.
    /// </summary>
    private void PrintStats()
    {
        foreach (var body in CharacterBody.readOnlyInstancesList.Where(b => b.healthComponent.alive))
        {
            // Scale is read from the model transform, not the body's own transform.
            var scale = body.modelLocator.modelTransform.localScale.x;
            var line = $"{body.name}: health {body.healthComponent.health:0.##}/{body.maxHealth:0.##}, damage {body.damage:0.##}, scale {scale:0.###}";
            if (body.teamComponent.teamIndex == TeamIndex.Monster)
                _out.WriteLine(line + (body.isElite ? ", elite" : "") + (body.isBoss ? ", boss" : "") + $", size {body.bestFitRadius:0.##}, {Vector3.Distance(body.corePosition, default):0.#} m away");
            else if (body.master.playerCharacterMasterController == null)
                _out.WriteLine(line);
            else
            {
                var skills = body.skillLocator;
                _out.WriteLine(line + $", attack speed {body.attackSpeed:0.###}, move speed {body.moveSpeed:0.###}, crit {body.crit:0.##}%");
                _out.WriteLine("  cooldowns: " + string.Join(", ", new[] { skills.primary, skills.secondary, skills.utility, skills.special }
                    .Select(s => $"{s.skillName} {s.cooldownRemaining:0.##}/{s.finalRechargeInterval:0.##} s")));
            }
        }
    }

    public void Settle()
    {
        // Runs at least two frames, then more while the engine reports pending frame work, but no
        // more than 500 in all, so work that never settles cannot hang a command.
        for (var i = 0; i < 2 || Engine.FrameWorkPending && i < 500; i++) Engine.Frame();
        var lines = new List<string>();
        var number = 0;
        foreach (var element in GUI.Screen)
        {
            // Color tags become bracketed names and every other tag is dropped. A blank line
            // becomes a dash and a single line break a slash, so "<color=red>Hot</color>\n\nnow"
            // prints as "[red]Hot — now".
            var text = Regex.Replace(Regex.Replace(element.text, "<color=([^>]+)>", "[$1]"), "<[^>]*>", "").Replace("\n\n", " — ").Replace("\n", " / ");
            if (element.kind == "texture") lines.Add("  [dark cover]");
            else if (element.kind == "button") lines.Add($"  [{++number}{(element.enabled ? "" : ", disabled")}] {text}");
            else if (text != "") lines.Add("  " + text);
        }
        // Shown only when the cursor is both visible and unlocked.
        if (Cursor.visible && Cursor.lockState == CursorLockMode.None) lines.Add("  (cursor free)");
        var screen = string.Join("\n", lines);
        if (screen == _screen) return;
        _screen = screen;
        _out.WriteLine(screen == "" ? "screen: empty" : "screen:\n" + screen);
    }
}
