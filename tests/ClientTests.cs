/*
 * Tests a chat client against a loopback TcpListener that stands in for the server, so each test
 * reads and writes the server's end of the socket directly. The constructor routes the client's
 * message and error events into two BlockingCollections. Next waits on one of these collections
 * and fails the test if no event arrives in time. ConnectAsAlice must run before a test touches
 * the server side. xUnit builds a new instance for each test, so the collections and client are
 * never shared between tests.
 */
using ChatClientWPF.Class;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

public class ClientTests
{
    /// <summary>
    /// Five seconds bounds both event waits and reads on the server stream, so a faulty client
    /// fails a test instead of hanging it.
    /// </summary>
    static readonly TimeSpan Wait = TimeSpan.FromSeconds(5);
    readonly BlockingCollection<string> messages = new BlockingCollection<string>();
    readonly BlockingCollection<string> errors = new BlockingCollection<string>();
    readonly Client client = new Client();

    public ClientTests()
    {
        // Handlers attached as MainWindow attaches them.
        client.OnMessageReceived += messages.Add;
        client.OnErrorOccurred += errors.Add;
    }

    // Connects the client as alice and returns the server's end of the connection.
    NetworkStream ConnectAsAlice()
    {
        // Port 0 lets the operating system pick a free port, read back from LocalEndpoint.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        client.Connect("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port, "alice");
        NetworkStream server = listener.AcceptTcpClient().GetStream();
        listener.Stop();
        server.ReadTimeout = (int)Wait.TotalMilliseconds;
        return server;
    }

    string Next(BlockingCollection<string> events)
    {
        Assert.True(events.TryTake(out string item, Wait), "no event within the wait");
        return item;
    }

    [Fact]
    public void Connect_AnnouncesNicknameOrReportsRefusal()
    {
        ConnectAsAlice();
        Assert.Equal("Connected to server as alice", Next(messages));
        Assert.True(client.IsConnected);

        // Taking a port from a listener that is then stopped leaves nothing listening there, so
        // the connect below is expected to be refused.
        var closed = new TcpListener(IPAddress.Loopback, 0);
        closed.Start();
        int port = ((IPEndPoint)closed.LocalEndpoint).Port;
        closed.Stop();
        var refused = new Client();
        refused.OnErrorOccurred += errors.Add;
        refused.Connect("127.0.0.1", port, "alice");
        Assert.StartsWith("Error: ", Next(errors));
        Assert.False(refused.IsConnected);
    }

    [Fact]
    public void SendMessage_WritesNickAndTextSkipsBlankAndLogs()
    {
        NetworkStream server = ConnectAsAlice();
        // The log file persists across tests and runs, so only text appended after this length is
        // checked.
        int logged = File.Exists("client_log.txt") ? File.ReadAllText("client_log.txt").Length : 0;

        // The server reads exactly the bytes of "alice: hello\n", so any bytes written for the
        // blank message would come first and fail the comparison.
        client.SendMessage("   ");
        client.SendMessage("hello");

        byte[] expected = Encoding.UTF8.GetBytes("alice: hello\n");
        var data = new byte[expected.Length];
        // Read may return fewer bytes than requested, so reading loops until the buffer is full.
        for (int read = 0; read < data.Length;)
            read += server.Read(data, read, data.Length - read);
        Assert.Equal("alice: hello\n", Encoding.UTF8.GetString(data));
        Assert.Contains(" - Sent: alice: hello", File.ReadAllText("client_log.txt").Substring(logged));
    }

    [Fact]
    public void Receive_PassesEachLineOnAlone()
    {
        NetworkStream server = ConnectAsAlice();
        // Discards the connect announcement so the next takes are the relayed lines.
        Next(messages);

        server.Write(Encoding.UTF8.GetBytes("bob: hi\ncarol: yo\n"));
        Assert.Equal("bob: hi", Next(messages));
        Assert.Equal("carol: yo", Next(messages));
    }

    [Fact]
    public void Receive_KeepsLongMessageAndCharacterCutAtReadBoundaryWhole()
    {
        NetworkStream server = ConnectAsAlice();
        Next(messages);
        string sent = "bob: " + new string('ж', 600);
        // The text takes 5 + 600 × 2 = 1205 bytes, plus one for the newline: 1206 in all, leaving
        // 182 for the second write.
        byte[] bytes = Encoding.UTF8.GetBytes(sent + "\n");

        // Byte 1024 falls inside a two-byte 'ж', so the first read ends mid-character.
        server.Write(bytes, 0, 1024);
        // The pause makes it likely that the client's first read sees only the first 1024 bytes.
        Thread.Sleep(100);
        server.Write(bytes, 1024, bytes.Length - 1024);

        Assert.Equal(sent, Next(messages));
    }

    [Fact]
    public void Disconnect_ClosesConnection()
    {
        NetworkStream server = ConnectAsAlice();

        client.Disconnect();

        // A read returning 0 shows the client's side of the connection was closed.
        Assert.Equal(0, server.Read(new byte[16], 0, 16));
        Assert.False(client.IsConnected);
    }

    [Fact]
    public void Disconnect_RaisesNoErrorOverSeveralRounds()
    {
        for (int round = 0; round < 10; round++)
        {
            ConnectAsAlice();
            client.Disconnect();
        }

        // Passing the taken error as the message shows it if one was raised within half a second.
        Assert.False(errors.TryTake(out string error, 500), error);
    }

    [Fact]
    public void Receive_ReportsConnectionBrokenByServer()
    {
        ConnectAsAlice().Socket.Close(0);

        Assert.StartsWith("Error: ", Next(errors));
    }
}
