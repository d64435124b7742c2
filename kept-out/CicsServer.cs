using System;

namespace IBM.CTG
{
    /// <summary>
    /// Identifies a server by name only. Description plays no part in equality or hashing.
    /// </summary>
    public struct CicsServer : IEquatable<CicsServer>
    {
        readonly String sysName;
        readonly String sysDesc;

        public String Name
        {
            get { return sysName; }
        }

        public String Description
        {
            get { return sysDesc; }
        }

        public CicsServer(String name, String description)
        {
            sysName = name;
            sysDesc = description;
        }

        /// <remarks>
        /// Perform a case-insensitive comparison of server names
        /// </remarks>
        public Boolean Equals(CicsServer other)
        {
            // Names that differ only in case are equal. Two null names are also equal, so default
            // instances compare equal.
            return String.Equals(sysName, other.sysName, StringComparison.OrdinalIgnoreCase);
        }

        /// <remarks>
        /// Perform a case-insensitive comparison of server names
        /// </remarks>
        public override Boolean Equals(Object obj)
        {
            if (obj is CicsServer)
                return Equals((CicsServer)obj);
            else
                return false;
        }

        public override String ToString()
        {
            return sysName;
        }

        /// <remarks>
        /// Create a hashcode, using case-insensitive server names
        /// </remarks>
        public override Int32 GetHashCode()
        {
            // ToUpperInvariant gives names that are equal ignoring case the same hash. A null name
            // hashes to 0.
            if (sysName == null)
                return 0;
            else
                return sysName.ToUpperInvariant().GetHashCode();
        }

        /// <remarks>
        /// Perform a case-insensitive comparison of server names
        /// </remarks>
        public static Boolean operator ==(CicsServer cs1, CicsServer cs2)
        {
            return String.Equals(cs1.sysName, cs2.sysName, StringComparison.OrdinalIgnoreCase);
        }

        /// <remarks>
        /// Perform a case-insensitive comparison of server names
        /// </remarks>
        public static Boolean operator !=(CicsServer cs1, CicsServer cs2)
        {
            return !String.Equals(cs1.sysName, cs2.sysName, StringComparison.OrdinalIgnoreCase);
        }
    }
}
