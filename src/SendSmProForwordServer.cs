using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.SmProPub.Event;
using System.Text;
using System.Threading;
using ConsoleG.Network.Server;

namespace ConsoleG.Network.SmProForword {
    public class EventSmProForwordSocketStatus : ObjectEvent {
        public Socket Sender { get; set; }
        public int RemotePort { get; set; }
        public int PassbyPort { get; set; }
    }
    public class EventSmProForwordUserSocketBind : EventSmProForwordSocketStatus {
        public Socket SocketUser { get; set; }
    }
    public class EventSmProForwordException : ObjectEvent {
        public Socket Sender { get; set; }
        public Exception Exception { get; set; }
    }
    /// <summary>
    /// Opens the remote port that each admitted client asks for, and forwards each user of that
    /// port to the client through a connection that the client opens to its passby port.
    /// </summary>
    public class SendSmProForwordServer {
        readonly NewConsoleNetSr Net;
        // Each pair is a user's socket and the passby connection that the client opened for it.
        readonly List<Socket[]> SendList = new List<Socket[]>();
        /// <summary>Milliseconds to wait after each pass over the send list.</summary>
        public int SendListSleep { get; set; }
        public event EventHandler<ObjectEvent> RemotePortStatusFinish;
        public event EventHandler<ObjectEvent> ExceptionForword;
        public event EventHandler<ObjectEvent> ForwordRemoteUserConnent;

        public SendSmProForwordServer(NewConsoleNetSr net) {
            Net = net;
        }
        public void Blind() {
            Net.NewSender += (sender, e) => new Thread(() => Forword(((ServerSenderAdd)e).Sender)).Start();
            new Thread(Send).Start();
        }
        // Lasts as long as the client's connection.
        void Forword(Socket client) {
            TcpListener remote = null, passby = null;
            BlockingCollection<Socket> users = new BlockingCollection<Socket>();
            try {
                IPAddress address = Net.IPBlind.Address;
                remote = new TcpListener(address, int.Parse(NewConsoleNetSr.ReadLine(client)));
                remote.Start();
                passby = new TcpListener(address, 0);
                passby.Start();
                int port = ((IPEndPoint)remote.LocalEndpoint).Port, passbyPort = ((IPEndPoint)passby.LocalEndpoint).Port;
                client.Send(Encoding.UTF8.GetBytes(port + " " + passbyPort + "\n"));
                RemotePortStatusFinish?.Invoke(this, new EventSmProForwordSocketStatus { Sender = client, RemotePort = port, PassbyPort = passbyPort });
                Accept(remote, user => {
                    users.Add(user);
                    client.Send(Encoding.UTF8.GetBytes(user.RemoteEndPoint + "\n"));
                    ForwordRemoteUserConnent?.Invoke(this, new EventSmProForwordUserSocketBind { Sender = client, SocketUser = user, RemotePort = port, PassbyPort = passbyPort });
                });
                // The next passby connection belongs to the user who has waited longest.
                Accept(passby, link => {
                    Socket[] pair = { users.Take(), link };
                    lock (SendList) SendList.Add(pair);
                });
                while (true) NewConsoleNetSr.ReadLine(client);
            } catch (Exception ex) {
                ExceptionForword?.Invoke(this, new EventSmProForwordException { Sender = client, Exception = ex });
            }
            remote?.Stop();
            passby?.Stop();
            users.CompleteAdding();
            Shut(client);
        }
        static void Accept(TcpListener listener, Action<Socket> take) {
            new Thread(() => {
                try {
                    while (true) take(listener.AcceptSocket());
                } catch { }
            }).Start();
        }
        void Send() {
            byte[] buffer = new byte[65536];
            while (true) {
                lock (SendList) {
                    foreach (Socket[] pair in SendList.ToArray()) {
                        if (Move(pair[0], pair[1], buffer) && Move(pair[1], pair[0], buffer)) continue;
                        Shut(pair[0]);
                        Shut(pair[1]);
                        SendList.Remove(pair);
                    }
                }
                Thread.Sleep(SendListSleep);
            }
        }
        // Moves what from has received to to; false once from has closed.
        static bool Move(Socket from, Socket to, byte[] buffer) {
            try {
                if (!from.Poll(0, SelectMode.SelectRead)) return true;
                int n = from.Receive(buffer);
                to.Send(buffer, n, SocketFlags.None);
                return n > 0;
            } catch (SocketException) {
                return false;
            }
        }
        // A socket that an event handed out is shut down, not disposed: Program's handlers read
        // its RemoteEndPoint later.
        static void Shut(Socket socket) {
            try {
                socket.Shutdown(SocketShutdown.Both);
            } catch (SocketException) { }
        }
    }
}
