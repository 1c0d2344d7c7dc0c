/*
 * Checks the hex choice flow end to end through the Game harness. A teleporter boss defeat readies
 * one choice, and leaving then opens a picker that holds the stage. Rerolls and picks change what
 * is offered and owned, while config values, batch mode, the F7 list and run resets shape the
 * result. Output is matched literally, so the expected strings must follow the plugin's wording
 * exactly.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using HexedRisk;
using UnityEngine;
using Xunit;

namespace Tests;

public class ChoiceTests
{
    [Fact]
    public void Load_writes_the_config_and_unload_takes_the_hooks_off()
    {
        // An empty config makes the plugin write its defaults, which the asserts then read back
        // from the file.
        using var game = new Game("");
        Assert.Contains("[Info   :HexedRisk] HexedRisk 1.0.1 loaded.", game.Output);
        var config = File.ReadAllText("BepInEx/config/com.cyrarix.hexedrisk.cfg");
        Assert.Contains("[General]", config);
        Assert.Contains("## 每次击败传送器 Boss 后可刷新的次数。范围 0-99。\nRerollsPerStage = 3", config);
        Assert.Contains("[UI]", config);
        Assert.Contains("ShowActiveHexes = true", config);
        // With the plugin object destroyed its hooks are gone, so boss and leave print only the
        // stage change; adding the prefix and trimming makes the comparison exact, which rules out
        // any chat or picker line.
        Object.Destroy(Plugin.Instance.gameObject);
        Assert.Equal("> stage 2 begins", "> " + game.Run("boss", "leave").Trim());
    }

    [Fact]
    public void Only_the_teleporters_boss_group_readies_a_hex_and_only_once()
    {
        using var game = new Game();
        // A BossGroup outside the teleporter must not ready a hex.
        new GameObject("other").AddComponent<RoR2.BossGroup>().OnDefeatedServer();
        Assert.DoesNotContain("chat:", game.Output);
        Assert.Contains("chat: 海克斯已就绪：使用已充能的传送器离开时进行选择。", game.Run("boss"));
        // A second boss defeat in the same stage prints nothing.
        Assert.Equal("", game.Run("boss"));
        Assert.Contains("选择一个海克斯", game.Run("leave"));
    }

    [Fact]
    public void Leaving_without_a_pending_choice_changes_the_stage_at_once()
    {
        using var game = new Game();
        Assert.Equal("stage 2 begins", game.Run("leave").Trim());
    }

    [Fact]
    public void The_picker_holds_the_stage_until_the_player_chooses()
    {
        using var game = new Game("");
        var screen = game.Run("boss", "leave");
        Assert.DoesNotContain("stage 2", screen);
        Assert.Contains("[dark cover]", screen);
        Assert.Contains("仅对你的角色生效，并持续至本局结束", screen);
        Assert.Contains("[4] 刷新选项（剩余 3 次）", screen);
        Assert.Contains("(cursor free)", screen);
        // Captures the three card names; three distinct names show that one offer never repeats a
        // hex.
        var cards = Regex.Matches(screen, @"\[[123]\] \[(#\w+)\](\S+) — ").Select(m => m.Groups[2].Value).ToList();
        Assert.Equal(3, cards.Distinct().Count());
        Assert.All(cards, name => Assert.Contains(HexCatalog.All, hex => hex.Name == name));
        var rerolled = game.Run("reroll");
        Assert.Contains("[4] 刷新选项（剩余 2 次）", rerolled);
        var offered = Regex.Matches(rerolled, @"\[[123]\] \[#\w+\](\S+) — ").Select(m => HexCatalog.All.Single(hex => hex.Name == m.Groups[1].Value).Id).ToList();
        // Keeps to ids below PandorasBox in enum order, plus MysticPunch and Archmage, so the
        // picked hex is one that shows as held with ×1 in the chat and in the list.
        var id = offered.FirstOrDefault(hex => hex < HexId.PandorasBox || hex == HexId.MysticPunch || hex == HexId.Archmage);
        var name = HexCatalog.Get(id).Name;
        var picked = game.Run($"pick {offered.IndexOf(id) + 1}");
        Assert.Contains($"chat: 一名玩家获得海克斯：{name} ×1", picked);
        Assert.Contains($"[Info   :HexedRisk] Player 1 selected hex {id}; stacks=1.", picked);
        Assert.Contains("stage 2 begins", picked);
        Assert.Contains($"海克斯  [F7 隐藏] / [{HexCatalog.Get(id).Accent}]{name} ×1", picked);
        Assert.DoesNotContain("cursor free", picked);
        // Closing the picker locks the cursor again.
        Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
    }

    [Theory]
    [InlineData("0", "[4, disabled] 刷新选项（剩余 0 次）")]
    [InlineData("-4", "[4, disabled] 刷新选项（剩余 0 次）")]
    [InlineData("150", "[4] 刷新选项（剩余 99 次）")]
    public void Rerolls_are_clamped_and_none_left_disables_the_button(string rerolls, string button)
    {
        // Both 0 and -4 clamp to 0 and disable the button; 150 clamps to 99.
        using var game = new Game($"[General]\nRerollsPerStage = {rerolls}\n");
        Assert.Contains(button, game.Run("boss", "leave"));
        // With no rerolls left, the reroll command prints nothing at all.
        if (rerolls == "0") Assert.Equal("", game.Run("reroll"));
    }

    [Fact]
    public void In_batch_mode_a_player_without_a_connection_gets_an_offered_hex()
    {
        // In batch mode the player has no connection, so the host picks one of the offered hexes
        // itself and the stage carries on.
        using var game = new Game(batchMode: true);
        var output = game.Run("boss", "leave");
        Assert.Contains("chat: 一名玩家", output);
        Assert.Contains("[Info   :HexedRisk] Player 1 selected hex", output);
        Assert.Contains("stage 2 begins", output);
    }

    [Fact]
    public void SelectHex_refuses_owned_undefined_and_not_waiting()
    {
        using var game = new Game();
        // No choice is waiting yet, so this is refused.
        Plugin.Instance.SelectHex(game.Player, HexId.Goliath);
        Assert.Equal(0, HexRunState.GetStacks(game.Player, HexId.Goliath));
        game.Choose(HexId.Goliath);
        game.Run("boss", "leave");
        // Now a choice is waiting, but an owned hex and an undefined id are both refused; the
        // single hex and the missing stage 3 show that the picker still holds the stage.
        Plugin.Instance.SelectHex(game.Player, HexId.Goliath);
        Plugin.Instance.SelectHex(game.Player, (HexId)99);
        game.Host.Settle();
        Assert.Single(HexRunState.Enumerate(game.Player));
        Assert.DoesNotContain("stage 3", game.Output);
    }

    [Fact]
    public void A_consumed_hex_is_announced_as_triggered()
    {
        using var game = new Game();
        Assert.Contains("chat: 一名玩家触发海克斯：质变：黄金阶", game.Choose(HexId.TransmuteGold));
    }

    [Fact]
    public void F7_hides_and_shows_the_list_and_the_setting_hides_it_for_good()
    {
        using (var game = new Game())
        {
            // The list stays off the screen while no hex is held.
            Assert.DoesNotContain("海克斯  [F7", game.Output);
            game.Choose(HexId.Goliath);
            Assert.Contains("screen: empty", game.Run("f7"));
            Assert.Contains("海克斯  [F7 隐藏] / [#e879f9]歌利亚巨人 ×1", game.Run("f7"));
        }
        using (var game = new Game("[UI]\nShowActiveHexes = false\n"))
            Assert.DoesNotContain("海克斯  [F7", game.Choose(HexId.Goliath) + game.Run("f7", "f7"));
    }

    [Fact]
    public void A_new_run_and_the_end_of_a_run_clear_hexes_and_scales()
    {
        using var game = new Game();
        game.Choose(HexId.Goliath);
        // Goliath shows as a model scale of 1.5; a new run and destroying the Run each drop the
        // hexes and restore the scale to 1.
        Assert.Equal(1.5f, game.Body.modelLocator.modelTransform.localScale.x, 3);
        Assert.Contains("screen: empty", game.Run("newrun"));
        Assert.Equal(1f, game.Body.modelLocator.modelTransform.localScale.x, 3);
        Assert.Empty(HexRunState.Enumerate(game.Player));
        game.Choose(HexId.GiantSlayer);
        Object.Destroy(RoR2.Run.instance.gameObject);
        Assert.Empty(HexRunState.Enumerate(game.Player));
        Assert.Equal(1f, game.Body.modelLocator.modelTransform.localScale.x, 3);
    }
}
