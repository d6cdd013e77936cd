/*
 * xUnit tests of the local connection servers and clients, raw and channel, driven through their
 * events. Each test uses a fresh connection name and turns event callbacks into
 * TaskCompletionSource results or CountdownEvent counts. Every wait is bounded at five seconds, so
 * a missing event fails the test instead of hanging it.
 */
using Garlanix.LocalConnection;
using Xunit;

public class LocalConnectionTests
{
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(5);

    /// <summary>
    /// A GUID in N format is 32 hex digits with no separators, so each test gets its own name and
    /// parallel tests do not share one.
    /// </summary>
    private static string NewName() => "Test_" + Guid.NewGuid().ToString("N");

    /// <summary>
    /// Throws TimeoutException when the event does not arrive within the bound; otherwise returns
    /// the value the handler set.
    /// </summary>
    private static T Result<T>(TaskCompletionSource<T> source) =>
        source.Task.Wait(Wait) ? source.Task.Result : throw new TimeoutException();

    [Fact]
    public void RawMessagesGoBothWaysAndTheReplyGoesByClientId()
    {
        var name = NewName();
        using var server = new BriroVikRawServer();
        using var client = new BriroVikRawClient();
        var serverSawClient = new TaskCompletionSource<string>();
        var clientGotReply = new TaskCompletionSource<byte[]>();
        server.ClientConnected += (s, e) => serverSawClient.TrySetResult(e.ConnectionId);
        // The server echoes each message back to its sender's ConnectionId with 9 appended, so
        // sending [1, 2] must come back as [1, 2, 9].
        server.MessageReceived += (s, e) => server.SendMessageAsync(e.ConnectionId, [.. e.Message, 9]);
        client.MessageReceived += (s, e) => clientGotReply.TrySetResult(e.Message);

        Assert.True(server.Start(name));
        Assert.True(server.IsListening);
        Assert.True(client.Connect(name));
        // The send waits until the server has raised ClientConnected for this client.
        Assert.NotNull(Result(serverSawClient));
        Assert.True(client.SendMessageAsync([1, 2]));

        Assert.Equal(new byte[] { 1, 2, 9 }, Result(clientGotReply));
        Assert.True(server.Stop());
        Assert.False(server.IsListening);
    }

    [Fact]
    public void BroadcastReachesEveryClient()
    {
        var name = NewName();
        using var server = new BriroVikRawServer();
        using var first = new BriroVikRawClient();
        using var second = new BriroVikRawClient();
        // Two signals are needed for each: one connect per client, then one delivery per client.
        var connected = new CountdownEvent(2);
        var received = new CountdownEvent(2);
        server.ClientConnected += (s, e) => connected.Signal();
        first.MessageReceived += (s, e) => received.Signal();
        second.MessageReceived += (s, e) => received.Signal();

        Assert.True(server.Start(name));
        Assert.True(first.Connect(name));
        // Both connect forms are covered; the second client uses ConnectAsync.
        Assert.True(second.ConnectAsync(name));
        Assert.True(connected.Wait(Wait));
        // The overload without a ConnectionId is expected to reach every connected client.
        Assert.True(server.SendMessageAsync([7]));

        Assert.True(received.Wait(Wait));
    }

    [Fact]
    public void ServerSeesTheClientDisconnect()
    {
        var name = NewName();
        using var server = new BriroVikRawServer();
        using var client = new BriroVikRawClient();
        var serverSawDisconnect = new TaskCompletionSource<string>();
        var clientSawDisconnect = new TaskCompletionSource<string>();
        server.ClientDisconnected += (s, e) => serverSawDisconnect.TrySetResult(e.ConnectionId);
        client.ClientDisconnected += (s, e) => clientSawDisconnect.TrySetResult(e.ConnectionId);
        server.Start(name);
        client.Connect(name);

        // The disconnect is expected to be seen on both sides, and afterwards a send to the old
        // ConnectionId returns false.
        Assert.True(client.Disconnect());

        Assert.False(client.IsConnected);
        Assert.NotNull(Result(serverSawDisconnect));
        Assert.NotNull(Result(clientSawDisconnect));
        Assert.False(server.SendMessageAsync(Result(serverSawDisconnect), [1]));
    }

    [Fact]
    public void ConnectWithNoServerFailsAndRaisesClientConnectionFailed()
    {
        using var client = new BriroVikRawClient();
        var failed = new TaskCompletionSource<int>();
        client.ClientConnectionFailed += (s, e) => failed.TrySetResult(e.ErrorCode);

        // With no server under a fresh name, Connect returns false and ClientConnectionFailed
        // carries error code 1.
        Assert.False(client.Connect(NewName()));

        Assert.Equal(1, Result(failed));
    }

