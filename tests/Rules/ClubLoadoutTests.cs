/*
 * Checks how ClubLoadout picks club items and the one baseline attack whose animation matches a
 * club. A small record stands in for game items, and its name, animation and projectile flag are
 * read back through selector lambdas.
 */
using System;
using System.Collections.Generic;
using TrollCompanion.Core;
using Xunit;

namespace TrollCompanion.Tests;

public class ClubLoadoutTests
{
    private sealed record Item(string Name, string Animation, bool Projectile = false);

    private static IReadOnlyList<Item> Select(params Item[] items)
    {
        return ClubLoadout.Select(items, item => item.Name, item => item.Animation, item => item.Projectile);
    }

    [Fact]
    public void SelectKeepsDistinctMeleeClubsSortedByName()
    {
        Item log = new Item("TrollLog", "swing");
        Item club = new Item("bigCLUB", "smash");

        // Two of these six are left out: the stone and the ball, which is a projectile. The item
        // with a blank animation is also left out, and the repeated log appears once. The expected
        // order fits an ordinal comparison, where uppercase 'T' sorts before lowercase 'b'. An
        // input that yields no club, such as a lone throwing rock, throws.
        IReadOnlyList<Item> clubs = Select(club, new Item("Stone", "throw"), log, new Item("ClubBall", "throw", true), new Item("LogNoAnim", " "), log);

        Assert.Equal(new[] { log, club }, clubs);
        Assert.Throws<InvalidOperationException>(() => Select(new Item("Rock", "throw")));
    }

    [Fact]
    public void BaselineNeedsExactlyOneMatchingAttack()
    {
        Item swing = new Item("forest_swing", "swing");
        Item[] attacks = { new Item("forest_slam", "slam"), swing, new Item("forest_Swing", "Swing") };

        // Matching is exact and case-sensitive: "Swing" does not count against "swing", or this
        // call would find two matches.
        Assert.Same(swing, ClubLoadout.MatchBaseline(new Item("TrollLog", "swing"), attacks, item => item.Animation));
        // No matching attack, a duplicated match, and an empty animation each throw.
        Assert.Throws<InvalidOperationException>(() => ClubLoadout.MatchBaseline(new Item("Club", "stab"), attacks, item => item.Animation));
        Assert.Throws<InvalidOperationException>(() => ClubLoadout.MatchBaseline(new Item("Club", "slam"), new[] { attacks[0], attacks[0] }, item => item.Animation));
        Assert.Throws<InvalidOperationException>(() => ClubLoadout.MatchBaseline(new Item("Club", ""), new[] { new Item("x", "") }, item => item.Animation));
    }
}
