/*
 * Tests hit-driven hexes one per case. Game.Choose gives the hex, then spawn, hit, skill and wait
 * commands cause damage, and the printed log and stats lines are checked for counts, amounts and
 * cooldowns. Count is used where only how often a line appears matters, and Cooldown reads the
 * remaining time of one skill slot from the stats output.
 */
using System.Linq;
using System.Text.RegularExpressions;
using HexedRisk;
using Xunit;

namespace Tests;

// Hexes that act when the player's hits deal damage.
public class HitHexTests
{
    /// <summary>
    /// Escapes the part so that dots, brackets and signs in it match literally; the matches counted
    /// do not overlap.
    /// </summary>
    private static int Count(string text, string part) => Regex.Matches(text, Regex.Escape(part)).Count;

    /// <summary>
    /// Takes the number before the slash that follows the slot name, so a line with "special
    /// 9.65/10 s" gives 9.65; the invariant culture keeps the dot as the decimal point.
    /// </summary>
    private static float Cooldown(Game game, string slot) =>
        float.Parse(Regex.Match(game.Run("stats"), slot + @" ([\d.]+)/").Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);

    [Fact]
    public void Dropkick_executes_a_low_enemy_knocks_it_away_and_blasts_but_never_a_boss()
    {
        using var game = new Game();
        game.Choose(HexId.Dropkick);
        var output = game.Run("spawn 100 6", "spawn 9 5", "hit primary");
        Assert.Contains("knocked: monster 2", output);
        Assert.Contains("death: monster 2", output);
        Assert.Contains("blast: 8 m", output);
        // Monster 1 is also hit for 16.67 by the same hit.
        Assert.Contains("player 1 -> monster 1 16.67,", output);
        // Neither a boss nor an enemy without low health is knocked away.
        Assert.DoesNotContain("knocked", game.Run("spawn boss 9 1", "hit primary"));
        Assert.DoesNotContain("knocked", game.Run("spawn 12 1", "hit primary"));
    }

    [Fact]
    public void Tap_dancer_stacks_speed_on_primary_hits_for_4_s_up_to_its_limit()
    {
        using var game = new Game();
        game.Choose(HexId.TapDancer);
        game.Run("spawn 100000", "hit primary", "hit secondary", "hit primary");
        // The secondary hit adds no stack, so these speeds come from two primary hits.
        Assert.Contains("attack speed 1.214, move speed 9,", game.Run("stats"));
        for (var i = 0; i < 40; i++) game.Run("hit primary");
        // Forty more primary hits reach the stack limit, which the move speed shows.
        Assert.Contains("move speed 37,", game.Run("stats"));
        // After 4 s the stacks lapse and the base values come back.
        Assert.Contains("attack speed 1, move speed 7,", game.Run("wait 4", "stats"));
    }

    [Fact]
    public void Double_tap_repeats_on_hit_once_for_a_crit_and_never_repeats_a_repeat()
    {
        using var game = new Game();
        game.Choose(HexId.DoubleTap);
        game.Run("spawn 100000");
        Assert.Equal(1, Count(game.Run("hit primary"), "on-hit:"));
        // The game's own on-hit follow-up crits as well, so it is repeated too; the repeat itself is not.
        Assert.Equal(3, Count(game.Run("hit primary crit"), "on-hit:"));
        // The repeat's proc mark stays off the original hit: with Mystic Punch, a crit that kills cuts no cooldown.
        game.Choose(HexId.MysticPunch);
        game.Run("spawn 1 1", "skill special", "hit primary crit");
        // The cooldown is still near 10 s, so the kill added no cut.
        Assert.InRange(Cooldown(game, "special"), 9.8f, 10f);
    }

    [Fact]
    public void Magic_missile_fires_three_missiles_on_non_primary_hits_capped_on_bosses()
    {
        using var game = new Game();
        game.Choose(HexId.MagicMissile);
        game.Run("spawn 2000");
        // A primary hit fires no missiles; a utility hit fires three, and each hits for the same
        // amount.
        Assert.Equal(0, Count(game.Run("hit primary"), "missile:"));
        var output = game.Run("hit utility");
        Assert.Equal(3, Count(output, "missile: player 1 -> monster 1"));
        Assert.Equal(3, Count(output, "player 1 -> monster 1 16.67,"));
        // On a boss, each missile deals 25.
        Assert.Equal(3, Count(game.Run("spawn boss 100000 1", "hit special"), "player 1 -> monster 2 25,"));
    }

