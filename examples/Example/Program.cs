// Connects to a gateway, lists its systems, runs ECHO with a COMMAREA and with a channel,
// verifies a password and closes. Run it from this folder, which holds appsettings.json:
//   dotnet run -- localhost 2006 [--pool] [--tls THUMBPRINT]
// --pool takes the connection from a connection pool; --tls connects over TLS and accepts only
// the gateway certificate with that thumbprint.
using System;
using System.Security.Authentication;
using System.Text;
using IBM.CTG;

// Host and port are positional, so flags must come after both. With only a host, the port defaults
// to 2006, but a flag in second place reaches int.Parse and makes it throw.
string host = args.Length > 0 ? args[0] : "localhost";
int port = args.Length > 1 ? int.Parse(args[1]) : 2006;
bool usePool = Array.IndexOf(args, "--pool") >= 0;
int tls = Array.IndexOf(args, "--tls");
const string user = "ALICE", password = "SECRET1";

SslProperties ssl = null;
if (tls >= 0)
{
    // The thumbprint is the argument right after --tls; with --tls given last, this index is past
    // the end of args and the program throws.
    string thumbprint = args[tls + 1];
    ssl = new SslProperties(SslProtocols.Tls12)
    {
        GatewayCertificateValidationCallback = (sender, certificate, chain, errors) =>
            certificate != null && certificate.GetCertHashString() == thumbprint
    };
}

GatewayConnectionPool pool = null;
GatewayConnection connection;
if (usePool)
{
    pool = ssl != null ? new SslGatewayConnectionPool(host, port, null, ssl) : new GatewayConnectionPool(host, port);
    connection = pool.GetConnection();
    // The counts are read right after one connection has been lent, so AvailableCount is taken
    // without it.
    Console.WriteLine($"Pool of {pool.ConnectionCount} connection(s), {pool.AvailableCount} available after lending one");
}
else
    connection = ssl != null ? new SslGatewayConnection(host, port, ssl) : new GatewayConnection(host, port);
Console.WriteLine($"Connected to {connection.HostName}:{connection.Port}");
if (connection is SslGatewayConnection secure)
    Console.WriteLine($"TLS {secure.SslProtocol}, gateway certificate {secure.GatewayCertificate.Subject}");

foreach (CicsServer server in connection.ListSystems())
    Console.WriteLine($"System {server.Name}: {server.Description}");

EciRequest eci = new EciRequest { Program = "ECHO", UserId = user, Password = password };
eci.SetCommareaData(Encoding.ASCII.GetBytes("hello commarea"));
connection.Flow(eci);
Console.WriteLine($"ECHO COMMAREA: {eci.ReturnCodeString} \"{Encoding.ASCII.GetString(eci.GetCommareaData())}\"");

using (Channel channel = new Channel("EXAMPLE"))
{
    channel.CreateContainer("TEXT", "hello channel");
    channel.CreateContainer("BITS", new byte[] { 1, 2, 3 });
    EciRequest withChannel = new EciRequest { Program = "ECHO", UserId = user, Password = password, Channel = channel };
    connection.Flow(withChannel);
    Console.WriteLine($"ECHO channel: {withChannel.ReturnCodeString}");
    foreach (Container container in channel.GetContainers())
        Console.WriteLine(container.Type == ContainerType.CHAR
            ? $"  {container.Name}: \"{container.GetCharData()}\""
            : $"  {container.Name}: {BitConverter.ToString(container.GetBitData())}");
}

EsiVerifyRequest verify = new EsiVerifyRequest(user, password, null);
connection.Flow(verify);
Console.WriteLine($"Verify {user}: {verify.ReturnCodeString}, last accessed {verify.LastAccessed}, expires {verify.PasswordExpires}, invalid attempts {verify.InvalidCount}");

// The connection is closed before pool.Close, so the counts printed next are read after this
// connection is given up and while the pool is still open.
connection.Close();
if (pool != null)
{
    Console.WriteLine($"Returned to the pool: {pool.AvailableCount} of {pool.ConnectionCount} available");
    pool.Close();
}
Console.WriteLine("Closed");
