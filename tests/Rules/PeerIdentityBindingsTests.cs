/*
 * Checks how PeerIdentityBindings ties a registered peer and its connection object to one
 * character id. Announcements are refused unless the peer is registered and the creator and owner
 * equal the peer. The object must also be a player prefab and the character must have arrived.
 * xUnit builds a new class instance per test, so each test starts with empty bindings.
 */
using System;
using TrollCompanion.Core;
using Xunit;

namespace TrollCompanion.Tests;

public class PeerIdentityBindingsTests
{
    private readonly PeerIdentityBindings bindings = new PeerIdentityBindings();
    private readonly object first = new object();
    private readonly object second = new object();

    [Theory]
    [InlineData(2L, 1L, 1L, 100L, true, "not registered")]
    [InlineData(1L, 9L, 1L, 100L, true, "created by another")]
    [InlineData(1L, 1L, 9L, 100L, true, "not owned")]
    [InlineData(1L, 1L, 1L, 100L, false, "not a player prefab")]
    [InlineData(1L, 1L, 1L, 0L, true, "not arrived")]
    public void BindRefusesUntrustedAnnouncement(long peer, long creator, long owner, long character, bool player, string reason)
    {
        // Each row breaks one condition: peer 2 was never registered, and creator or owner 9
        // differs from peer 1. The other rows are a non-player prefab and a character id of 0. The
        // refusal leaves nothing bound.
        Assert.True(bindings.BeginConnection(1, first));

        Assert.False(bindings.TryBind(peer, first, creator, owner, character, player, out string why));
        Assert.Contains(reason, why);
        Assert.Equal(0L, bindings.BoundCharacter(1, first));
    }

    [Fact]
    public void CharacterBelongsToOnePeerAndOneConnection()
    {
        Assert.True(bindings.BeginConnection(1, first));
        // A second BeginConnection with the same peer and connection returns false, and peer 1
        // cannot bind through peer 2's connection.
        Assert.False(bindings.BeginConnection(1, first));
        Assert.True(bindings.BeginConnection(2, second));
        Assert.False(bindings.TryBind(1, second, 1, 1, 100, true, out _));
        Assert.True(bindings.TryBind(1, first, 1, 1, 100, true, out string reason));
        Assert.Equal("", reason);
        // Binding the same character again succeeds. Switching to 101 is refused as changed, and
        // another peer claiming 100 is refused.
        Assert.True(bindings.TryBind(1, first, 1, 1, 100, true, out _));
        Assert.Equal(100L, bindings.BoundCharacter(1, first));
        Assert.Equal(0L, bindings.BoundCharacter(1, second));

        Assert.False(bindings.TryBind(1, first, 1, 1, 101, true, out reason));
        Assert.Contains("changed", reason);
        Assert.False(bindings.TryBind(2, second, 2, 2, 100, true, out reason));
        Assert.Contains("another connection", reason);
        Assert.Equal(0L, bindings.BoundCharacter(2, second));

        // Forget needs the matching connection. A new BeginConnection for peer 1 drops its
        // binding, which frees character 100 for peer 2. After Forget, peer 2 is no longer
        // registered, so it cannot bind. Peer id 0 is refused.
        Assert.False(bindings.Forget(1, second));
        Assert.True(bindings.BeginConnection(1, new object()));
        Assert.Equal(0L, bindings.BoundCharacter(1, first));
        Assert.True(bindings.TryBind(2, second, 2, 2, 100, true, out _));
        Assert.True(bindings.Forget(2, second));
        Assert.False(bindings.TryBind(2, second, 2, 2, 100, true, out _));
        Assert.Throws<ArgumentException>(() => bindings.BeginConnection(0, first));
    }
}
