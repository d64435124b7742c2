// STAND-IN: this is not the gateway daemon, nor the servers behind it. It is a small program
// that speaks the same wire format as the library's requests on the loopback addresses, so that
// the client library can be run and tested on machines that have no gateway. Its servers
// are the --system names, its security is the --user table, and its one program is ECHO.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;

namespace Stubs.Gateway
{
    /// <summary>
    /// A stand-in gateway that tests start in-process; Program.cs starts it from the console.
    /// </summary>
    public sealed class StandInGateway : IDisposable
    {
        private const int Eyecatcher = 0x47617465;
        private const int FlowRequest = 1, FlowReply = 3, FlowError = 4, FlowHandshake = 5,
            FlowException = 6, FlowPing = 7, FlowPong = 8, FlowClose = 10;
        private const int InvalidRequestType = 61451;

        private readonly List<KeyValuePair<string, string>> systems = new List<KeyValuePair<string, string>>();
        private readonly Dictionary<string, User> users = new Dictionary<string, User>();
        private readonly HashSet<int> unitsOfWork = new HashSet<int>();
        private readonly List<TcpListener> listeners = new List<TcpListener>();
        private readonly List<TcpClient> clients = new List<TcpClient>();
        private readonly object logLock = new object();
        private int nextToken = 1000;
        private volatile bool stopping;

        /// <summary>Plain port; 0 picks a free one, which Start writes back here.</summary>
        public int Port { get; set; } = 2006;

        /// <summary>TLS port; -1 for none, 0 picks a free one.</summary>
        public int TlsPort { get; set; } = -1;

        /// <summary>The self-signed certificate for localhost made at Start when TLS is on.</summary>
        public X509Certificate2 Certificate { get; private set; }

        /// <summary>Where each handled message is logged.</summary>
        public TextWriter Log { get; set; } = Console.Out;

        public void AddSystem(string name, string description)
        {
            systems.Add(new KeyValuePair<string, string>(name, description));
        }

        public void AddUser(string id, string password)
        {
            users[id] = new User { Password = password, PasswordSet = DateTime.Now, LastAccessed = DateTime.Now };
        }

        public void Start()
        {
            Port = Listen(Port, false);
            if (TlsPort >= 0)
            {
                using (RSA key = RSA.Create(2048))
                {
                    var request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                    var names = new SubjectAlternativeNameBuilder();
                    names.AddDnsName("localhost");
                    request.CertificateExtensions.Add(names.Build());
                    request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(
                        new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
                    // A new self-signed certificate with a one-year life is made at each Start, so
                    // its thumbprint changes on every run; the gateway daemon instead uses a
                    // certificate from the key store it is configured with.
                    using (X509Certificate2 made = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1)))
                        Certificate = X509CertificateLoader.LoadPkcs12(made.Export(X509ContentType.Pfx), null);
                }
                Write("TLS certificate for localhost, thumbprint {0}", Certificate.GetCertHashString());
                TlsPort = Listen(TlsPort, true);
            }
        }

        /// <summary>Listens on every loopback address that "localhost" resolves to.</summary>
        private int Listen(int port, bool tls)
        {
            foreach (IPAddress address in Dns.GetHostAddresses("localhost"))
            {
                var listener = new TcpListener(address, port);
                listener.Start();
                port = ((IPEndPoint)listener.LocalEndpoint).Port;
                lock (listeners) listeners.Add(listener);
                Write("Listening on {0} port {1}{2}", address, port, tls ? " (TLS)" : "");
                new Thread(() => Accept(listener, tls)) { IsBackground = true }.Start();
            }
            return port;
        }

        public void Stop()
        {
            stopping = true;
            lock (listeners) listeners.ForEach(l => l.Stop());
            lock (clients) clients.ForEach(c => c.Close());
            Write("Stopped");
        }

        public void Dispose()
        {
            Stop();
        }

        private void Accept(TcpListener listener, bool tls)
        {
            while (!stopping)
            {
                TcpClient client;
                try { client = listener.AcceptTcpClient(); }
                catch (Exception) { return; }
                lock (clients) clients.Add(client);
                new Thread(() => Serve(client, tls)) { IsBackground = true }.Start();
            }
        }

        private void Serve(TcpClient client, bool tls)
        {
            try
            {
                Stream stream = client.GetStream();
                if (tls)
                {
                    var ssl = new SslStream(stream);
                    ssl.AuthenticateAsServer(Certificate);
                    stream = ssl;
                }
                while (!stopping && Handle(stream)) { }
            }
            catch (Exception e)
            {
                if (!stopping)
                    Write("Connection ended: {0}", e.Message);
            }
            finally
            {
                client.Close();
                lock (clients) clients.Remove(client);
            }
        }

