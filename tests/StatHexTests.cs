/*
 * Checks hexes that rewrite the player's stats, model scale, cooldowns and damage or heal amounts.
 * Each test chooses one hex on a fresh Game and matches the stats line, or the damage and heal
 * lines that its commands print.
 */
using HexedRisk;
using Xunit;

namespace Tests;

// Hexes that change stats, model scale or the damage taken by the rules of TakeDamageProcess.
public class StatHexTests
{
    [Fact]
    public void Glass_cannon_trades_health_for_damage()
    {
        using var game = new Game();
        game.Choose(HexId.GlassCannon);
        Assert.Contains("player 1: health 70/70, damage 12.5, scale 1,", game.Run("stats"));
    }

    [Fact]
    public void Goliath_grows_the_model_health_and_damage_and_slows()
    {
        using var game = new Game();
        game.Choose(HexId.Goliath);
        Assert.Contains("player 1: health 150/150, damage 12.5, scale 1.5, attack speed 1, move speed 6.3,", game.Run("stats"));
    }

    [Fact]
    public void Giant_slayer_shrinks_and_hits_bigger_enemies_harder()
    {
        using var game = new Game();
        game.Choose(HexId.GiantSlayer);
        Assert.Contains("scale 0.75, attack speed 1, move speed 8.4,", game.Run("stats"));
        // The three targets differ in their last spawn argument, and the damage rises with it:
        // 8.33, 10, 10.83.
        Assert.Contains("player 1 -> monster 1 8.33,", game.Run("spawn 100 5 1", "hit primary"));
        Assert.Contains("player 1 -> monster 2 10,", game.Run("spawn 100 4 2", "hit primary"));
        Assert.Contains("player 1 -> monster 3 10.83,", game.Run("spawn 100 3 5", "hit primary"));
    }

    [Fact]
    public void Show_your_sword_buffs_heals_on_damage_and_ignores_far_targets()
    {
        using var game = new Game();
        game.Choose(HexId.ShowYourSword);
        Assert.Contains("player 1: health 124/124, damage 12.4, scale 1, attack speed 1.2, move speed 8.4,", game.Run("stats"));
        // A target spawned at 20 takes no damage at all.
        Assert.DoesNotContain("damage:", game.Run("spawn 100 20", "hit primary"));
        var near = game.Run("spawn 100 5", "hurt 50", "hit primary");
        Assert.Contains("player 1 -> monster 2 10.33,", near);
        // The heal of 0.52 matches 5 percent of the 10.33 dealt, rounded.
        Assert.Contains("heal: player 1 +0.52,", near);
    }

    [Fact]
    public void Vulnerability_adds_crit_and_lets_equipment_damage_crit()
    {
        using var game = new Game();
        game.Choose(HexId.Vulnerability);
        // Seeding Unity's random generator makes the crit rolls repeat from run to run.
        UnityEngine.Random.InitState(7);
        Assert.Contains("crit 25%", game.Run("stats"));
        // A monster with this much health survives all sixty hits below.
        game.Run("spawn 100000");
        // Primary hits must never crit, despite the 25 percent chance shown in stats.
        for (var i = 0; i < 30; i++) Assert.DoesNotContain("crit", game.Run("hit primary"));
        var equipment = "";
        for (var i = 0; i < 30; i++) equipment += game.Run("hit equipment");
        // Over 30 equipment hits the seed yields both a crit of 16.67, twice the plain 8.33, and a
        // plain hit.
        Assert.Contains("monster 1 16.67 crit", equipment);
        Assert.Contains("monster 1 8.33,", equipment);
    }

    [Fact]
    public void Back_to_basics_seals_the_special_and_boosts_the_others()
    {
        using var game = new Game();
        game.Choose(HexId.BackToBasics);
        Assert.Contains("cooldowns: primary 0/0.6 s, secondary 0/2.4 s, utility 0/3.6 s, special 0/10 s", game.Run("stats"));
        // The special keeps its 10 s cooldown but cannot be cast, even with no time left to wait.
        Assert.Contains("special: not cast (0 s left)", game.Run("skill special"));
        Assert.Contains("player 1 -> monster 1 12.5,", game.Run("spawn 1000", "hit primary"));
        Assert.Contains("player 1 -> monster 1 8.33,", game.Run("hit equipment"));
        // A heal of 10 lands as 15.
        Assert.Contains("healed 15", game.Run("hurt 50", "heal 10"));
    }
}
