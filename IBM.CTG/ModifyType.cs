/*
 * Byte-sized codes for whether an item was added, deleted, modified or unchanged.
 */
namespace IBM.CTG
{
    internal enum ModifyType : byte
    {
        /// <summary>
        /// Values start at 1, so a default of 0 matches no member.
        /// </summary>
        Added = 1,
        Deleted = 2,
        Modified = 3,
        Unchanged = 4
    }
}
