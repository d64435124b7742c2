/*
 * Builds a gateway ECI request that asks for a list of systems and parses the reply into
 * CicsServer entries. WriteObject sends the list-systems call type, the requested count, the
 * correlator and fixed placeholder fields. ReadObject reads the returned count, two return codes
 * and a length-prefixed buffer of fixed-width records. Servers stays empty until ReadObject runs,
 * and the count given to the constructor is replaced by the count in the reply.
 */
using System.Collections.Generic;

namespace IBM.CTG
{
    internal class ListSystemsRequest : GatewayRequest
    {
        // Local constants
        public const int ECI_NO_ERROR = 0;
        public const int ECI_ERR_MORE_SYSTEMS = -25;
        public const int ECI_ERR_NO_SYSTEMS = -26;

        private const int ECI_LISTSYSTEMS = 9;
        private const int NameLength = 8;
        private const int DescLength = 60;

        // Member variables
        private List<CicsServer> servers;
        private int serverCount;
        private int eciReturnCode;
        private int eciReturnCode2;
        public int EciReturnCode
        {
            get
            {
                return eciReturnCode;
            }
        }
        public int EciReturnCode2
        {
            get
            {
                return eciReturnCode2;
            }
        }

        /// <summary>
        /// serverCount is how many systems to ask for; WriteObject sends it, and ReadObject
        /// overwrites it with the reply's count.
        /// </summary>
        public ListSystemsRequest(int serverCount)
            : base("ECI")
        {
            Trace.Entry(this, 0x1200, "ListSystemsRequest", serverCount);
            servers = new List<CicsServer>();
            this.serverCount = serverCount;
            Trace.Exit(this, 0x1201, "ListSystemsRequest");
        }
        public List<CicsServer> Servers
        {
            get
            {
                return servers;
            }
        }
        internal override void WriteObject(JavaStreamWriter writer)
        {
            Trace.Entry(this, 0x1202, "WriteObject",
                        writer);
            // The call type goes first and the requested count second; the other fields are fixed
            // values, apart from the correlator.
            writer.WriteInt(ECI_LISTSYSTEMS);
            writer.WriteInt(serverCount);
            writer.WriteShort(0);               // Unused
            writer.WriteBool(false);            // Means data type 7 not supported
            writer.WriteInt(-1);                // eciRequest.addressSpace
            writer.WriteInt(Correlator);
            writer.WriteInt(-1);                // Timeout
            writer.WriteInt(-1);                // Flags
            Trace.Line(this, 0x1207, "Correlator={0}", Correlator);
            Trace.Exit(this, 0x1203, "WriteObject");
        }
        internal override void ReadObject(JavaStreamReader reader)
        {
            Trace.Entry(this, 0x1204, "ReadObject", reader);
            reader.ReadInt(); // skip count
            serverCount = reader.ReadInt();
            eciReturnCode = reader.ReadInt();
            eciReturnCode2 = reader.ReadInt();
            Trace.Line(this, 0x1206, "Correlator={0} Returned system count={1}, ECI return code={2}", Correlator, serverCount, eciReturnCode);
            int length = reader.ReadInt();
            // The buffer is read whatever the return code, so the whole reply is consumed.
            byte[] buffer = reader.ReadBytes(length);
            int offset = 0;
            // Records are parsed on a zero return code and on ECI_ERR_MORE_SYSTEMS, whose records
            // are the first of the systems; any other code leaves Servers unchanged.
            if (eciReturnCode == ECI_NO_ERROR || eciReturnCode == ECI_ERR_MORE_SYSTEMS)
            {
                // Clearing first means a repeated read replaces the earlier entries instead of
                // adding to them.
                servers.Clear();
                for (int loop = 0; loop < serverCount; loop++)
                {
                    // Each record advances 70 bytes (8 name, 1, 60 description, 1), but only 69
                    // must fit, so a 139-byte buffer gives two entries and a 138-byte buffer gives
                    // one, even if the reply reports more.
                    if (offset + NameLength + 1 + DescLength > buffer.Length)
                    {
                        break;
                    }
                    // Fields are decoded as ASCII, with trailing spaces and NULs trimmed.
                    string name = System.Text.Encoding.ASCII.GetString(buffer, offset, NameLength).TrimEnd(new char[] { ' ', '\0' });
                    // One byte after each field is skipped, here and after the description.
                    offset += NameLength + 1;
                    string description = System.Text.Encoding.ASCII.GetString(buffer, offset, DescLength).TrimEnd(new char[] { ' ', '\0' });
                    offset += DescLength + 1;
                    servers.Add(new CicsServer(name, description));
                }
            }
            Trace.Exit(this, 0x1205, "ReadObject");
        }
    }
}