        /// <summary>Reads and answers one message; false when the connection is to end.</summary>
        private bool Handle(Stream stream)
        {
            var header = new Reader(stream);
            int first = stream.ReadByte();
            if (first == -1)
                return false;
            int eyecatcher = (first << 24) | (header.Byte() << 16) | (header.Byte() << 8) | header.Byte();
            if (eyecatcher != Eyecatcher)
            {
                Write("Bad eyecatcher {0:x}", eyecatcher);
                return false;
            }
            header.Int(); // version
            int flow = header.Int();
            int id = header.Int();
            header.Int(); // return code
            string type = header.Text(header.Int());
            header.Bool(); // has security
            var r = new Reader(new MemoryStream(header.Bytes(header.Int())));

            switch (flow)
            {
                case FlowHandshake:
                    Handshake(stream, id, r);
                    return true;
                case FlowPong:
                    Write("PONG id={0}", id);
                    return true;
                case FlowClose:
                    Write("CLOSE");
                    return false;
                case FlowRequest when type == "ECI":
                    int callType = r.Int();
                    if (callType == 9)
                        ListSystems(stream, id, r);
                    else if (callType == 1 || callType == 12)
                        Eci(stream, id, callType, r);
                    else
                        Exception(stream, id, type, "Unsupported ECI call type " + callType);
                    return true;
                case FlowRequest when type == "ESI":
                    Esi(stream, id, r);
                    return true;
                default:
                    Write("Unsupported request type {0} (flow {1}), error reply", type, flow);
                    Send(stream, FlowError, id, InvalidRequestType, type, new Writer());
                    return true;
            }
        }

        private void Handshake(Stream stream, int id, Reader r)
        {
            var w = new Writer();
            string language = r.Utf(), region = r.Utf();
            w.Utf(language); w.Utf(region);
            w.Utf(r.Utf()); // vendor
            w.Utf(r.Utf()); // environment info
            w.Utf(r.Utf()); // program
            byte[] parameters = r.Bytes(r.Int());
            w.Int(parameters.Length); w.Bytes(parameters);
            string applid = r.Utf(), qualifier = r.Utf();
            w.Utf(applid); w.Utf(qualifier);
            Write("HANDSHAKE language={0} region={1} applid={2} qualifier={3}", language, region, applid, qualifier);
            Send(stream, FlowHandshake, id, 0, "BASE", w);
            Write("PING sent");
            Send(stream, FlowPing, int.MaxValue, 0, "BASE", new Writer());
        }

        private void ListSystems(Stream stream, int id, Reader r)
        {
            int wanted = r.Int();
            int rc = systems.Count == 0 ? -26 : wanted < systems.Count ? -25 : 0;
            var records = new Writer();
            if (rc == 0)
            {
                foreach (var system in systems)
                {
                    records.Padded(system.Key, 8); records.Byte(0);
                    records.Padded(system.Value, 60); records.Byte(0);
                }
            }
            var w = new Writer();
            w.Int(9); w.Int(systems.Count); w.Int(rc); w.Int(0);
            byte[] data = records.ToArray();
            w.Int(data.Length); w.Bytes(data);
            Write("LISTSYSTEMS wanted={0} count={1} rc={2}", wanted, systems.Count, rc);
            Send(stream, FlowReply, id, 0, "ECI", w);
        }

