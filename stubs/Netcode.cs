// Stand-in for the engine's netcode package (Unity.Netcode, Unity.Collections): managers in one
// process, where a client connects to the listening host on the same kind of transport, named
// messages handed to the connected peers as byte copies, network variables and spawn state.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Unity.Collections;
using UnityEngine;

namespace Unity.Collections
{
    public enum Allocator { Invalid, None, Temp, TempJob, Persistent }
}

namespace Unity.Netcode
{
    public enum NetworkDelivery { Unreliable, UnreliableSequenced, Reliable, ReliableSequenced, ReliableFragmentedSequenced }

    public abstract class NetworkTransport : MonoBehaviour { }

    public class NetworkConfig
    {
        public NetworkTransport NetworkTransport;
    }

    public class NetworkVariable<T>
    {
        public NetworkVariable(T value) { Value = value; }
        /// <summary>
        /// The value is held locally only, and setting it sends nothing to other peers, unlike
        /// Netcode, which replicates server writes to clients.
        /// </summary>
        public T Value { get; set; }
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        public bool IsSpawned { get; private set; }
        internal void SetSpawned(bool spawned) { IsSpawned = spawned; }
    }

    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;
        private static readonly List<NetworkManager> Hosts = new List<NetworkManager>();
        private readonly List<NetworkManager> clients = new List<NetworkManager>();
        private NetworkManager host;
        private ulong nextClientId = 1;

        public NetworkConfig NetworkConfig = new NetworkConfig();
        public bool IsListening { get; private set; }
        public bool IsServer { get; private set; }
        public ulong LocalClientId { get; private set; }
        public CustomMessagingManager CustomMessagingManager { get; private set; }
        /// <summary>Answers whether a client asking to join is let in.</summary>
        public Func<ulong, bool> ConnectionApprovalCallback;
        public event Action<ulong> OnClientConnectedCallback;
        public event Action<ulong> OnClientDisconnectCallback;

        /// <summary>
        /// The configured transport is never started here, and no connect callback fires for the
        /// host's own client, unlike Netcode.
        /// </summary>
        public bool StartHost()
        {
            if (IsListening) return false;
            Listen(true, ServerClientId);
            Hosts.Add(this);
            return true;
        }

        /// <summary>Connects to the listening host on the same kind of transport, if it approves.</summary>
        public bool StartClient()
        {
            // Approval runs at once and a rejection makes this return false, whereas Netcode
            // returns as soon as the client starts and approves or rejects the connection later.
            if (IsListening || NetworkConfig.NetworkTransport == null) return false;
            NetworkManager server = Hosts.FirstOrDefault(candidate => candidate.NetworkConfig.NetworkTransport != null &&
                candidate.NetworkConfig.NetworkTransport.GetType() == NetworkConfig.NetworkTransport.GetType());
            if (server == null) return false;
            ulong clientId = server.nextClientId++;
            if (server.ConnectionApprovalCallback != null && !server.ConnectionApprovalCallback(clientId)) return false;
            Listen(false, clientId);
            host = server;
            server.clients.Add(this);
            server.OnClientConnectedCallback?.Invoke(clientId);
            return true;
        }

        public void Shutdown()
        {
            foreach (NetworkManager client in clients.ToList()) client.Shutdown();
            if (host != null && host.clients.Remove(this)) host.OnClientDisconnectCallback?.Invoke(LocalClientId);
            if (IsServer) OnClientDisconnectCallback?.Invoke(ServerClientId);
            Hosts.Remove(this);
            host = null;
            IsListening = IsServer = false;
            CustomMessagingManager = null;
        }

        private void Listen(bool server, ulong clientId)
        {
            IsListening = true;
            IsServer = server;
            LocalClientId = clientId;
            CustomMessagingManager = new CustomMessagingManager(this);
        }

        internal IEnumerable<NetworkManager> ConnectedClients => clients;
        internal NetworkManager Host => host;

        private void OnDestroy() { Shutdown(); }
    }

    public class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

        private readonly NetworkManager owner;
        private readonly Dictionary<string, HandleNamedMessageDelegate> handlers =
            new Dictionary<string, HandleNamedMessageDelegate>();

        internal CustomMessagingManager(NetworkManager owner) { this.owner = owner; }

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) { handlers[name] = callback; }
        public void UnregisterNamedMessageHandler(string name) { handlers.Remove(name); }

        /// <summary>Server only: every connected client's handler gets its own copy, sent by the server.</summary>
        public void SendNamedMessageToAll(string messageName, FastBufferWriter messageStream, NetworkDelivery networkDelivery)
        {
            if (!owner.IsServer) throw new InvalidOperationException("Only the server can send to all clients.");
            foreach (NetworkManager client in owner.ConnectedClients.ToList())
                client.CustomMessagingManager?.Deliver(messageName, NetworkManager.ServerClientId, messageStream.ToArray());
        }

        /// <summary>Sends to one peer: a client reaches the server, the server reaches one of its clients.</summary>
        public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream,
            NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            NetworkManager target = owner.IsServer
                ? owner.ConnectedClients.FirstOrDefault(client => client.LocalClientId == clientId)
                : owner.Host;
            // Delivery is an immediate in-process call that ignores networkDelivery, unlike
            // Netcode, which sends the bytes through the transport.
            target?.CustomMessagingManager?.Deliver(messageName, owner.LocalClientId, messageStream.ToArray());
        }

        private void Deliver(string messageName, ulong sender, byte[] payload)
        {
            if (handlers.TryGetValue(messageName, out HandleNamedMessageDelegate handler))
                handler(sender, new FastBufferReader(payload));
        }
    }

    public struct FastBufferWriter : IDisposable
    {
        private readonly MemoryStream buffer;
        private readonly int capacity;

        public FastBufferWriter(int size, Allocator allocator, int maxSize = -1)
        {
            buffer = new MemoryStream();
            capacity = Math.Max(size, maxSize);
        }

        public void WriteValueSafe(in int value)
        {
            if (buffer.Length + sizeof(int) > capacity) throw new OverflowException("Writing past the end of the buffer.");
            buffer.Write(BitConverter.GetBytes(value), 0, sizeof(int));
        }

        public byte[] ToArray() { return buffer.ToArray(); }
        /// <summary>
        /// Frees nothing, since the buffer is a managed stream, whereas Netcode's writer releases
        /// its allocation here.
        /// </summary>
        public void Dispose() { }
    }

    public struct FastBufferReader
    {
        private readonly byte[] bytes;
        private readonly int[] cursor;

        public FastBufferReader(byte[] payload)
        {
            bytes = payload;
            cursor = new int[1];
        }

        public int Length => bytes.Length;
        public int Position => cursor[0];

        public void ReadValueSafe(out int value)
        {
            if (cursor[0] + sizeof(int) > bytes.Length) throw new OverflowException("Reading past the end of the buffer.");
            value = BitConverter.ToInt32(bytes, cursor[0]);
            cursor[0] += sizeof(int);
        }
    }
}
