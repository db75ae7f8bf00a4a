// Stand-in for Unity Netcode for GameObjects (Unity.Netcode): a NetworkManager that is host or
// client, network prefabs by GlobalObjectIdHash, spawned objects by NetworkObjectId, named
// messages, and ClientRpc/ServerRpc calls. Everything that must reach the other peer goes into
// Outbox as bytes; the program carries them to the other peer's Receive.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace Unity.Netcode
{
    public enum NetworkDelivery { ReliableSequenced }

    public class NetworkPrefab { public GameObject Prefab; }
    public class NetworkPrefabs { public List<NetworkPrefab> Prefabs { get; } = new(); }
    public class NetworkConfig { public NetworkPrefabs Prefabs { get; } = new(); }

    public class NetworkSpawnManager
    {
        internal ulong NextId = 1;
        public Dictionary<ulong, NetworkObject> SpawnedObjects { get; } = new();
    }

    public class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);
        readonly Dictionary<string, HandleNamedMessageDelegate> _handlers = new();
        readonly NetworkManager _nm;
        internal CustomMessagingManager(NetworkManager nm) { _nm = nm; }

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => _handlers[name] = callback;

        /// <summary>
        /// The delivery argument is ignored: every message to the other peer goes on the Outbox in
        /// send order. Netcode instead sends by the chosen delivery.
        /// </summary>
        public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            if (clientId == _nm.LocalClientId) { Handle(_nm.LocalClientId, messageName, messageStream.ToArray()); return; }
            _nm.Send(w => { w.Write((byte)1); w.Write(messageName); var b = messageStream.ToArray(); w.Write(b.Length); w.Write(b); });
        }

        internal void Handle(ulong sender, string name, byte[] bytes)
        {
            if (_handlers.TryGetValue(name, out var h)) h(sender, new FastBufferReader(bytes, Collections.Allocator.Temp));
        }
    }

    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;
        public static NetworkManager Singleton { get; private set; }

        public bool IsServer { get; private set; }
        public bool IsClient { get; private set; }
        public bool IsHost => IsServer && IsClient;
        public ulong LocalClientId { get; private set; }
        public List<ulong> ConnectedClientsIds { get; } = new();
        public NetworkConfig NetworkConfig { get; } = new();
        public NetworkSpawnManager SpawnManager { get; } = new();
        public CustomMessagingManager CustomMessagingManager { get; private set; }

        /// <summary>Not Netcode's: the bytes waiting to go to the other peer.</summary>
        public readonly Queue<byte[]> Outbox = new();
        /// <summary>Not Netcode's: the id of the peer at the other end (the server, or the one client).</summary>
        ulong _remote;

        void Awake()
        {
            Singleton = this;
            CustomMessagingManager = new CustomMessagingManager(this);
        }

        public bool StartHost()
        {
            IsServer = IsClient = true;
            LocalClientId = ServerClientId;
            ConnectedClientsIds.Add(ServerClientId);
            return true;
        }

        /// <summary>A client with the id the server gave it.</summary>
        public bool StartClient(ulong id)
        {
            IsClient = true;
            LocalClientId = id;
            _remote = ServerClientId;
            return true;
        }

        /// <summary>Not Netcode's: on the host, the client that joined.</summary>
        public void ClientConnected(ulong id)
        {
            ConnectedClientsIds.Add(id);
            _remote = id;
        }

        public void AddNetworkPrefab(GameObject prefab) => NetworkConfig.Prefabs.Prefabs.Add(new NetworkPrefab { Prefab = prefab });

        internal bool HasRemote => IsServer ? ConnectedClientsIds.Count > 1 : IsClient;

        internal void Send(Action<BinaryWriter> write)
        {
            if (!HasRemote) return;
            var ms = new MemoryStream();
            using (var w = new BinaryWriter(ms)) write(w);
            Outbox.Enqueue(ms.ToArray());
        }

        /// <summary>Not Netcode's: bytes from the other peer, handled in the order they were sent.</summary>
        public void Receive(byte[] frame)
        {
            using var r = new BinaryReader(new MemoryStream(frame));
            switch (r.ReadByte())
            {
                case 1:
                    var name = r.ReadString();
                    CustomMessagingManager.Handle(_remote, name, r.ReadBytes(r.ReadInt32()));
                    break;
                case 2:
                    uint hash = r.ReadUInt32(); ulong id = r.ReadUInt64(), owner = r.ReadUInt64();
                    var pos = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                    var rot = new Quaternion(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                    var prefab = NetworkConfig.Prefabs.Prefabs.Select(p => p.Prefab).FirstOrDefault(p => p != null && p.GetComponent<NetworkObject>()?.Hash == hash);
                    if (prefab == null) { Engine.Print($"netcode: no network prefab with hash {hash}"); break; }
                    var no = Instantiate(prefab, pos, rot).GetComponent<NetworkObject>();
                    no.Spawned(id, owner);
                    break;
                case 3:
                    if (SpawnManager.SpawnedObjects.TryGetValue(r.ReadUInt64(), out var gone)) gone.Despawn();
                    break;
                case 4:
                    ulong target = r.ReadUInt64(); int index = r.ReadInt32(); var method = r.ReadString();
                    if (SpawnManager.SpawnedObjects.TryGetValue(target, out var obj))
                        obj.GetComponents<NetworkBehaviour>()[index].ReceiveRpc(method, r);
                    break;
            }
        }
    }

    public class NetworkObject : MonoBehaviour
    {
        // Baked into each prefab by the editor; set through reflection for prefabs made at runtime.
        uint GlobalObjectIdHash;
        internal uint Hash => GlobalObjectIdHash;

        public ulong NetworkObjectId { get; private set; }
        public ulong OwnerClientId { get; set; }
        public bool IsSpawned { get; private set; }
        /// <summary>
        /// Nothing in this stub reads AutoObjectParentSync. In Netcode, while it is true,
        /// reparenting a spawned object is synced to the other peers.
        /// </summary>
        public bool AutoObjectParentSync { get; set; } = true;

        /// <summary>Not Netcode's: a scene object, spawned under the same id on every peer as the session starts.</summary>
        public void SpawnAsSceneObject(ulong id, ulong owner) => Spawned(id, owner);

        internal void Spawned(ulong id, ulong owner)
        {
            NetworkObjectId = id; OwnerClientId = owner; IsSpawned = true;
            NetworkManager.Singleton.SpawnManager.SpawnedObjects[id] = this;
        }

        /// <summary>
        /// destroyWithScene is passed on but never used. In Netcode it decides whether the object
        /// is destroyed when its scene unloads.
        /// </summary>
        public void Spawn(bool destroyWithScene = false) => SpawnWithOwnership(NetworkManager.ServerClientId, destroyWithScene);

        /// <summary>
        /// Spawning an object that is already spawned gives it a fresh id and sends it again.
        /// Netcode instead throws SpawnStateException.
        /// </summary>
        public void SpawnWithOwnership(ulong clientId, bool destroyWithScene = false)
        {
            var nm = NetworkManager.Singleton;
            if (!nm.IsServer) throw new NotServerException("Only server can spawn NetworkObjects");
            Spawned(nm.SpawnManager.NextId++, clientId);
            var p = transform.position; var q = transform.rotation;
            nm.Send(w => { w.Write((byte)2); w.Write(GlobalObjectIdHash); w.Write(NetworkObjectId); w.Write(OwnerClientId); w.Write(p.x); w.Write(p.y); w.Write(p.z); w.Write(q.x); w.Write(q.y); w.Write(q.z); w.Write(q.w); });
        }

        public void Despawn(bool destroy = true)
        {
            // On a client this removes and destroys the object locally and sends nothing.
            // Netcode's Despawn throws NotServerException when it is not called on the server.
            var nm = NetworkManager.Singleton;
            if (!IsSpawned) return;
            IsSpawned = false;
            nm.SpawnManager.SpawnedObjects.Remove(NetworkObjectId);
            if (nm.IsServer) nm.Send(w => { w.Write((byte)3); w.Write(NetworkObjectId); });
            if (destroy) Destroy(gameObject);
        }
    }

    public class NotServerException : Exception { public NotServerException(string m) : base(m) { } }

    public class NetworkBehaviour : MonoBehaviour
    {
        public NetworkObject NetworkObject => GetComponentInParent<NetworkObject>();
        public ulong NetworkObjectId => NetworkObject != null ? NetworkObject.NetworkObjectId : 0;
        public bool IsServer => NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer;
        public bool IsOwner => NetworkObject != null && NetworkManager.Singleton != null && NetworkObject.OwnerClientId == NetworkManager.Singleton.LocalClientId;

        /// <summary>Not Netcode's: an RPC of this behaviour from the other peer, its arguments to read.</summary>
        protected internal virtual void ReceiveRpc(string method, BinaryReader args) { }

        /// <summary>
        /// Not Netcode's: sends an RPC of this behaviour to the other peer, its arguments written
        /// by the caller; it arrives at the other peer's ReceiveRpc.
        /// </summary>
        protected void SendRpc(string method, Action<BinaryWriter> args)
        {
            var nm = NetworkManager.Singleton; var no = NetworkObject;
            if (nm == null || no == null || !no.IsSpawned) return;
            int index = Array.IndexOf(no.GetComponents<NetworkBehaviour>(), this);
            nm.Send(w => { w.Write((byte)4); w.Write(no.NetworkObjectId); w.Write(index); w.Write(method); args?.Invoke(w); });
        }
    }

    public struct NetworkObjectReference
    {
        public ulong NetworkObjectId { get; }
        public NetworkObjectReference(NetworkObject no) { NetworkObjectId = no.NetworkObjectId; }
        public NetworkObjectReference(ulong id) { NetworkObjectId = id; }
        public static implicit operator NetworkObjectReference(NetworkObject no) => new(no);
        public bool TryGet(out NetworkObject networkObject, NetworkManager networkManager = null) =>
            (networkManager ?? NetworkManager.Singleton).SpawnManager.SpawnedObjects.TryGetValue(NetworkObjectId, out networkObject);
    }
}
