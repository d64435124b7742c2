namespace IBM.CTG
{
    /// <summary>
    /// This is an internal struct for the ECI
    /// Represents whether the (modified) data is from (added to or deleted from) or has been modified 
    /// relative to the data that is already in a container
    /// Note: this is not relevant for request of reply messages as all dats can be assumed to be Added, but will be requried by the commit protocol
    /// </summary>
    internal enum ModifyType : byte
    {
        ///<summary>Added to.  No need to send an update back. </summary>
        Added = 0x01,
        ///<summary>Deleted from. No need to send an update back. Note: This is not a valid case.</summary>
        Deleted = 0x02,
        ///<summary>Data has been modified, need to send an update back.</summary>
        Modified = 0x03,
        ///<summary>Data is unchanged.</summary>
        Unchanged = 0x04
    }
}
