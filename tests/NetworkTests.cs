/*
 * Exercises the plugin's network path over loopback TCP, with the test acting as server, client or
 * raw peer. The first test runs a second copy of the test program as a client process and drives
 * it through its standard input; the others open bare ZRpc connections that send PeerInfo and the
 * plugin's versioned RPCs directly. Pump advances the host's world frames and updates every
 * connection held in clients, so traffic in both directions moves forward, and stops early once a
 * condition holds. Replies from joined peers collect in replies, prefixed with the peer's name,
 * and Dispose closes every connection before the world is destroyed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using UnityEngine;
using Xunit;

namespace AdminAnimals.Tests;

public class NetworkTests : HostTest
{
    /// <summary>
    /// These names must match the plugin's registrations exactly; a mismatch means the message
    /// finds no handler.
    /// </summary>
    private const string Reply = "AdminAnimals_Reply_v1", State = "AdminAnimals_State_v1", Request = "AdminAnimals_Command_v1";
    private readonly List<ZRpc> clients = new();
    private readonly List<string> replies = new();

    /// <summary>
    /// Binding port 0 lets the operating system choose a free port, which is read back and released
    /// for Start to bind.
    /// </summary>
    private static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    /// <summary>Runs the world's frames while the test's own connections take what has arrived.</summary>
    private void Pump(int frames, Func<bool> until = null)
    {
        // The condition is checked before each frame; with no condition, "?.Invoke() != true"
        // stays true and all frames run.
        for (int i = 0; i < frames && until?.Invoke() != true; i++)
        {
            World.Frame();
            // The short sleep gives socket data time to arrive between frames.
            Thread.Sleep(2);
            foreach (ZRpc rpc in clients) rpc.Update();
        }
    }

    /// <summary>
    /// Field order uid, name, account, body ZDOID is the order the PeerInfo handler reads them.
    /// </summary>
    private static ZPackage Info(long uid, string name, string account, ZDOID body)
    {
        var info = new ZPackage();
        info.Write(uid); info.Write(name); info.Write(account); info.Write(body);
        return info;
    }

    /// <summary>A bare connection to the server, speaking the game's frames as a client would.</summary>
    private ZRpc Join(int port, string name, string account, ZDOID body)
    {
        var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        socket.Connect(IPAddress.Loopback, port);
        var rpc = new ZRpc(socket);
        // Prefixing the joining name lets assertions tell which connection received the reply.
        rpc.Register<string>(Reply, (_, message) => replies.Add(name + ": " + message));
        rpc.Invoke("PeerInfo", Info(body.UserID, name, account, body));
        clients.Add(rpc);
        return rpc;
    }

    /// <summary>
    /// Clears earlier replies, sends one request and pumps ten frames; SingleOrDefault returns null
    /// when no reply came and throws if more than one did.
    /// </summary>
    private string Ask(ZRpc rpc, ZPackage packet)
    {
        replies.Clear();
        rpc.Invoke(Request, packet);
        Pump(10);
        return replies.SingleOrDefault();
    }

    /// <summary>
    /// Packet layout is a bool (false here), the argument count, then each argument;
    /// Command("status") writes false, 1, "status".
    /// </summary>
    private static ZPackage Command(params string[] args)
    {
        var p = new ZPackage();
        p.Write(false); p.Write(args.Length);
        foreach (string a in args) p.Write(a);
        return p;
    }

    [Fact]
    public void AnAdminOnAClientCommandsTheServerAndBothSeeTheFormWhileTheHeldPlayerIsHidden()
    {
        int port = FreePort();
        // The admin list grants Steam_2, the account the client Bob uses, admin permission on this
        // server.
        File.WriteAllText(Path.Combine(Folder, "adminlist.txt"), "Steam_2\n");
        Start(port: port);
        string clientFolder = Directory.CreateTempSubdirectory("client").FullName;
        // Runs the test assembly under dotnet as a separate client joining this host, with input
        // redirected so commands can be typed and output captured.
        var client = Process.Start(new ProcessStartInfo("dotnet", $"\"{typeof(Program).Assembly.Location}\" --connect 127.0.0.1:{port} --name Bob --account Steam_2")
        { WorkingDirectory = clientFolder, RedirectStandardInput = true, RedirectStandardOutput = true });
        var output = new StringBuilder();
        client.OutputDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
        client.BeginOutputReadLine();
        // Output lines arrive on another thread, so reads and writes of the builder share one
        // lock.
        string Client() { lock (output) return output.ToString(); }
        try
        {
            Pump(5000, () => ZNet.instance.GetPeers().Any(p => p.IsReady()));
            // Resends the command until the client prints the confirmation, at most 100 tries of
            // up to 50 frames each.
            for (int i = 0; i < 100 && !Client().Contains("Bob is now wolf with tools disabled for 60 seconds."); i++)
            {
                client.StandardInput.WriteLine("animalform Bob wolf 60");
                Pump(50, () => Client().Contains("Bob is now wolf"));
            }
            Pump(5);
            // On the host, Bob's wolf body is visible while his hover text is empty, his nameplate
            // hidden and the map lists no one.
            Assert.Contains("\n  visible: Bob/AdminAnimals wolf/Visual/Body\n", Type("scene"));
            Assert.Contains("hover \"\" / \"\", nameplate hidden", Type("scene"));
            Assert.Contains("map: \n", Type("scene"));
            client.StandardInput.WriteLine("scene");
            // The client's own scene must reach the map line showing Admin before its output is
            // checked.
            Pump(2000, () => Client().Contains("map: Admin"));
            Assert.Contains("\n  visible: Bob/AdminAnimals wolf/Visual/Body\n", Client());
            client.StandardInput.WriteLine("animalform Bob crow");
            // A crow starts with the landed visual; pressing Jump on the client switches it to the
            // flying one, seen on the host.
            Pump(2000, () => Program.Scene().Contains("visible: Bob/AdminAnimals Bird Visual/landed/Body"));
            client.StandardInput.WriteLine("press Jump");
            Pump(2000, () => Program.Scene().Contains("visible: Bob/AdminAnimals Bird Visual/flying/Body"));
            Assert.Contains("visible: Bob/AdminAnimals Bird Visual/flying/Body\n", Program.Scene());
        }
        finally
        {
            // The client is told to quit and given ten seconds, and its folder is removed whether
            // or not the test passed.
            client.StandardInput.WriteLine("quit");
            client.WaitForExit(10000);
            Directory.Delete(clientFolder, true);
        }
    }

    [Fact]
    public void TheServerChecksEveryRequestThrottlesAndMatchesTargetsByName()
    {
        int port = FreePort();
        File.WriteAllText(Path.Combine(Folder, "adminlist.txt"), "Steam_2\n");
        Start(port: port);
        // Bob's account is on the admin list and Eve's is not, so only Bob's requests pass the
        // permission check.
        ZRpc bob = Join(port, "Bob", "Steam_2", new ZDOID(2, 1));
        ZRpc eve = Join(port, "Eve", "Steam_3", new ZDOID(3, 1));
        Pump(20);
        Assert.Equal("Bob: No forced forms.", Ask(bob, Command("status")));
        Assert.Equal("Eve: Only the server host or a server admin may change animal forms.", Ask(eve, Command("status")));
        var big = Command("status");
        // Appending a 2100-character string to an otherwise valid command makes the packet too
        // long.
        big.Write(new string('x', 2100));
        Assert.Equal("Bob: Command is too long.", Ask(bob, big));
        // Zero and four arguments are both refused, while one to three pass this check.
        Assert.Equal("Bob: Invalid arguments.", Ask(bob, Command()));
        Assert.Equal("Bob: Invalid arguments.", Ask(bob, Command("a", "b", "c", "d")));
        // A 257-character argument is refused.
        Assert.Equal("Bob: Argument is too long.", Ask(bob, Command(new string('x', 257), "wolf")));
        var trailing = Command("status");
        // An extra int after a valid command is refused, so the packet must be read to its exact
        // end.
        trailing.Write(0);
        Assert.Equal("Bob: Invalid command packet.", Ask(bob, trailing));

        replies.Clear();
        // Two requests sent without pumping between them yield one reply, so the second is
        // throttled.
        bob.Invoke(Request, Command("status"));
        bob.Invoke(Request, Command("status"));
        Pump(20);
        Assert.Single(replies);

        // Carl announces no body (ZDOID.None), and the two Twins share a name that the lowercase
        // query still matches.
        Join(port, "Carl", "Steam_4", ZDOID.None);
        Join(port, "Twin", "Steam_5", new ZDOID(5, 1));
        Join(port, "Twin", "Steam_6", new ZDOID(6, 1));
        Pump(20);
        Assert.Contains("The target's player body is not ready. Retry after they spawn.", Type("animalform Carl wolf"));
        Assert.Contains("Multiple players match. Use the full account ID shown by animalform status.", Type("animalform twin wolf"));
        Assert.Contains("Steam_6 is now hen", Type("animalform Steam_6 hen"));
        // clients[4] is the second Twin, account Steam_6, joined fifth after Bob, Eve, Carl and
        // the first Twin.
        clients[4].Close();
        Pump(20);
        // Once Steam_6 has left, a new form cannot target it, yet the release below still finds
        // its record by account.
        Assert.Contains("No connected player matches that name or account ID.", Type("animalform Steam_6 wolf"));
        Assert.Contains("Released Steam_6.", Type("animalform Steam_6 human"));
    }

    [Fact]
    public void AClientWaitsForItsFirstSnapshotAndKeepsTheLastGoodOne()
    {
        // Here the test plays the server: the plugin starts as client Bob connecting to this
        // listener, whose accepted socket becomes the server connection.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Player bob = Start("Bob", "Steam_2", connect: "127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port);
        var server = new ZRpc(listener.AcceptSocket());
        listener.Stop();
        clients.Add(server);
        int queries = 0;
        var requests = new List<string>();
        server.Register("AdminAnimals_Query_v1", _ => queries++);
        server.Register<ZPackage>(Request, (_, p) => requests.Add(p.ReadBool() + " " + p.ReadInt() + " " + p.ReadString()));
        server.Invoke("PeerInfo", Info(9, "Host", "Steam_9", new ZDOID(9, 1)));
        Pump(60);
        // Within 60 frames the client asks for state once or twice.
        Assert.InRange(queries, 1, 2);
        Assert.Contains("Waiting for the server's animal state.", Type("animalform status"));

        // Layout is revision, admin flag, count, then per form a ZDOID, animal, bool and long;
        // count is written apart from the forms so mismatches can be built.
        void Send(long revision, bool admin, int count, params (ZDOID id, string animal)[] forms)
        {
            var p = new ZPackage();
            p.Write(revision); p.Write(admin); p.Write(count);
            foreach (var (id, animal) in forms) { p.Write(id); p.Write(animal); p.Write(false); p.Write(0L); }
            server.Invoke(State, p);
            Pump(3);
        }
        ZDOID body = bob.GetZDOID();
        Send(2, false, 1, (body, "wolf"));
        Assert.Equal("wolf", Plugin.Instance.Network.Get(bob).Animal);
        Assert.Contains("The server has not granted you admin permission.", Type("animalform status"));
        // Each snapshot from here is bad: count -1, unknown animal, duplicate body, no body, a
        // form past count 0, then an older revision and an oversized string; none replaces the
        // wolf.
        Send(3, false, -1);
        Send(3, false, 1, (body, "dragon"));
        Send(3, false, 2, (body, "hen"), (body, "hen"));
        Send(3, false, 1, (ZDOID.None, "hen"));
        Send(3, false, 0, (body, "hen"));
        Send(1, false, 0);
        var huge = new ZPackage();
        huge.Write(3L); huge.Write(false); huge.Write(0); huge.Write(new string('x', 140000));
        server.Invoke(State, huge);
        Pump(3);
        Assert.Equal("wolf", Plugin.Instance.Network.Get(bob).Animal);
        foreach (string error in new[] { "Invalid snapshot count.", "Invalid form state.", "Trailing snapshot data.", "Oversized snapshot." })
            Assert.Contains("Animal snapshot rejected: " + error, Printed);

        // Revision 3 is accepted now because every earlier revision-3 snapshot was rejected.
        Send(3, true, 1, (body, "hen"));
        Assert.Equal("hen", Plugin.Instance.Network.Get(bob).Animal);
        Type("animalform status");
        Pump(5);
        // The client forwards status to the server as false, 1, "status" instead of answering it
        // locally.
        Assert.Equal(new[] { "False 1 status" }, requests);
        server.Invoke(Reply, "No forced forms.");
        Pump(3);
        Assert.EndsWith("No forced forms.\n", Printed);
    }

    /// <summary>
    /// Connections close before the base disposes the world they pump.
    /// </summary>
    public override void Dispose()
    {
        foreach (ZRpc rpc in clients) rpc.Close();
        base.Dispose();
    }
}