        private void Eci(Stream stream, int id, int callType, Reader r)
        {
            int extend = r.Int();
            int token = r.Int();
            r.Int(); r.Bool();
            string server = r.Text(r.Int());
            string user = r.Text(16).TrimEnd();
            string password = r.Password();
            string program = r.Text(8).TrimEnd();
            string transId = r.Text(4).TrimEnd();
            r.Int();
            int length = r.Int();
            int outbound = r.Bool() ? r.Int() : length;
            int inbound = r.Bool() ? r.Int() : length;
            bool ends = extend == 2 || extend == 4;
            byte[] commarea = new byte[length];
            r.Fill(commarea, ends ? 0 : outbound);
            List<Item> channel = null;
            string channelName = null;
            int channelCcsid = 0;
            if (r.Bool())
            {
                channelName = r.Name();
                channelCcsid = r.Int();
                channel = new List<Item>();
                for (int count = r.Int(); count > 0; count--)
                {
                    var item = new Item { Name = r.Name() };
                    r.Byte(); r.Byte(); r.Byte();
                    item.Char = r.Byte() == 2;
                    item.Ccsid = r.Int();
                    item.Data = r.Bytes(r.Int());
                    channel.Add(item);
                }
            }
            r.Short(); r.Bool(); r.Int(); r.Int(); // timeout, flag, -1, correlator
            string traceParent = null, adapterId = null, jwt = null;
            int traceLength = r.Int();
            if (traceLength >= 0)
            {
                traceParent = r.Text(traceLength);
                adapterId = r.Text(r.Int());
            }
            if (r.Int() != -1)
            {
                r.Int(); // token type
                jwt = r.Text(r.Int());
            }

            int rc = 0, rc2 = 0;
            string abend = "";
            if (Resolve(server) == null)
                rc = -22;
            else if (user.Length > 0 && users.Count > 0 && (!users.TryGetValue(user, out User known) || known.Password != password))
                rc = -27;
            else if (jwt != null && jwt.Split('.').Length != 3)
            {
                rc = -27;
                rc2 = -40;
            }
            else
            {
                lock (unitsOfWork)
                {
                    if ((token != 0 && !unitsOfWork.Contains(token)) || (ends && token == 0))
                        rc = -8;
                    else if (extend == 1 && token == 0)
                        unitsOfWork.Add(token = Interlocked.Increment(ref nextToken));
                    else if (extend != 1)
                        unitsOfWork.Remove(token);
                }
                if (rc == 0 && !ends && program != "ECHO")
                {
                    rc = -7;
                    // Any program but ECHO abends here with AEI0 without anything being run,
                    // whereas a real server runs whatever program it has defined.
                    abend = "AEI0";
                }
            }
            Write("ECI calltype={0} server={1} program={2} transid={3} user={4} extend={5} token={6} commarea={7}/{8} channel={9} traceparent={10} adapterid={11} jwt={12} rc={13} rc2={14}",
                callType, server, program, transId, user, extend, token, ends ? 0 : outbound, length,
                channelName ?? "none", traceParent ?? "none", adapterId ?? "none", jwt ?? "none", rc, rc2);

            var w = new Writer();
            w.Int(callType); w.Int(token); w.Int(0); w.Int(rc); w.Int(rc2); w.Padded(abend, 4);
            if (rc == 0 && !ends && length > 0)
            {
                string upper = Encoding.Latin1.GetString(commarea).ToUpperInvariant();
                commarea = Encoding.Latin1.GetBytes(upper);
                w.Int(length);
                w.Bool(inbound < length);
                if (inbound < length)
                {
                    w.Bool(true); w.Int(inbound);
                }
                w.Bytes(commarea.Take(inbound).ToArray());
            }
            else
            {
                w.Int(0); w.Bool(false);
            }
            w.Bool(rc == 0 && channel != null);
            if (rc == 0 && channel != null)
                EchoChannel(w, channelName, channelCcsid, channel);
            Send(stream, FlowReply, id, 0, "ECI", w);
        }

        /// <summary>
        /// ECHO of a channel: CHAR containers upper-cased and BIT containers reversed (modified),
        /// DISCARD deleted, and a CHAR container SUMMARY added with the names received.
        /// </summary>
        private static void EchoChannel(Writer w, string name, int ccsid, List<Item> items)
        {
            w.Padded(name + "\0", 16); w.Int(ccsid); w.Int(items.Count + 1);
            foreach (Item item in items)
            {
                byte modify = 3;
                byte[] data = item.Data;
                if (item.Name == "DISCARD")
                {
                    modify = 2;
                    data = new byte[0];
                }
                else if (item.Char)
                    data = CcsidEncoding(item.Ccsid).GetBytes(CcsidEncoding(item.Ccsid).GetString(data).ToUpperInvariant());
                else
                    data = data.Reverse().ToArray();
                WriteContainer(w, item.Name, modify, item.Char, item.Ccsid, data);
            }
            byte[] summary = System.Text.Encoding.UTF8.GetBytes(string.Join(",", items.Select(i => i.Name)));
            WriteContainer(w, "SUMMARY", 1, true, 1208, summary);
        }

        private static void WriteContainer(Writer w, string name, byte modify, bool isChar, int ccsid, byte[] data)
        {
            w.Padded(name + "\0", 16);
            w.Byte(modify); w.Byte(0); w.Byte(0);
            w.Byte(isChar ? (byte)2 : (byte)1);
            w.Int(ccsid); w.Int(data.Length); w.Bytes(data);
        }

        private static Encoding CcsidEncoding(int ccsid)
        {
            System.Text.Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            return ccsid == 1208 ? System.Text.Encoding.UTF8 : ccsid == 819 ? System.Text.Encoding.Latin1 : System.Text.Encoding.GetEncoding(ccsid);
        }

