// Connects to a gateway, lists its systems, runs ECHO with a COMMAREA and with a channel,
// verifies a password and closes. Run it from this folder, which holds appsettings.json:
//   dotnet run -- localhost 2006 [USER PASSWORD]
using System;
using System.Text;
using IBM.CTG;

string host = args.Length > 0 ? args[0] : "localhost";
int port = args.Length > 1 ? int.Parse(args[1]) : 2006;
string user = args.Length > 2 ? args[2] : "ALICE";
string password = args.Length > 3 ? args[3] : "SECRET1";

GatewayConnection connection = new GatewayConnection(host, port);
Console.WriteLine($"Connected to {connection.HostName}:{connection.Port}");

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

connection.Close();
Console.WriteLine("Closed");