    [Fact]
    public void Infernal_conduit_burns_skill_hits_and_burns_cut_cooldowns_at_most_every_quarter_second()
    {
        using var game = new Game();
        game.Choose(HexId.InfernalConduit);
        game.Run("spawn 100000", "skill special");
        Assert.Contains("burn: monster 1 for 3 s, 15 in all", game.Run("hit primary"));
        // An equipment hit is not a skill hit, so it does not burn.
        Assert.DoesNotContain("burn:", game.Run("hit equipment"));
        game.Run("hit secondary");
        var output = game.Run("wait 3.1");
        // Twelve burn ticks land during the wait, and the special cooldown ends lower than waiting
        // alone would leave it.
        Assert.Equal(12, Count(output, " burn,"));
        Assert.InRange(Cooldown(game, "special"), 5.4f, 5.6f);
    }

    [Fact]
    public void Tooth_fairy_takes_teeth_that_ignore_armor_until_the_stage_ends()
    {
        using var game = new Game();
        game.Choose(HexId.ToothFairy);
        for (var i = 0; i < 10; i++) game.Run("spawn 9", "hit primary");
        // Ten small kills supply the teeth; the next hit deals 10 and ignores armor.
        Assert.Contains("player 1 -> monster 11 10 ignoring armor", game.Run("spawn 1000", "hit primary"));
        // After leave starts a new stage, the same kind of hit deals 8.33 and no longer ignores
        // armor.
        Assert.Contains("player 1 -> monster 12 8.33,", game.Run("leave", "spawn 1000", "hit primary"));
    }

    [Fact]
    public void Ethereal_weapon_repeats_on_hit_once_per_target_in_half_a_second()
    {
        using var game = new Game();
        game.Choose(HexId.EtherealWeapon);
        game.Run("spawn 100000");
        // A primary hit repeats once; the secondary hit on the same target within half a second
        // does not repeat, and neither does the equipment hit right after it; once 0.5 s has
        // passed, the secondary repeats.
        Assert.Equal(2, Count(game.Run("hit primary"), "on-hit:"));
        Assert.Equal(1, Count(game.Run("hit secondary"), "on-hit:"));
        Assert.Equal(1, Count(game.Run("hit equipment"), "on-hit:"));
        Assert.Equal(2, Count(game.Run("wait 0.5", "hit secondary"), "on-hit:"));
        // The repeat's proc mark stays off the original hit: with Mystic Punch, a skill hit that kills cuts no cooldown.
        game.Choose(HexId.MysticPunch);
        game.Run("spawn 1 1", "skill special", "hit secondary");
        Assert.InRange(Cooldown(game, "special"), 9.8f, 10f);
    }

    [Fact]
    public void Firebrand_burns_each_proccing_hit_for_half_a_percent_of_max_health()
    {
        using var game = new Game();
        game.Choose(HexId.Firebrand);
        var output = game.Run("spawn 1000", "hit equipment");
        Assert.Contains("burn: monster 1 for 5 s, 5 in all", output);
        // The burn also appears after the on-hit line, so the follow-up proc burns as well.
        Assert.Contains("burn: monster 1 for 5 s, 5 in all", output.Substring(output.IndexOf("on-hit:")));
        Assert.Equal(20, Count(game.Run("wait 5"), "monster 1 0.42 burn,"));
    }

    [Fact]
    public void Mystic_punch_cuts_cooldowns_on_on_hit_damage_at_most_4_times_a_second()
    {
        using var game = new Game();
        game.Choose(HexId.MysticPunch);
        game.Run("spawn 100000", "skill special");
        game.Run("hit primary");
        // One primary hit cuts the special by a fraction of a second; six quick hits add little
        // more, because the cuts are rate-limited.
        Assert.InRange(Cooldown(game, "special"), 9.6f, 9.72f);
        for (var i = 0; i < 6; i++) game.Run("hit primary");
        Assert.InRange(Cooldown(game, "special"), 8.55f, 8.75f);
    }
}
