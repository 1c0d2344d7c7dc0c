// Stand-in for Unity's UNet networking and R2API's Networking module: one loopback TCP connection between a host
// process and a client process; messages travel with a real Serialize/Deserialize round trip, game objects by netId.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using R2API.Networking;
using R2API.Networking.Interfaces;

namespace UnityEngine.Networking
{
    public class NetworkBehaviour : MonoBehaviour
    {
        public uint netId;
        public NetworkConnection connectionToClient;
    }

    public sealed class NetworkConnection
    {
        internal TcpClient client;

        internal void Send(byte[] data)
        {
            var writer = new BinaryWriter(client.GetStream());
            writer.Write(data.Length);
            writer.Write(data);
            writer.Flush();
        }

        internal bool Closed => client.Client.Poll(0, SelectMode.SelectRead) && client.Available == 0;
    }

    public static class NetworkServer
    {
        /// <summary>
        /// Settable, and true from the start even with no listener; in UNet it is read-only and
        /// true only while a server runs.
        /// </summary>
        public static bool active { get; set; } = true;
        public static event Action<NetworkConnection> onConnect, onDisconnect;
        internal static readonly List<NetworkConnection> Connections = new();
        internal static NetworkConnection ToServer;
        private static TcpListener _listener;

        public static void Listen(string address, int port)
        {
            _listener = new TcpListener(IPAddress.Parse(address), port);
            _listener.Start();
        }

        /// <summary>
        /// UNet connects through NetworkClient; here the connection sits on NetworkServer and turns
        /// active off.
        /// </summary>
        public static void Connect(string address, int port)
        {
            ToServer = new NetworkConnection { client = new TcpClient(address, port) };
            active = false;
        }

        private static IEnumerable<NetworkConnection> Remote => ToServer == null ? Connections : Connections.Append(ToServer);

        internal static bool TrafficPending => _listener?.Pending() == true || Remote.Any(c => c.client.Available > 0 || c.Closed);

        internal static void Poll()
        {
            while (_listener?.Pending() == true)
            {
                var connection = new NetworkConnection { client = _listener.AcceptTcpClient() };
                Connections.Add(connection);
                onConnect?.Invoke(connection);
            }
            foreach (var connection in Remote.ToArray())
            {
                var reader = new BinaryReader(connection.client.GetStream());
                while (connection.client.Available > 0)
                    NetworkingAPI.Receive(reader.ReadBytes(reader.ReadInt32()));
                if (!connection.Closed) continue;
                connection.client.Close();
                Connections.Remove(connection);
                if (connection == ToServer) ToServer = null;
                onDisconnect?.Invoke(connection);
            }
        }
    }

    public sealed class NetworkWriter
    {
        private readonly MemoryStream _stream = new();
        private readonly BinaryWriter _writer;
        public NetworkWriter() => _writer = new BinaryWriter(_stream);
        /// <summary>
        /// The id comes from the first NetworkBehaviour on the object, or 0 if there is none; UNet
        /// writes the NetworkIdentity's netId.
        /// </summary>
        public void Write(GameObject value) => _writer.Write(value == null ? 0u : value.GetComponent<NetworkBehaviour>()?.netId ?? 0u);
        public void Write(byte value) => _writer.Write(value);
        public void Write(int value) => _writer.Write(value);
        public void Write(float value) => _writer.Write(value);
        internal void Write(string value) => _writer.Write(value);
        internal byte[] ToArray() => _stream.ToArray();
    }

    public sealed class NetworkReader
    {
        private readonly BinaryReader _reader;
        internal NetworkReader(byte[] data) => _reader = new BinaryReader(new MemoryStream(data));

        public GameObject ReadGameObject()
        {
            var id = _reader.ReadUInt32();
            var found = Stubs.Engine.Behaviours.OfType<NetworkBehaviour>().FirstOrDefault(b => id != 0 && b.netId == id);
            return found?.gameObject;
        }

        public byte ReadByte() => _reader.ReadByte();
        public int ReadInt32() => _reader.ReadInt32();
        public float ReadSingle() => _reader.ReadSingle();
        internal string ReadString() => _reader.ReadString();
    }
}

namespace R2API.Networking
{
    [Flags]
    public enum NetworkDestination : byte { Clients = 1, Server = 2 }

    public static class NetworkingAPI
    {
        private static readonly Dictionary<string, Type> Types = new();

        public static void RegisterMessageType<T>() where T : INetMessage, new() => Types[typeof(T).FullName] = typeof(T);

        internal static byte[] Pack(INetMessage message)
        {
            var writer = new UnityEngine.Networking.NetworkWriter();
            writer.Write(message.GetType().FullName);
            message.Serialize(writer);
            return writer.ToArray();
        }

        internal static void Receive(byte[] data)
        {
            var reader = new UnityEngine.Networking.NetworkReader(data);
            if (!Types.TryGetValue(reader.ReadString(), out var type)) return;
            var message = (INetMessage)Activator.CreateInstance(type, true);
            message.Deserialize(reader);
            message.OnReceived();
        }
    }
}

namespace R2API.Networking.Interfaces
{
    using UnityEngine.Networking;

    public interface ISerializableObject
    {
        void Serialize(NetworkWriter writer);
        void Deserialize(NetworkReader reader);
    }

    public interface INetMessage : ISerializableObject
    {
        void OnReceived();
    }

    public static class NetMessageExtensions
    {
        public static void Send(this INetMessage message, NetworkDestination destination)
        {
            var data = NetworkingAPI.Pack(message);
            if (!NetworkServer.active)
            {
                if ((destination & NetworkDestination.Server) != 0) NetworkServer.ToServer?.Send(data);
                return;
            }
            if ((destination & NetworkDestination.Clients) != 0)
                foreach (var connection in NetworkServer.Connections) connection.Send(data);
            NetworkingAPI.Receive(data);
        }

        public static void Send(this INetMessage message, NetworkConnection target) => target.Send(NetworkingAPI.Pack(message));
    }
}
