/*
 * Each test runs the built server as a separate dotnet process in a fresh temp folder, with a
 * work.ini holding a free loopback port and the key. The tests then drive it over TCP through Peer
 * connections and check the results in the replies, the redirected output and the log file. The
 * constructor does not return until the server has printed its log banner, so no test connects too
 * early.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

// Each test starts the built server as its own process in a temp folder, and drives it over
// loopback as its clients and users would.
public sealed class ServerTests : IDisposable {
    const string Key = "test-key";
    readonly string dir = Directory.CreateTempSubdirectory().FullName;
    readonly int port = FreePort();
    readonly StringBuilder output = new StringBuilder();
    readonly Process server;

    public ServerTests() {
        // The log path "." puts the log files in the temp folder, which is where Log searches for
        // them.
        File.WriteAllText(Path.Combine(dir, "work.ini"), "{\"IPAdress\":\"127.0.0.1\",\"Port\":" + port + ",\"CAIConnent\":\"" + Key + "\",\"LogPath\":\".\",\"SendSleep\":10}");
        ProcessStartInfo start = new ProcessStartInfo("dotnet", typeof(ServerSmProForword.HED).Assembly.Location) {
            WorkingDirectory = dir, RedirectStandardInput = true, RedirectStandardOutput = true
        };
        server = Process.Start(start);
        server.OutputDataReceived += (o, e) => { lock (output) output.AppendLine(e.Data); };
        server.BeginOutputReadLine();
        // Until asserts after 20 seconds, so a server that never starts fails the constructor
        // instead of hanging.
        Until(() => Output.Contains("=== Log Print ==="));
    }
    public void Dispose() {
        if (!server.HasExited) server.Kill();
        server.WaitForExit(10000);
        Directory.Delete(dir, true);
    }
    string Output { get { lock (output) return output.ToString(); } }
    string Log {
        get {
            using FileStream log = new FileStream(Directory.GetFiles(dir, "*.log")[0], FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            return new StreamReader(log).ReadToEnd();
        }
    }
    static int FreePort() {
        // Binding to port 0 makes the system pick an unused port, which is read back and then
        // released for the server or a test to bind.
        TcpListener l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }
    static void Until(Func<bool> done) {
        DateTime end = DateTime.Now.AddSeconds(20);
        while (!done()) {
            Assert.True(DateTime.Now < end, "timed out");
            Thread.Sleep(50);
        }
    }
    Peer Client(string lines) {
        Peer client = new Peer(port);
        client.Send(lines);
        return client;
    }

    [Fact]
    public void AdmitsTheKeyRefusesOthersAndExitKeepsTheLog() {
        using Peer wrong = Client("wrong\r\n");
        // The server closes a socket whose first line is not the key, so ReadLine returns null.
        Assert.Null(wrong.Line());
        // The server writes the refusal prefixed by its RemoteEndPoint, which ends with ":" and
        // the Peer's local Port.
        Until(() => Log.Contains(":" + wrong.Port + " : CAI key refused"));
        using Peer right = Client(Key + "\r\n");
        Until(() => Log.Contains(":" + right.Port + " : Bind This SmProForword"));
        server.StandardInput.WriteLine("EXIT");
        Assert.True(server.WaitForExit(20000));
        // With output redirected, the parameterless wait also waits for the asynchronous output to
        // be fully read before Output is checked.
        server.WaitForExit();
        Assert.Contains("Goodbye 21", Output);
        Assert.Contains("Bind This SmProForword", Log);
    }

    [Fact]
    public void ForwordsEachUserThroughItsOwnPassbyConnection() {
        // With its input at an end, the server goes on forwarding.
        server.StandardInput.Close();
        int remote = FreePort();
        using Peer client = Client(Key + "\n" + remote + "\n");
        string[] answer = client.Line().Split(' ');
        Assert.Equal(remote.ToString(), answer[0]);
        int passby = int.Parse(answer[1]);
        Peer[] users = new Peer[2], links = new Peer[2];
        for (int i = 0; i < 2; i++) {
            users[i] = new Peer(remote);
            Assert.Equal("127.0.0.1:" + users[i].Port, client.Line());
            // Each link opens only after its user's line has arrived, so the first-in-first-out
            // pairing on the server joins link i to user i.
            links[i] = new Peer(passby);
        }
        for (int i = 0; i < 2; i++) {
            users[i].Send("to service " + i + "\n");
            Assert.Equal("to service " + i, links[i].Line());
            links[i].Send("to user " + i + "\n");
            Assert.Equal("to user " + i, users[i].Line());
        }
        users[0].Dispose();
        // Closing the user makes the send loop shut down both sockets of the pair, so the link
        // reads end of stream.
        Assert.Null(links[0].Line());
        Until(() => Log.Contains("Forword Remote Port " + remote + " Passby Port " + passby) && Log.Split("Socket Connent").Length == 3);
    }

    [Fact]
    public void EndsAForwordOnABadPortOrTheClientsEnd() {
        using Peer bad = Client(Key + "\nabc\n");
        Assert.Null(bad.Line());
        Until(() => Log.Contains(":" + bad.Port + " : Exception : System.FormatException"));
        int remote = FreePort();
        Peer first = Client(Key + "\n" + remote + "\n");
        Assert.StartsWith(remote + " ", first.Line());
        first.Dispose();
        // Once the client's connection ends, Forword stops the remote listener, which lets the
        // next client open the same port.
        Until(() => Log.Contains(":" + first.Port + " : Exception : System.IO.EndOfStreamException"));
        using Peer again = Client(Key + "\n" + remote + "\n");
        Assert.StartsWith(remote + " ", again.Line());
    }

    sealed class Peer : IDisposable {
        readonly TcpClient tcp;
        readonly StreamReader reader;
        public readonly int Port;
        public Peer(int port) {
            // The 20 second receive timeout makes a missing reply fail the test instead of
            // blocking it.
            tcp = new TcpClient("127.0.0.1", port) { ReceiveTimeout = 20000 };
            reader = new StreamReader(tcp.GetStream());
            Port = ((IPEndPoint)tcp.Client.LocalEndPoint).Port;
        }
        public void Send(string text) => tcp.GetStream().Write(Encoding.UTF8.GetBytes(text));
        public string Line() => reader.ReadLine();
        public void Dispose() => tcp.Dispose();
    }
}