    [Fact]
    public void ClientReconnectsWhenTheServerStartsAgain()
    {
        var name = NewName();
        using var server = new BriroVikRawServer();
        // A 100 ms retry interval keeps the reconnect well inside the five-second bound.
        using var client = new BriroVikRawClient { AutoReconnect = true, AutoReconnectInterval = 100 };
        // Two connects are counted: the first from Connect, the second from the automatic
        // reconnect after the server restarts.
        var connects = new CountdownEvent(2);
        var lost = new TaskCompletionSource<bool>();
        client.ClientConnected += (s, e) => connects.Signal();
        client.ClientDisconnected += (s, e) => lost.TrySetResult(true);
        server.Start(name);
        Assert.True(client.Connect(name));

        // The restart waits until the client has reported the drop, so the reconnect really
        // follows a lost connection.
        server.Stop();
        Assert.True(Result(lost));
        Assert.True(server.Start(name));

        Assert.True(connects.Wait(Wait));
        Assert.True(client.IsConnected);
    }

    [Fact]
    public void AutoReconnectWithTheDefaultIntervalTriesAgainAfterADrop()
    {
        var name = NewName();
        using var server = new BriroVikRawServer();
        // With no interval set, the test only expects a failed retry, reported with error code 1,
        // once the server is gone.
        using var client = new BriroVikRawClient { AutoReconnect = true };
        var retried = new TaskCompletionSource<int>();
        client.ClientConnectionFailed += (s, e) => retried.TrySetResult(e.ErrorCode);
        server.Start(name);
        Assert.True(client.Connect(name));

        server.Stop();

        Assert.Equal(1, Result(retried));
    }

    [Fact]
    public void ConcurrentChannelConnectsMakeOneConnection()
    {
        var name = NewName();
        using var server = new BriroVikChannelServer();
        using var client = new BriroVikChannelClient();
        // The barrier releases both threads together, so the two Connect calls on one client
        // overlap, and exactly one is expected to succeed.
        var start = new Barrier(2);
        Assert.True(server.Start(name));

        var results = new[] { 0, 1 }.AsParallel().WithDegreeOfParallelism(2)
            .Select(_ => { start.SignalAndWait(); return client.Connect(name); }).ToArray();

        Assert.Equal(1, results.Count(connected => connected));
    }

    [Fact]
    public void ChannelMessagesKeepTheirChannelNameAndFlags()
    {
        var name = NewName();
        using var server = new BriroVikChannelServer();
        using var client = new BriroVikChannelClient();
        var serverGot = new TaskCompletionSource<BriroVikChannelMessageReceivedEventArgs>();
        var clientGot = new TaskCompletionSource<BriroVikChannelMessageReceivedEventArgs>();
        server.MessageReceived += (s, e) =>
        {
            // The reply goes on another channel with other flags, so a match at the client shows
            // that both values travel with each message.
            server.SendMessage(e.ConnectionId, "answers", (BriroVikFlags)6, [4, 2]);
            serverGot.TrySetResult(e);
        };
        client.MessageReceived += (s, e) => clientGot.TrySetResult(e);
        Assert.True(server.Start(name));
        Assert.True(client.Connect(name));

        Assert.True(client.SendMessage("questions", (BriroVikFlags)3, [42]));

        var atServer = Result(serverGot);
        Assert.Equal(("questions", (BriroVikFlags)3), (atServer.ChannelName, atServer.Flags));
        Assert.Equal(new byte[] { 42 }, atServer.Message);
        var atClient = Result(clientGot);
        Assert.Equal(("answers", (BriroVikFlags)6), (atClient.ChannelName, atClient.Flags));
        Assert.Equal(new byte[] { 4, 2 }, atClient.Message);
        Assert.True(client.Disconnect());
        Assert.True(server.Stop());
    }

    [Fact]
    public void InvalidNamesAndNamesInUseAreRefused()
    {
        var name = NewName();
        using var server = new BriroVikRawServer();
        using var second = new BriroVikRawServer();
        using var client = new BriroVikRawClient();

        // A name with a slash is refused by both server and client, and a second server on a name
        // already in use fails and does not listen.
        Assert.False(server.Start("no/slashes"));
        Assert.False(client.Connect("no/slashes"));
        Assert.True(server.Start(name));
        Assert.False(second.Start(name));
        Assert.False(second.IsListening);
    }

    [Fact]
    public void MessageOverMaxMessageSizeIsRefused()
    {
        var name = NewName();
        using var server = new BriroVikRawServer();
        using var client = new BriroVikRawClient();
        server.Start(name);
        client.Connect(name);

        // The limit is inclusive: exactly MaxMessageSize bytes are accepted and one byte more is
        // refused.
        Assert.False(client.SendMessageAsync(new byte[BriroVik.MaxMessageSize + 1]));
        Assert.True(client.SendMessageAsync(new byte[BriroVik.MaxMessageSize]));
    }
}
