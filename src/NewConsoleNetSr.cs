using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.SmProPub.Event;
using System.Text;
using System.Threading;
using ConsoleG.Network.Server;

namespace ConsoleG.Network.Server {
    public class ServerSenderAdd : ObjectEvent {
        public Socket Sender { get; set; }
    }
    public class NetWorkException : ObjectEvent {
        public Exception Exception { get; set; }
    }
}

namespace ConsoleG.Network {
    public class ServerBindAbout {
        /// <summary>The key that each client must send as its first line.</summary>
        public string ServerCAI { get; set; }
    }
    /// <summary>
    /// Listens on IPBlind and admits the clients that send the key of ServerBindAbout.
    /// </summary>
    public class NewConsoleNetSr {
        public ServerBindAbout ServerBindAbout { get; } = new ServerBindAbout();
        public IPEndPoint IPBlind { get; set; }
        public event EventHandler<ObjectEvent> NewSender;
        public event EventHandler<ObjectEvent> ExceptionHappen;

        /// <summary>
        /// Starts listening and returns. Accepting runs on a thread of its own, not on the thread
        /// pool, whose threads Program's log handlers hold for seconds.
        /// </summary>
        public void StartConnentAnys() {
            TcpListener listener = new TcpListener(IPBlind);
            listener.Start();
            new Thread(() => {
                while (true) {
                    try {
                        Socket client = listener.AcceptSocket();
                        new Thread(() => Admit(client)).Start();
                    } catch (Exception ex) {
                        ExceptionHappen?.Invoke(this, new NetWorkException { Exception = ex });
                    }
                }
            }).Start();
        }
        void Admit(Socket client) {
            try {
                if (ReadLine(client) != ServerBindAbout.ServerCAI) {
                    throw new Exception(client.RemoteEndPoint + " : CAI key refused");
                }
            } catch (Exception ex) {
                client.Close();
                ExceptionHappen?.Invoke(this, new NetWorkException { Exception = ex });
                return;
            }
            NewSender?.Invoke(this, new ServerSenderAdd { Sender = client });
        }
        /// <summary>
        /// Reads one line, a byte at a time so that nothing after its "\n" is taken from the
        /// socket. Throws when the connection ends first.
        /// </summary>
        internal static string ReadLine(Socket socket) {
            byte[] one = new byte[1];
            List<byte> line = new List<byte>();
            while (socket.Receive(one) == 1) {
                if (one[0] == '\n') return Encoding.UTF8.GetString(line.ToArray()).TrimEnd('\r');
                line.Add(one[0]);
            }
            throw new EndOfStreamException();
        }
    }
}
