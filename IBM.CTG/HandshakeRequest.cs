using System;
using System.Globalization;

namespace IBM.CTG
{
    // Note: notice the "environment info" parameter that is sent as the first argument to
    // setTransaction by the C# code.Note also that the C/Internet Gateway code is expecting
    // to receive this and will decode this internally when it sees it has a parameter.
    //
    // The server needs to scan the parameters for the environment info parameter and decode
    // it.
    internal class HandshakeRequest : GatewayRequest
    {
        private CultureInfo culture;
        private string environmentInfo;
        private string applid;
        private string applidQual;

        public HandshakeRequest(string applid, string applidQualifier)
            : base(FlowType.Handshake)
        {
            Trace.Entry(this, 5632, "HandshakeRequest", applid, applidQualifier);
            culture = CultureInfo.CurrentCulture;
            // This text is sent to the gateway in the handshake, and the gateway decodes it as the
            // environment info parameter.
            environmentInfo = "OS: " + Environment.OSVersion.VersionString + " CLR: " + Environment.Version.ToString();
            this.applid = applid;
            this.applidQual = applidQualifier;
            Trace.Exit(this, 5633, "HandshakeRequest");
        }

        public CultureInfo Culture
        {
            get { return culture; }
        }

        public string EnvironmentInfo
        {
            get { return environmentInfo; }
        }

        public string Applid
        {
            get { return applid; }
        }

        public string ApplidQualifier
        {
            get { return applidQual; }
        }

        internal override void WriteObject(JavaStreamWriter writer)
        {
            Trace.Entry(this, 5634, "WriteObject", writer);
            // Split the culture name...
            string[] cultureParts = culture.Name.Split('-');
            // The first subtag of the culture name is the language; the invariant culture, whose
            // name is empty, gives an empty one.
            writer.WriteUTF(cultureParts[0]);
            if (cultureParts.Length > 1)
            {
                // The region is the last subtag. For example, "en-US" gives "US" and "zh-Hans-CN"
                // gives "CN".
                writer.WriteUTF(cultureParts[cultureParts.Length - 1]);
            }
            else
            {
                writer.WriteUTF(String.Empty);
            }
            writer.WriteUTF(String.Empty);

            // Write the environment info
            writer.WriteUTF(environmentInfo);

            // Write out "parameters ignored"
            writer.WriteUTF(null); // This is the program name, which not appear in our handshake exchange.
            // A count of 0 means no parameter bytes follow.
            writer.WriteInt(0);

            // Write out the other fields.
            writer.WriteUTF(this.applid);
            writer.WriteUTF(this.applidQual);

            Trace.Exit(this, 5635, "WriteObject");
        }

        internal override void ReadObject(JavaStreamReader reader)
        {
            Trace.Entry(this, 5636, "ReadObject", reader);
            // Reconstruct the culture from the fields passed across...
            string language = reader.ReadUTF();
            string region = reader.ReadUTF();
            string vendor = reader.ReadUTF();
            // An empty second field means a culture built from the language alone.
            if (region.Length > 0)
            {
                culture = new CultureInfo(language + "-" + region);
            }
            else
            {
                culture = new CultureInfo(language);
            }

            // Read the environment info
            environmentInfo = reader.ReadUTF();

            // Read out "parameters ignored"
            reader.ReadUTF();
            int numParms = reader.ReadInt();
            // Parameter bytes are read only to stay aligned in the stream; their content is
            // discarded.
            if (numParms > 0)
            {
                // Read them, but ignore.
                reader.ReadBytes(numParms);
            }

            // Read out the other fields
            this.applid = reader.ReadUTF();
            this.applidQual = reader.ReadUTF();
            Trace.Exit(this, 5637, "ReadObject");
        }
    }
}
