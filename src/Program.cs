/*
 * Reads JSON settings from work.ini, opens a new log file, and sets up a network server with a
 * forwarding service built on it. It then waits on the console for a command to stop. Each event
 * handler hands its work to a pool task, so the code raising the event does not wait for console
 * or disk output. Those tasks share one FileStream and one flag, which WaitWrite takes and each
 * task clears afterwards, so their lines are written one at a time. Setup runs in a fixed order:
 * settings, log file, server settings, forwarding service, handlers, and only then
 * StartConnentAnys.
 */
using Newtonsoft.Json;
using System;
using System.IO;
using System.Net;
using System.SmProPub.Event;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ConsoleG.Network;
using ConsoleG.Network.Server;
using ConsoleG.Network.SmProForword;

namespace ServerSmProForword {
    class Program {
        /// <summary>
        /// Main never returns on its own: the loop at its end either exits the process on a command
        /// or sleeps for good once input ends.
        /// </summary>
        static void Main(string[] args) {
            Console.WriteLine("Read...");
            // The path is relative, so work.ini is looked up in the working directory. Although
            // named .ini, it must hold JSON whose keys match the HED properties. A missing file or
            // bad JSON throws here, before anything is started.
            HED hS = JsonConvert.DeserializeObject<HED>(File.ReadAllText("work.ini"));
            // ToFileTime gives 100-nanosecond ticks, so each start gets a new file name under
            // LogPath. FileShare.ReadWrite lets the log be opened elsewhere while the server holds
            // it. A buffer of 1 puts each line on disk at once, before Environment.Exit.
            FileStream frr = new FileStream(hS.LogPath + "/" + DateTime.Now.ToFileTime().ToString() + ".log", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite, 1);
            Console.WriteLine("Builing Server... [" + hS.IPAdress + "] - " + hS.Port.ToString());
            NewConsoleNetSr NewNet = new NewConsoleNetSr();
            NewNet.ServerBindAbout.ServerCAI = hS.CAIConnent;
            // IPAddress.Parse takes only a literal address, not a host name, and throws on
            // malformed text.
            NewNet.IPBlind = new IPEndPoint(IPAddress.Parse(hS.IPAdress), hS.Port);
            // The forwarding service gets the same server object, so its settings and its Blind
            // call are made before that server starts listening.
            SendSmProForwordServer sendSmProForward = new SendSmProForwordServer(NewNet);
            sendSmProForward.SendListSleep = hS.SendSleep;
            sendSmProForward.Blind();
            // All handler tasks share this flag through closure capture; true means one of them is
            // writing to frr.
            bool write = false;
            // Each handler calls this before writing to the log file. It sets the shared flag and
            // tries again once a second while it was already set, so log writes take turns on the
            // one FileStream.
            void WaitWrite() {
                while (Interlocked.Exchange(ref write, true)) Thread.Sleep(1000);
            }
            void OnNewSender(object sender, ObjectEvent e) {
                Task.Run(() => {
                    // The cast comes before the try, so if the event has another type the task
                    // faults without having taken the flag.
                    ServerSenderAdd add = (ServerSenderAdd)(object)e;
                    try {
                        WaitWrite();
                        Console.WriteLine(DateTime.Now.ToString() + " : " + add.Sender.RemoteEndPoint.ToString() + " : Bind This SmProForword");
                        // Encoding.Default decides the bytes, so the file's text encoding is the
                        // platform default rather than a fixed one. Console and file get the same
                        // text, and the file copy ends with a newline.
                        byte[] by1 = Encoding.Default.GetBytes(DateTime.Now.ToString() + " : " + add.Sender.RemoteEndPoint.ToString() + " : Bind This SmProForword" + "\n");
                        frr.Write(by1, 0, by1.Length);
                    } catch { }
                    // The flag is taken first in the try, so it is cleared by its holder even if
                    // the write threw, and later handlers are not left waiting for it.
                    write = false;
                    return Task.CompletedTask;
                });
            }
            // Handlers are attached before listening starts below, so every event is logged.
            NewNet.NewSender += OnNewSender;
            // Unlike the forwarding handlers below, the catch here and in OnNewSender drops write
            // errors without printing anything.
            void OnException(object sender, ObjectEvent e) {
                Task.Run(() => {
                    NetWorkException exr = (NetWorkException)(object)e;
                    try {
                        WaitWrite();
                        Console.WriteLine(DateTime.Now.ToString() + " : " + exr.Exception.ToString());
                        byte[] by1 = Encoding.Default.GetBytes(DateTime.Now.ToString() + " : " + exr.Exception.ToString() + "\n");
                        frr.Write(by1, 0, by1.Length);
                    } catch { }
                    write = false;
                    return Task.CompletedTask;
                });
            }
            NewNet.ExceptionHappen += OnException;
            void OnRemotePortStatus(object sender, ObjectEvent e) {
                Task.Run(() => {
                    EventSmProForwordSocketStatus fi = (EventSmProForwordSocketStatus)(object)e;
                    try {
                        WaitWrite();
                        Console.WriteLine(DateTime.Now.ToString() + " : " + fi.Sender.RemoteEndPoint.ToString() + " : Forword Remote Port " + fi.RemotePort.ToString() + " Passby Port " + fi.PassbyPort.ToString());
                        byte[] by1 = Encoding.Default.GetBytes(DateTime.Now.ToString() + " : " + fi.Sender.RemoteEndPoint.ToString() + " : Forword Remote Port " + fi.RemotePort.ToString() + " Passby Port " + fi.PassbyPort.ToString() + "\n");
                        frr.Write(by1, 0, by1.Length);
                    } catch (Exception ex) {
                        Console.WriteLine(ex.ToString());
                    }
                    write = false;
                    return Task.CompletedTask;
                });
            }
            sendSmProForward.RemotePortStatusFinish += OnRemotePortStatus;
            void OnForwordException(object sender, ObjectEvent e) {
                Task.Run(() => {
                    EventSmProForwordException fi = (EventSmProForwordException)(object)e;
                    try {
                        WaitWrite();
                        Console.WriteLine(DateTime.Now.ToString() + " : " + fi.Sender.RemoteEndPoint.ToString() + " : Exception : " + fi.Exception.ToString());
                        byte[] by1 = Encoding.Default.GetBytes(DateTime.Now.ToString() + " : " + fi.Sender.RemoteEndPoint.ToString() + " : Exception : " + fi.Exception.ToString() + "\n");
                        frr.Write(by1, 0, by1.Length);
                    } catch (Exception ex) {
                        Console.WriteLine(ex.ToString());
                    }
                    write = false;
                    return Task.CompletedTask;
                });
            }
            sendSmProForward.ExceptionForword += OnForwordException;
            // Logs a user connection made through the forwarding service, with the sender's
            // endpoint, the user's endpoint and both ports.
            void OnRemoteUserConnent(object sender, ObjectEvent e) {
                Task.Run(() => {
                    EventSmProForwordUserSocketBind fi = (EventSmProForwordUserSocketBind)(object)e;
                    try {
                        WaitWrite();
                        Console.WriteLine(DateTime.Now.ToString() + " : " + fi.Sender.RemoteEndPoint.ToString() + " : Socket Connent " + fi.SocketUser.RemoteEndPoint.ToString() + " : Forword Remote Port " + fi.RemotePort.ToString() + " Passby Port " + fi.PassbyPort.ToString());
                        // Two newlines end this entry, which leaves a blank line after each user
                        // connection in the file.
                        byte[] by1 = Encoding.Default.GetBytes(DateTime.Now.ToString() + " : " + fi.Sender.RemoteEndPoint.ToString() + " : Socket Connent " + fi.SocketUser.RemoteEndPoint.ToString() + " : Forword Remote Port " + fi.RemotePort.ToString() + " Passby Port " + fi.PassbyPort.ToString() + "\n\n");
                        frr.Write(by1, 0, by1.Length);
                    } catch (Exception ex) {
                        Console.WriteLine(ex.ToString());
                    }
                    write = false;
                    return Task.CompletedTask;
                });
            }
            sendSmProForward.ForwordRemoteUserConnent += OnRemoteUserConnent;
            // Listening starts only after all five handlers are attached.
            NewNet.StartConnentAnys();
            Console.WriteLine("Server Has Built");
            Console.WriteLine("CAI : " + hS.CAIConnent);
            Console.WriteLine("=== Log Print ===");
            while (true) {
                // ToLower makes commands case-insensitive, so QUIT or Exit also stop the server;
                // any other line is ignored.
                string comd = Console.ReadLine()?.ToLower();
                // With input at its end (closed or redirected), the server keeps forwarding.
                if (comd == null) Thread.Sleep(Timeout.Infinite);
                if (comd == "quit" || comd == "exit") {
                    Console.WriteLine("Goodbye 21");
                    // Environment.Exit ends the process at once, including any handler task that
                    // has not yet finished its write.
                    Environment.Exit(0);
                }
            }
        }


    }
    /// <summary>
    /// Settings read from work.ini: the address and port for the listener, the value passed to
    /// ServerCAI, the log folder, and the value passed to SendListSleep. The JSON keys must match
    /// these property names as spelled.
    /// </summary>
    public class HED {
        public string IPAdress { get; set; }
        public int Port { get; set; }
        public string CAIConnent { get; set; }
        public string LogPath { get; set; }
        public int SendSleep { get; set; }
    }
}
