// Stand-in for Unity's UNET networking: a server and clients over TCP on 127.0.0.1, messages with
// a short id and a body written by MessageBase, handlers run on the main thread during the frame.
// The host's own client is the local connection (hostId -1) and needs no socket.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace UnityEngine.Networking
{
    /// <summary>
    /// Sends each message over a socket as body length, id and body, or hands it straight over on
    /// the local pair. Reader threads queue what arrives in Dispatch.Inbox, which is emptied before
    /// each frame's update so that handlers run on the main thread.
    /// </summary>
    public delegate void NetworkMessageDelegate(NetworkMessage netMsg);

    public struct NetworkInstanceId
    {
        public uint Value;
        public NetworkInstanceId(uint value) { Value = value; }
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        public bool hasAuthority { get; set; }
    }

    public class NetworkIdentity : MonoBehaviour
    {
        private static uint nextId;
        /// <summary>
        /// The id is set when the component is made, while Unity gives netId only when the object
        /// is spawned.
        /// </summary>
        public NetworkInstanceId netId { get; private set; } = new NetworkInstanceId(++nextId);
    }

    public abstract class MessageBase
    {
        public virtual void Serialize(NetworkWriter writer) { }
        public virtual void Deserialize(NetworkReader reader) { }
    }

    public class NetworkWriter
    {
        private readonly MemoryStream stream = new MemoryStream();
        private readonly BinaryWriter writer;
        public NetworkWriter() { writer = new BinaryWriter(stream); }
        public void Write(int value) { writer.Write(value); }
        public void Write(float value) { writer.Write(value); }
        public byte[] ToArray() { writer.Flush(); return stream.ToArray(); }
    }

    public class NetworkReader
    {
        private readonly BinaryReader reader;
        public NetworkReader(byte[] data) { reader = new BinaryReader(new MemoryStream(data)); }
        public int ReadInt32() { return reader.ReadInt32(); }
        public float ReadSingle() { return reader.ReadSingle(); }
    }

    public class NetworkMessage
    {
        public short msgType;
        public NetworkConnection conn;
        public NetworkReader reader;

        public T ReadMessage<T>() where T : MessageBase, new()
        {
            T msg = new T();
            msg.Deserialize(reader);
            return msg;
        }
    }

    /// <summary>One end of a link: a socket, or for the host's own client the local loop.</summary>
    public class NetworkConnection
    {
        public int hostId;
        internal TcpClient socket;
        // Where messages sent on a local connection arrive.
        internal Action<short, byte[]> local;

        public bool Send(short msgType, MessageBase msg)
        {
            NetworkWriter w = new NetworkWriter();
            msg.Serialize(w);
            byte[] body = w.ToArray();
            if (local != null) { local(msgType, body); return true; }
            try
            {
                lock (this)
                {
                    BinaryWriter bw = new BinaryWriter(socket.GetStream());
                    bw.Write(body.Length);
                    bw.Write(msgType);
                    bw.Write(body);
                    bw.Flush();
                }
                return true;
            }
            catch (Exception) { return false; }
        }

        // Reads framed messages until the socket closes, queueing them for the main thread.
        internal void ReadLoop(Action<NetworkConnection, short, byte[]> received)
        {
            new Thread(() =>
            {
                try
                {
                    BinaryReader br = new BinaryReader(socket.GetStream());
                    while (true)
                    {
                        int length = br.ReadInt32();
                        short type = br.ReadInt16();
                        received(this, type, br.ReadBytes(length));
                    }
                }
                catch (Exception) { received(this, -1, null); }
            }) { IsBackground = true }.Start();
        }
    }

    internal static class Dispatch
    {
        internal static readonly ConcurrentQueue<Action> Inbox = new ConcurrentQueue<Action>();

        static Dispatch()
        {
            Engine.BeforeUpdate += () => { Action a; while (Inbox.TryDequeue(out a)) a(); };
        }

        // Touching the class on the main thread hooks the inbox into the frame.
        internal static void Start() { }

        internal static void Deliver(Dictionary<short, NetworkMessageDelegate> handlers, NetworkConnection conn, short type, byte[] body)
        {
            NetworkMessageDelegate h;
            if (handlers.TryGetValue(type, out h))
                h(new NetworkMessage { msgType = type, conn = conn, reader = new NetworkReader(body) });
        }
    }

    public static class NetworkServer
    {
        private static readonly Dictionary<short, NetworkMessageDelegate> handlers = new Dictionary<short, NetworkMessageDelegate>();
        private static readonly List<NetworkConnection> links = new List<NetworkConnection>();
        private static TcpListener listener;

        public static bool active { get; private set; }
        public static ReadOnlyCollection<NetworkConnection> connections { get { return links.AsReadOnly(); } }

        public static void RegisterHandler(short msgType, NetworkMessageDelegate handler) { handlers[msgType] = handler; }

        internal static void Receive(NetworkConnection conn, short type, byte[] body)
        {
            Dispatch.Inbox.Enqueue(() =>
            {
                // No Connect or Disconnect message reaches handlers here, since a closed link is
                // only dropped from connections. Unity calls the handlers registered for those
                // types.
                if (type < 0) links.Remove(conn);
                else Dispatch.Deliver(handlers, conn, type, body);
            });
        }

        /// <summary>Listens on 127.0.0.1 at the given port.</summary>
        public static bool Listen(int port)
        {
            Dispatch.Start();
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            active = true;
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        TcpClient socket = listener.AcceptTcpClient();
                        socket.NoDelay = true;
                        NetworkConnection conn = new NetworkConnection { hostId = 0, socket = socket };
                        Dispatch.Inbox.Enqueue(() => links.Add(conn));
                        conn.ReadLoop(Receive);
                    }
                }
                catch (Exception) { }
            }) { IsBackground = true }.Start();
            return true;
        }

        internal static void AddLocal(NetworkConnection conn) { links.Insert(0, conn); }
    }

    public class NetworkClient
    {
        private readonly Dictionary<short, NetworkMessageDelegate> handlers = new Dictionary<short, NetworkMessageDelegate>();
        private NetworkConnection connection;

        public void RegisterHandler(short msgType, NetworkMessageDelegate handler) { handlers[msgType] = handler; }

        public bool Send(short msgType, MessageBase msg) { return connection != null && connection.Send(msgType, msg); }

        /// <summary>
        /// This blocks and throws once the tries run out, while Unity's Connect returns at once and
        /// reports the outcome through the Connect or Disconnect handler.
        /// </summary>
        public void Connect(string serverIp, int serverPort)
        {
            Dispatch.Start();
            // The server may still be coming up: tries again for ten seconds.
            TcpClient socket = null;
            for (int tries = 100; socket == null; tries--)
            {
                try { socket = new TcpClient(serverIp, serverPort); }
                catch (SocketException) { if (tries == 0) throw; Thread.Sleep(100); }
            }
            socket.NoDelay = true;
            connection = new NetworkConnection { hostId = 0, socket = socket };
            connection.ReadLoop((conn, type, body) => Dispatch.Inbox.Enqueue(() =>
            {
                if (type >= 0) Dispatch.Deliver(handlers, conn, type, body);
            }));
        }

        /// <summary>The host's own client: its messages go straight to the server, and back.</summary>
        public static NetworkClient ConnectLocalServer()
        {
            Dispatch.Start();
            NetworkClient client = new NetworkClient();
            NetworkConnection toClient = new NetworkConnection { hostId = -1 };
            toClient.local = (type, body) => Dispatch.Inbox.Enqueue(() => Dispatch.Deliver(client.handlers, toClient, type, body));
            NetworkServer.AddLocal(toClient);
            client.connection = new NetworkConnection { hostId = -1 };
            client.connection.local = (type, body) => NetworkServer.Receive(toClient, type, body);
            return client;
        }
    }
}
