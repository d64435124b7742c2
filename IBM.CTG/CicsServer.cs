/*
 * Holds a CICS server's name and description as a read-only value, where equality, hashing and
 * both operators depend only on the name, compared case-insensitively, so description is ignored.
 */
using System;

namespace IBM.CTG
{
    public struct CicsServer : IEquatable<CicsServer>
    {
        private readonly string sysName;
        private readonly string sysDesc;

        public string Name => sysName;

        public string Description => sysDesc;

        public CicsServer(string name, string description)
        {
            sysName = name;
            sysDesc = description;
        }

        public bool Equals(CicsServer other)
        {
            // A null name, as in default(CicsServer), equals only another null name.
            if (this.sysName == null || other.sysName == null)
            {
                return this.sysName == other.sysName;
            }
            else
            {
                return this.sysName.Equals(other.sysName, StringComparison.OrdinalIgnoreCase);
            }
        }

        public override bool Equals(object obj) => (obj is CicsServer && Equals((CicsServer)obj));

        /// <summary>
        /// Returns just the name, which is null for a default instance.
        /// </summary>
        public override string ToString() => this.sysName;

        public override int GetHashCode()
        {
            // Upper-casing keeps hashes consistent with the case-insensitive Equals, so "abc" and
            // "ABC" hash alike; a null name hashes to 0.
            return this.sysName == null ? 0 : this.sysName.ToUpperInvariant().GetHashCode();
        }

        /// <summary>
        /// Repeats the comparison in Equals instead of calling it, so both must change together.
        /// </summary>
        public static bool operator ==(CicsServer cs1, CicsServer cs2)
        {
            if (cs1.sysName == null || cs2.sysName == null)
            {
                return cs1.sysName == cs2.sysName;
            }
            else
            {
                return cs1.sysName.Equals(cs2.sysName, StringComparison.OrdinalIgnoreCase);
            }
        }

        public static bool operator !=(CicsServer cs1, CicsServer cs2)
        {
            if (cs1.sysName == null || cs2.sysName == null)
            {
                return cs1.sysName != cs2.sysName;
            }
            else
            {
                return !cs1.sysName.Equals(cs2.sysName, StringComparison.OrdinalIgnoreCase);
            }
        }
    }
}
