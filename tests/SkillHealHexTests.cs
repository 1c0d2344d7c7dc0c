/*
 * Drives a Game through text commands and checks its log lines for hexes that react to skill
 * casts, heals and lethal hits, and for hexes that replace themselves with others. Each test picks
 * hexes with Choose and then runs commands. It matches the output by substring or regex, or reads
 * the owned hexes back through HexRunState.Enumerate.
 */
using System.Linq;
using System.Text.RegularExpressions;
using HexedRisk;
using Xunit;

namespace Tests;

// Hexes that act on skills, heals and lethal damage, and the ones that consume themselves.
public class SkillHealHexTests
{
    [Fact]
    public void Earthwake_blasts_where_the_utility_was_used_a_second_later()
    {
        using var game = new Game();
        game.Choose(HexId.Earthwake);
        // Nothing blasts when the utility is cast; the blast appears only after a further second
        // of game time.
        Assert.DoesNotContain("blast", game.Run("spawn 100 5", "spawn 100 10", "skill utility"));
        var output = game.Run("wait 1");
        Assert.Contains("blast: 8 m at (0, 0, 0)", output);
        // Only monster 1 is listed as damaged by the 8 m blast, and monster 2 must not appear
        // anywhere in the output.
        Assert.Contains("player 1 -> monster 1 25,", output);
        Assert.DoesNotContain("monster 2", output);
    }

    [Fact]
    public void Archmage_gives_30_percent_of_the_base_cooldown_back_to_another_cooling_skill()
    {
        using var game = new Game();
        game.Choose(HexId.Archmage);
        game.Run("skill special", "skill secondary");
        // The secondary has a 4 s base, so casting it returns 30 percent of that, 1.2 s, to the
        // cooling special. Its 10 s becomes 8.8 less the time that passed, which the 8.7 digit
        // pattern allows.
        Assert.Matches(@"secondary 3\.96/4 s, utility 0/6 s, special 8\.7\d/10 s", game.Run("stats"));
    }

    [Fact]
    public void Circle_of_death_hits_the_nearest_enemy_for_heals_at_most_4_times_a_second()
    {
        using var game = new Game();
        game.Choose(HexId.CircleOfDeath);
        Assert.Contains("player 1 -> monster 2 25,", game.Run("spawn 100 8", "spawn 100 4", "hurt 90", "heal 20"));
        // The heal of 20 already used one of the four hits allowed this second. Of five 1-point
        // heals only three land, each for 1.25, the same 125 percent as 25 from 20.
        var output = string.Concat(Enumerable.Range(0, 5).Select(_ => game.Run("heal 1")));
        Assert.Equal(3, Regex.Matches(output, "player 1 -> monster 2 1.25,").Count);
    }

    [Fact]
    public void Near_death_insight_saves_from_a_lethal_hit_once_in_240_s()
    {
        using var game = new Game();
        game.Choose(HexId.NearDeathInsight);
        game.Run("hurt 80");
        var saved = game.Run("hurt 500");
        Assert.DoesNotContain("damage:", saved);
        // The first hit leaves health at 20, and the save heals 15 to reach 35 instead of taking
        // the lethal damage.
        Assert.Contains("heal: player 1 +15, health 35/100", saved);
        // After 240 s the save works again, this time healing 30 from 5 back up to 35.
        Assert.Contains("heal: player 1 +30, health 35/100", game.Run("hurt 30", "wait 240", "hurt 500"));
        Assert.Contains("death: player 1", game.Run("hurt 500"));
    }

    [Fact]
    public void Pandoras_box_rerolls_every_hex_into_as_many_prismatic_ones()
    {
        using var game = new Game();
        game.Choose(HexId.GetExcited);
        game.Choose(HexId.Vulnerability);
        Assert.Contains("chat: 一名玩家触发海克斯：潘朵拉的盒子", game.Choose(HexId.PandorasBox));
        var owned = HexRunState.Enumerate(game.Player).Select(e => e.Key).ToList();
        // Both earlier hexes are swapped for prismatic ones, and the box itself is not kept.
        Assert.Equal(2, owned.Count);
        Assert.All(owned, id => Assert.Contains(id, HexCatalog.PrismaticPool));
    }

    [Fact]
    public void Transmutes_give_unowned_hexes_of_their_tier()
    {
        using var game = new Game();
        game.Choose(HexId.TransmuteChaos);
        var chaos = HexRunState.Enumerate(game.Player).Select(e => e.Key).ToList();
        Assert.Equal(2, chaos.Count);
        Assert.All(chaos, id => Assert.True(HexCatalog.PrismaticPool.Contains(id) || HexCatalog.GoldPool.Contains(id)));
        game.Choose(HexId.TransmutePrismatic);
        game.Choose(HexId.TransmuteGold);
        // Except drops the hexes the chaos transmute gave, leaving one new hex from each tier
        // transmute.
        var owned = HexRunState.Enumerate(game.Player).Select(e => e.Key).Except(chaos).ToList();
        Assert.Equal(2, owned.Count);
        Assert.Single(owned, id => HexCatalog.PrismaticPool.Contains(id));
        Assert.Single(owned, id => HexCatalog.GoldPool.Contains(id));
    }
}
