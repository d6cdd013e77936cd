using System.Text;
using Garlanix.LocalConnection;

// Starts a channel server, connects a channel client, sends one message each way on a named
// channel with flags, prints what each side received, and stops.
using var server = new BriroVikChannelServer();
using var client = new BriroVikChannelClient();
using var bothReceived = new CountdownEvent(2);

server.MessageReceived += (sender, e) =>
{
    Console.WriteLine($"server received on '{e.ChannelName}' (flags {(ushort)e.Flags}): {Encoding.UTF8.GetString(e.Message)}");
    server.SendMessage(e.ConnectionId, "greetings", (BriroVikFlags)2, Encoding.UTF8.GetBytes("hello, client"));
    bothReceived.Signal();
};
client.MessageReceived += (sender, e) =>
{
    Console.WriteLine($"client received on '{e.ChannelName}' (flags {(ushort)e.Flags}): {Encoding.UTF8.GetString(e.Message)}");
    bothReceived.Signal();
};

if (!server.Start("GarlanixExample") || !client.Connect("GarlanixExample"))
{
    Console.WriteLine("could not start the server or connect the client");
    return 1;
}

client.SendMessage("greetings", (BriroVikFlags)1, Encoding.UTF8.GetBytes("hello, server"));
var done = bothReceived.Wait(TimeSpan.FromSeconds(5));
client.Disconnect();
server.Stop();
return done ? 0 : 1;