        private void Esi(Stream stream, int id, Reader r)
        {
            int callType = r.Int();
            if (callType != 0 && callType != 1)
            {
                Exception(stream, id, "ESI", "Unsupported ESI call type " + callType);
                return;
            }
            string userId = r.Text(10).TrimEnd();
            string password = r.Password();
            string server = r.Text(8).TrimEnd();
            string newPassword = callType == 1 ? r.Password() : null;

            int rc = 0;
            User user = null;
            if (Resolve(server) == null) rc = -22;
            else if (userId.Length == 0) rc = -100;
            else if (password.Length == 0) rc = -101;
            else if (callType == 1 && newPassword.Length == 0) rc = -102;
            else if (!users.TryGetValue(userId, out user)) rc = -108;
            else if (user.Password != password)
            {
                rc = -106;
                user.Invalid++;
            }
            Write("ESI {0} user={1} server={2} rc={3}", callType == 0 ? "verify" : "change", userId, server, rc);

            var w = new Writer();
            w.Int(rc);
            if (rc == 0)
            {
                DateTime now = DateTime.Now;
                if (newPassword != null)
                {
                    user.Password = newPassword;
                    user.PasswordSet = now;
                }
                w.Time(now);
                // Expiry is always 90 days after the password was last set in this program,
                // whereas the gateway reports what the server's security manager holds.
                w.Time(user.PasswordSet.AddDays(90));
                w.Time(user.LastAccessed);
                w.Int(user.Invalid);
                user.LastAccessed = now;
                user.Invalid = 0;
            }
            Send(stream, FlowReply, id, 0, "ESI", w);
        }

        private void Exception(Stream stream, int id, string type, string text)
        {
            Write("Exception reply: {0}", text);
            var w = new Writer();
            w.Bool(false); w.Utf(text);
            Send(stream, FlowException, id, 0, type, w);
        }

        /// <summary>The named system, or the first one for no name; null when unknown.</summary>
        private string Resolve(string server)
        {
            if (server.Length == 0)
                return systems.Count > 0 ? systems[0].Key : null;
            return systems.Any(s => s.Key == server) ? server : null;
        }

        private static void Send(Stream stream, int flow, int id, int rc, string type, Writer payload)
        {
            byte[] body = payload.ToArray();
            var w = new Writer();
            w.Int(Eyecatcher); w.Int(0); w.Int(flow); w.Int(id); w.Int(rc);
            w.Int(type.Length); w.Bytes(System.Text.Encoding.Latin1.GetBytes(type));
            w.Bool(false); w.Int(body.Length); w.Bytes(body);
            byte[] message = w.ToArray();
            stream.Write(message, 0, message.Length);
            stream.Flush();
        }

        private void Write(string format, params object[] args)
        {
            lock (logLock)
            {
                Log.WriteLine("[gateway] " + string.Format(format, args));
                Log.Flush();
            }
        }

        private sealed class User
        {
            public string Password;
            public DateTime PasswordSet, LastAccessed;
            public int Invalid;
        }

        private sealed class Item
        {
            public string Name;
            public bool Char;
            public int Ccsid;
            public byte[] Data;
        }

        /// <summary>Big-endian reads of the wire format.</summary>
        private sealed class Reader
        {
            private readonly Stream s;
            public Reader(Stream s) { this.s = s; }
            public byte[] Bytes(int n) { var b = new byte[n]; s.ReadExactly(b, 0, n); return b; }
            public void Fill(byte[] b, int n) { s.ReadExactly(b, 0, n); }
            public byte Byte() { return Bytes(1)[0]; }
            public bool Bool() { return Byte() != 0; }
            public short Short() { var b = Bytes(2); return (short)((b[0] << 8) | b[1]); }
            public int Int() { var b = Bytes(4); return (b[0] << 24) | (b[1] << 16) | (b[2] << 8) | b[3]; }
            public string Text(int n) { return System.Text.Encoding.Latin1.GetString(Bytes(n)); }
            public string Utf() { return System.Text.Encoding.UTF8.GetString(Bytes((ushort)Short())); }
            public string Password() { return Text(Int()).TrimEnd(); }
            public string Name() { string n = Text(16); int nul = n.IndexOf('\0'); return (nul < 0 ? n : n.Substring(0, nul)).TrimEnd(); }
        }

        /// <summary>Big-endian writes of the wire format.</summary>
        private sealed class Writer
        {
            private readonly MemoryStream s = new MemoryStream();
            public byte[] ToArray() { return s.ToArray(); }
            public void Bytes(byte[] b) { s.Write(b, 0, b.Length); }
            public void Byte(byte b) { s.WriteByte(b); }
            public void Bool(bool b) { s.WriteByte(b ? (byte)1 : (byte)0); }
            public void Int(int v) { Bytes(new[] { (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v }); }
            public void Utf(string t) { var b = System.Text.Encoding.UTF8.GetBytes(t); Bytes(new[] { (byte)(b.Length >> 8), (byte)b.Length }); Bytes(b); }
            public void Padded(string t, int n) { Bytes(System.Text.Encoding.Latin1.GetBytes((t ?? "").PadRight(n).Substring(0, n))); }
            public void Time(DateTime t)
            {
                foreach (int v in new[] { t.Year, t.Month - 1, t.Day, t.Hour, t.Minute, t.Second, t.Millisecond / 10 })
                    Int(v);
            }
        }
    }
}
