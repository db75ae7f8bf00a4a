using System;
using Unity.Collections;
using Unity.Netcode;

namespace Vault
{
    /// <summary>The vault's three named messages: the host's state and effects out to the clients, the clients' acts in to the host.</summary>
    internal static class Net
    {
        const string StateMsg = "zenlebex.vault.state";
        const string FxMsg = "zenlebex.vault.fx";
        const string ActMsg = "zenlebex.vault.act";

        internal static bool IsHost => NetworkManager.Singleton != null && NetworkManager.Singleton.IsHost;

        /// <summary>
        /// Registered on every peer once the session runs; a peer only ever gets the messages
        /// meant for its side.
        /// </summary>
        internal static void Register()
        {
            var m = NetworkManager.Singleton?.CustomMessagingManager;
            if (m == null) return;
            m.RegisterNamedMessageHandler(StateMsg, OnState);
            m.RegisterNamedMessageHandler(FxMsg, OnFx);
            m.RegisterNamedMessageHandler(ActMsg, OnAct);
        }

        // Host -> clients: Puzzle.Current, whole.
        internal static void SendState()
        {
            var s = Puzzle.Current;
            if (!IsHost || s == null) return;
            using var w = new FastBufferWriter(Snapshot.MaxSize, Allocator.Temp);
            s.Write(w);
            ToClients(StateMsg, w);
        }

        internal static void BroadcastFx(Fx fx, int box)
        {
            if (!IsHost) return;
            using var w = new FastBufferWriter(8, Allocator.Temp);
            w.WriteValueSafe((byte)fx);
            w.WriteValueSafe(box);
            ToClients(FxMsg, w);
        }

        // The host's own acts go straight in; a client's go to the host.
        internal static void SendAct(Act kind, int box, ulong item)
        {
            var nm = NetworkManager.Singleton;
            if (nm == null) return;
            if (IsHost)
            {
                var me = GameNetworkManager.Instance?.localPlayerController;
                var all = StartOfRound.Instance?.allPlayerScripts;
                if (me != null && all != null) Puzzle.HostAct(Array.IndexOf(all, me), kind, box, item);
                return;
            }
            using var w = new FastBufferWriter(16, Allocator.Temp);
            w.WriteValueSafe((byte)kind);
            w.WriteValueSafe(box);
            w.WriteValueSafe(item);
            nm.CustomMessagingManager.SendNamedMessage(ActMsg, NetworkManager.ServerClientId, w, NetworkDelivery.ReliableSequenced);
        }

        static void ToClients(string name, FastBufferWriter w)
        {
            var nm = NetworkManager.Singleton;
            foreach (var id in nm.ConnectedClientsIds.ToArray())
                if (id != nm.LocalClientId) nm.CustomMessagingManager.SendNamedMessage(name, id, w, NetworkDelivery.ReliableSequenced);
        }

        static void OnState(ulong sender, FastBufferReader r)
        {
            if (IsHost) return;
            // A malformed snapshot reads as null and is dropped.
            var s = Snapshot.Read(r);
            if (s == null) { Plugin.Log.LogWarning("dropped a malformed vault state"); return; }
            Puzzle.Receive(s);
        }

        static void OnFx(ulong sender, FastBufferReader r)
        {
            if (IsHost || !r.TryBeginRead(5)) return;
            r.ReadValue(out byte fx);
            r.ReadValue(out int box);
            Puzzle.PlayFx((Fx)fx, box);
        }

        // The sender is mapped to its player, so a client can only ever act as itself.
        static void OnAct(ulong sender, FastBufferReader r)
        {
            if (!IsHost || !r.TryBeginRead(13)) return;
            r.ReadValue(out byte kind);
            r.ReadValue(out int box);
            r.ReadValue(out ulong item);
            var players = StartOfRound.Instance?.ClientPlayerList;
            if (players == null || !players.TryGetValue(sender, out var idx)) return;
            Puzzle.HostAct(idx, (Act)kind, box, item);
        }
    }
}
