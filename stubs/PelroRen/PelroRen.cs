// Stand-in for the native TCP component BririRio.dll and its COM interop PelroRen (PelroRen/).
// Mono has no COM, so this managed assembly, with the same name and public types, takes the place
// of both in bin/. Real TCP: Listen accepts connections, each connection reads MLLP frames
// (0x0B message 0x1C 0x0D) and raises NewMessage once per complete message; SendMessage writes one
// frame. Only the members the relay calls are here.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace PelroRen
{
    public delegate void _IConnectionFactoryEvents_ConnectionClosedEventHandler(TCPConnection connection);

    public delegate void _IConnectionFactoryEvents_NewConnectionEventHandler(TCPConnection connection);

    public delegate void _IConnectionFactoryEvents_NewMessageEventHandler(TCPConnection connection);

    public interface IConnection
    {
        string ReadMessage();
        void SendMessage(string message);
        void Disconnect();
        int Connected { get; }
        string PeerName { get; }
        string PeerAddress { get; }
    }

    public interface TCPConnection : IConnection
    {
    }

    public interface IConnectionFactory
    {
        TCPConnection Connect(string host, int port);
        void Listen(int port);
        void StopListening();
    }

    public interface _IConnectionFactoryEvents_Event
    {
        event _IConnectionFactoryEvents_NewConnectionEventHandler NewConnection;
        event _IConnectionFactoryEvents_NewMessageEventHandler NewMessage;
        event _IConnectionFactoryEvents_ConnectionClosedEventHandler ConnectionClosed;
    }

    public interface TCPConnectionFactory : IConnectionFactory, _IConnectionFactoryEvents_Event
    {
    }

    public class TCPConnectionFactoryClass : TCPConnectionFactory
    {
        private TcpListener m_listener;

        public event _IConnectionFactoryEvents_NewConnectionEventHandler NewConnection;
        public event _IConnectionFactoryEvents_NewMessageEventHandler NewMessage;
        public event _IConnectionFactoryEvents_ConnectionClosedEventHandler ConnectionClosed;

        public void Listen(int port)
        {
            if (m_listener != null)
                throw new InvalidOperationException("Already listening");
            TcpListener listener = new TcpListener(IPAddress.Any, port);
            listener.Start();
            m_listener = listener;
            Thread accept = new Thread(delegate ()
            {
                try
                {
                    while (true)
                        Open(listener.AcceptTcpClient());
                }
                catch (Exception)
                {
                    // The listening socket was closed by StopListening.
                }
            });
            accept.IsBackground = true;
            accept.Start();
        }

        public void StopListening()
        {
            if (m_listener != null)
                m_listener.Stop();
            m_listener = null;
        }

        public TCPConnection Connect(string host, int port)
        {
            return Open(new TcpClient(host, port));
        }

        private TCPConnectionClass Open(TcpClient client)
        {
            TCPConnectionClass connection = new TCPConnectionClass(client, this);
            Raise(NewConnection, connection);
            connection.StartReading();
            return connection;
        }

        internal void Raise(Delegate handler, TCPConnection connection)
        {
            if (handler == null)
                return;
            try
            {
                handler.DynamicInvoke(connection);
            }
            catch (Exception e)
            {
                // A failing sink does not stop the component, as with the native one.
                Console.Error.WriteLine(e);
            }
        }

        internal void OnMessage(TCPConnectionClass connection)
        {
            Raise(NewMessage, connection);
        }

        internal void OnClosed(TCPConnectionClass connection)
        {
            Raise(ConnectionClosed, connection);
        }
    }

    public class TCPConnectionClass : TCPConnection
    {
        private const byte StartBlock = 0x0B, EndBlock = 0x1C, CarriageReturn = 0x0D;
        private static readonly Encoding Latin1 = Encoding.GetEncoding(28591);

        private readonly TcpClient m_client;
        private readonly NetworkStream m_stream;
        private readonly TCPConnectionFactoryClass m_factory;
        private readonly IPEndPoint m_peer;
        private readonly Queue<string> m_messages = new Queue<string>();
        private volatile bool m_closed;

        internal TCPConnectionClass(TcpClient client, TCPConnectionFactoryClass factory)
        {
            m_client = client;
            m_stream = client.GetStream();
            m_factory = factory;
            m_peer = (IPEndPoint)client.Client.RemoteEndPoint;
        }

        public string ReadMessage()
        {
            lock (m_messages)
                return m_messages.Count > 0 ? m_messages.Dequeue() : null;
        }

        public void SendMessage(string message)
        {
            byte[] body = Latin1.GetBytes(message);
            byte[] frame = new byte[body.Length + 3];
            frame[0] = StartBlock;
            body.CopyTo(frame, 1);
            frame[frame.Length - 2] = EndBlock;
            frame[frame.Length - 1] = CarriageReturn;
            lock (m_stream)
                m_stream.Write(frame, 0, frame.Length);
        }

        public void Disconnect()
        {
            m_closed = true;
            m_client.Close();
        }

        public int Connected
        {
            get { return m_closed ? 0 : 1; }
        }

        public string PeerName
        {
            get
            {
                try
                {
                    return Dns.GetHostEntry(m_peer.Address).HostName;
                }
                catch (SocketException)
                {
                    return PeerAddress;
                }
            }
        }

        public string PeerAddress
        {
            get { return m_peer.Address.ToString(); }
        }

        internal void StartReading()
        {
            Thread reader = new Thread(Read);
            reader.IsBackground = true;
            reader.Start();
        }

        private void Read()
        {
            MemoryStream frame = null;
            byte[] buffer = new byte[4096];
            bool endSeen = false;
            try
            {
                int count;
                while ((count = m_stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    for (int i = 0; i < count; i++)
                    {
                        byte b = buffer[i];
                        if (b == StartBlock)
                        {
                            frame = new MemoryStream();
                            endSeen = false;
                        }
                        else if (frame == null)
                        {
                            // Bytes outside a frame are dropped.
                        }
                        else if (endSeen && b == CarriageReturn)
                        {
                            lock (m_messages)
                                m_messages.Enqueue(Latin1.GetString(frame.ToArray()));
                            frame = null;
                            m_factory.OnMessage(this);
                        }
                        else
                        {
                            if (endSeen)
                                frame.WriteByte(EndBlock);
                            endSeen = b == EndBlock;
                            if (!endSeen)
                                frame.WriteByte(b);
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Closed by Disconnect or reset by the peer.
            }
            m_closed = true;
            m_factory.OnClosed(this);
        }
    }
}
