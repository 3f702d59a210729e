/*
 * Ties each peer ID to its current connection object and to the one character that connection has
 * proven it owns. BeginConnection must run before TryBind. A new connection object for the same
 * peer replaces the binding and clears its character, while calls made with an outdated connection
 * object fail or return 0. Connections are compared by reference.
 */
using System;
using System.Collections.Generic;

namespace TrollCompanion.Core
{
    public sealed class PeerIdentityBindings
    {
        private sealed class Binding { internal readonly object Connection; internal long Character; internal Binding(object connection) { Connection = connection; } }
        private readonly Dictionary<long, Binding> bindings = new Dictionary<long, Binding>();

        public bool BeginConnection(long peer, object connection)
        {
            if (peer == 0) throw new ArgumentException("A connection needs a nonzero peer ID.", "peer");
            if (connection == null) throw new ArgumentNullException("connection");
            // Repeating the current connection returns false and keeps its bound character.
            Binding existing; if (bindings.TryGetValue(peer, out existing) && existing.Connection == connection) return false;
            bindings[peer] = new Binding(connection);
            return true;
        }
        public long BoundCharacter(long peer, object connection) { Binding binding; return bindings.TryGetValue(peer, out binding) && binding.Connection == connection ? binding.Character : 0; }
        public bool TryBind(long peer, object connection, long zdoCreator, long zdoOwner, long character, bool isPlayerPrefab, out string reason)
        {
            reason = String.Empty; Binding binding;
            // Checks run in order and the first failure sets reason; the player object must have
            // been both created and owned by the sending peer.
            if (peer == 0 || !bindings.TryGetValue(peer, out binding) || binding.Connection != connection) reason = "Connection is not registered.";
            else if (zdoCreator != peer) reason = "Player object was created by another connection.";
            else if (zdoOwner != peer) reason = "Player object is not owned by the sender.";
            else if (!isPlayerPrefab) reason = "Announced object is not a player prefab.";
            else if (character == 0) reason = "Character ID has not arrived in the player object yet.";
            else if (binding.Character != 0 && binding.Character != character) reason = "Character ID changed within the same connection.";
            else
            {
                // Scans every other peer so that one character is never bound to two connections;
                // the cost grows with the number of peers.
                foreach (KeyValuePair<long, Binding> existing in bindings) if (existing.Key != peer && existing.Value.Character == character) { reason = "Character is already bound to another connection."; return false; }
                binding.Character = character; return true;
            }
            return false;
        }
        public bool Forget(long peer, object connection)
        {
            // Only the connection that made the binding can remove it, so a late disconnect from a
            // replaced connection leaves the newer binding in place.
            Binding binding; if (!bindings.TryGetValue(peer, out binding) || binding.Connection != connection) return false;
            return bindings.Remove(peer);
        }
        public void Clear() { bindings.Clear(); }
    }
}
