/*
 * Tests kill, death and minion hexes through Game.Choose and typed commands, reading the effects
 * from the stats lines.
 */
using HexedRisk;
using Xunit;

namespace Tests;

// Hexes that act on kills, on death and on minions.
public class KillHexTests
{
    [Fact]
    public void Get_excited_speeds_up_after_a_kill_for_4_s_and_8_s_after_an_elite()
    {
        using var game = new Game();
        game.Choose(HexId.GetExcited);
        game.Run("spawn 5", "hit primary");
        Assert.Contains("attack speed 1.2, move speed 9.8,", game.Run("stats"));
        Assert.Contains("attack speed 1, move speed 7,", game.Run("wait 4", "stats"));
        // An elite kill's bonus lasts 8 s, so it still holds after 4 s and is gone after another 4
        // s.
        game.Run("spawn elite 5", "hit primary", "wait 4");
        Assert.Contains("attack speed 1.2, move speed 9.8,", game.Run("stats"));
        Assert.Contains("attack speed 1, move speed 7,", game.Run("wait 4", "stats"));
    }

    [Fact]
    public void Minionmancer_grows_the_players_drones()
    {
        using var game = new Game();
        game.Run("minion");
        game.Choose(HexId.Minionmancer);
        // Drones that exist before the choice and drones spawned after it both show the 2.5 scale.
        Assert.Contains("drone 1: health 140/140, damage 14, scale 2.5", game.Run("stats"));
        Assert.Contains("drone 2: health 140/140, damage 14, scale 2.5", game.Run("minion", "stats"));
    }

    [Fact]
    public void Shrink_engine_shrinks_and_speeds_up_on_elite_kills()
    {
        using var game = new Game();
        game.Choose(HexId.ShrinkEngine);
        game.Run("spawn 5", "hit primary", "spawn elite 5", "hit primary");
        // Only the elite kill counts: one stack gives scale 0.95, move speed 7.35 instead of 7,
        // and every cooldown times 0.95.
        Assert.Contains("scale 0.95, attack speed 1, move speed 7.35, crit 0%\n  cooldowns: primary 0/0.95 s, secondary 0/3.8 s, utility 0/5.7 s, special 0/9.5 s", game.Run("stats"));
    }

    [Fact]
    public void Tank_engine_grows_on_elite_and_boss_kills()
    {
        using var game = new Game();
        game.Choose(HexId.TankEngine);
        game.Run("spawn 5", "hit primary", "spawn elite 5", "hit primary", "spawn boss 5", "hit primary");
        // The plain kill adds nothing; the elite and boss kills make two stacks, giving scale 1.2
        // and health 120.
        Assert.Contains("player 1: health 120/120, damage 10, scale 1.2,", game.Run("stats"));
    }

    [Fact]
    public void Cooldown_reduction_stops_at_80_percent_and_death_keeps_35_percent_of_the_stacks()
    {
        using var game = new Game();
        game.Choose(HexId.ShrinkEngine);
        game.Choose(HexId.TankEngine);
        for (var i = 0; i < 20; i++) game.Run("spawn elite 5", "hit primary");
        // Twenty elite kills would pass the cap, but cooldown reduction stops at 80%, so the
        // special goes from 10 s to 2 s.
        Assert.Contains("special 0/2 s", game.Run("stats"));
        Assert.Contains("death: player 1", game.Run("hurt 10000"));
        // After the death and the next stage, the kept stacks still show in health, scale and move
        // speed.
        Assert.Contains("player 1: health 170/170, damage 10, scale 1.187, attack speed 1, move speed 9.45,", game.Run("leave", "stats"));
    }
}
