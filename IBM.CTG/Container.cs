using System;
using System.Globalization;
using System.Text;

namespace IBM.CTG
{
    /// <summary>
    /// This class defines the container objects that can be used
    /// when invoking a CICS ECI, EPI, or external security server program.
    /// </summary>
    public sealed class Container : IDisposable
    {
        #region Private Fields
        /// <summary>
        /// Set once by Dispose and never cleared; every public data method checks it while holding
        /// lockObj.
        /// </summary>
        private bool           isDisposed = false;
        private Channel        parent;
        private string         name;
        private ContainerType  type;
        private int            ccsid;
        /// <summary>
        /// Only one data field is used, chosen by type: BIT keeps bytes here, CHAR keeps a string
        /// in charData. ReadObject decodes received CHAR bytes into charData and then clears
        /// bitData.
        /// </summary>
        private byte[]         bitData;
        private string         charData;
        /// <summary>
        /// Guards every read and write of the fields below, so serialization, data access and
        /// disposal never interleave on one container.
        /// </summary>
        private object		   lockObj = new object();
        #endregion

        #region Public Properties
        /// <summary>
        /// Gets the name of this container.
        /// <para>
        /// The container name is used to identify the container to CICS.
        /// </para>
        /// </summary>
        public string Name
        {
            get { return name; }
        }

        /// <summary>
        /// Gets the type of this container.
        /// <see cref="ContainerType"/>
        /// </summary>
        public ContainerType Type
        {
            get { return type; }
        }

        /// <summary>
        /// Gets the CCSID (Coded Character Set ID) used by a
        /// <see cref="ContainerType.CHAR">CHAR</see>
        /// container.
        /// <para>
        /// The CCSID is specified when the container is created
        /// and cannot be changed subsequently.
        /// Data that has been set into a CHAR container
        /// is encoded in the container's CCSID.
        /// </para>
        /// </summary>
        public int Ccsid
        {
            get { return ccsid; }
        }
        #endregion

        #region Internal Constructors
        /* These constructors are marked internal so that containers
         * are created via the Channel object.
         */
        internal Container(string name, Channel parent)
        {
            // This constructor leaves type and ccsid at their default values; the other
            // constructor or ReadObject fills them in.
            Trace.Entry(this, 0x180E, "Container", new Object[] {name, parent});

            this.name   = name;
            this.parent = parent;

            Trace.Exit(this, 0x180F, "Container");
        }

        internal Container(string name, ContainerType type, int ccsid, Channel parent)
            : this(name, parent)
        {
            Trace.Entry(this, 0x1800, "Container", new Object[] {name, type, ccsid, parent});

            this.type = type;
            // The CCSID is validated only for CHAR containers; a BIT container keeps whatever
            // ccsid it is given. Throwing here means no container is created.
            if(type == ContainerType.CHAR && !CcsidMappings.ValidateCcsid(ccsid))
            {
                NotSupportedException nsEx = new NotSupportedException(
                    String.Format(CultureInfo.CurrentCulture, Messages.NotSupported_CCSID, ccsid));
                Trace.Exc(this, 0x1816, nsEx);
                throw nsEx;
            }
            this.ccsid = ccsid;

            Trace.Exit(this, 0x1801, "Container");
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// Gets the value of the container as an array of bytes.
        /// This method is valid only for containers of type
        /// <see cref="ContainerType.BIT">BIT</see>.
        /// It will return a copy of the container data; subsequent
        /// changes to the data of this container will not be reflected in a copy returned by this method.
        /// </summary>
        /// <returns>
        /// A copy of the data from this container.
        /// </returns>
        /// <exception cref="ContainerTypeException">
        /// This container is not of type BIT.
        /// </exception>
        public byte[] GetBitData()
        {
            Trace.Entry(this, 0x1802, "GetBitData", new Object[] { });

            byte[] retVal = null;

            lock (lockObj)
            {
                ExceptionIfDisposed();

                if(Type != ContainerType.BIT)
                {
                    throw ContainerTypeException.CreateContainerTypeException("GetBitData", type);
                }

                if (bitData != null)
                {
                    // A copy is returned so the caller cannot alter the stored bytes; the result
                    // is null when no data has been set.
                    retVal = (byte[])bitData.Clone();
                }
            }
            Trace.Exit(this, 0x1803, "GetBitData", retVal);
            return(retVal);
        }

        /// <summary>
        /// Gets the value of the container as a string.
        /// This method is valid only for containers of type
        /// <see cref="ContainerType.CHAR">CHAR</see>.
        /// The string data returned by this method will be in UTF-16 encoding, regardless of the
        /// CCSID that is in force for the container.
        /// </summary>
        /// <returns>
        /// The string data from this container.
        /// </returns>
        /// <exception cref="ContainerTypeException">
        /// This container is not of type CHAR.
        /// </exception>
        public string GetCharData()
        {
            Trace.Entry(this, 0x1804, "GetCharData", new Object[] { });
            string retVal;

            lock (lockObj)
            {
                ExceptionIfDisposed();

                if (Type != ContainerType.CHAR)
                {
                    throw ContainerTypeException.CreateContainerTypeException("GetCharData", type);
                }

                // The exit line is written only at Info level or above, and only once the type
                // check has passed. A string longer than DataDumpLength is traced by length alone;
                // a 5000-character string appears as "string[5000]".
                if((int)Trace.TraceLevel >= (int)System.Diagnostics.TraceLevel.Info)
                {
                    String tracedData = charData;
                    if (tracedData != null && tracedData.Length > Trace.DataDumpLength)
                    {
                        tracedData = String.Format(
                            CultureInfo.InvariantCulture,
                            "string[{0}]", tracedData.Length);
                    }
                    Trace.Exit(this, 0x1805, "GetCharData", tracedData);
                }
                retVal = charData;
            }
            return(retVal);
        }

        /// <summary>
        /// Sets the value of the container to an array of bytes.
        /// This method is valid only for containers of type
        /// <see cref="ContainerType.BIT">BIT</see>.
        /// </summary>
        /// <param name="bitData">
        /// The data for this container.
        /// </param>
        /// <exception cref="ContainerTypeException">
        /// This container is not of type BIT.
        /// </exception>
        public void SetData(byte[] bitData)
        {
            Trace.Entry(this, 0x1806, "SetData", new Object[] {bitData});

            lock (lockObj)
            {
                ExceptionIfDisposed();

                if (Type != ContainerType.BIT)
                {
                    throw ContainerTypeException.CreateContainerTypeException("SetData(byte[])", type);
                }

                if (bitData != null)
                {
                    // Stores a copy, so later changes to the caller's array do not reach the
                    // container.
                    this.bitData = (byte[])bitData.Clone();
                }
                else //this will reset a contianer to empty
                {
                    this.bitData = bitData;
                }
            }
            Trace.Exit(this, 0x1807, "SetData");
        }

        /// <summary>
        /// Sets the value of the container as a string.
        /// This method is valid only for containers of type
        /// <see cref="ContainerType.CHAR">CHAR</see>.
        /// </summary>
        /// <param name="charData">
        /// The data for this container.
        /// </param>
        /// <exception cref="ContainerTypeException">
        /// This container is not of type CHAR.
        /// </exception>
        public void SetData(string charData)
        {
            // The entry line is written only at Info level or above, and long strings are traced
            // by length alone, as in GetCharData.
            if((int)Trace.TraceLevel >= (int)System.Diagnostics.TraceLevel.Info)
            {
                String tracedData = charData;
                if (tracedData != null && tracedData.Length > Trace.DataDumpLength)
                {
                    tracedData = String.Format(
                        CultureInfo.InvariantCulture,
                        "string[{0}]", tracedData.Length);
                }
                Trace.Entry(this, 0x1808, "SetData", new Object[] {tracedData});
            }
            lock (lockObj)
            {
                ExceptionIfDisposed();

                if (Type != ContainerType.CHAR)
                {
                    throw ContainerTypeException.CreateContainerTypeException("SetData(String)", type);
                }
                // The string is kept as given; it is encoded into the container CCSID only when
                // WriteObject runs.
                this.charData = charData;
            }
            Trace.Exit(this, 0x1809, "SetData");
        }

        /// <summary>
        /// The field order written here must match the order ReadObject expects: a 16-byte padded
        /// name, three single bytes, the type byte, a 4-byte CCSID, a 4-byte length, then the data.
        /// </summary>
        internal void WriteObject(JavaStreamWriter writer)
        {
            Trace.Entry(this, 0x180A, "WriteObject", new Object[] { writer });

            // Write the container data out to the stream
            lock (lockObj)
            {
                // Build the container name
                writer.WritePaddedString(Name + "\0", 16);

                writer.WriteByte(0x01); // containerInfo

                // Unsupported flags 
                writer.WriteByte(0x00); // flags
                writer.WriteByte(0x00); // spare2

                // writer container type
                writer.WriteByte((byte)(Type + 1));

                // write ccsid
                writer.WriteInt(Ccsid);

                byte[] buffer = bitData;

                // Encode any string data using the container CCSID
                if (Type == ContainerType.CHAR)
                {
                    if (charData != null)
                    {
                        // CHAR data is encoded in the container CCSID at write time, so the length
                        // written is a byte count, not a character count.
                        buffer = CcsidMappings.GetEncodingFromCcsId(Ccsid).GetBytes(charData);
                    }
                    else
                    {
                        buffer = null;
                    }
                }

                // if we have some data then write it out
                if (buffer != null)
                {
                    writer.WriteInt(buffer.Length);
                    writer.WriteBytes(buffer, 0, buffer.Length);
                }
                else // if we dont then write out the length of the data (i.e. zero).
                {
                    // Null data goes out as length 0, and ReadObject turns length 0 back into null
                    // on both fields.
                    writer.WriteInt(0);
                }
            }

            Trace.Exit(this, 0x180B, "WriteObject");
        }

        internal ModifyType ReadObject(JavaStreamReader reader)
        {
            Trace.Entry(this, 0x180C, "ReadObject", new Object[] { reader });

            ModifyType retVal;
            lock (lockObj)
            {
                retVal = (ModifyType)reader.ReadByte();
                reader.ReadByte(); // flags
                reader.ReadByte(); // spare2
                // Subtracts the one that WriteObject adds to the type, so the two methods must
                // always change together.
                type = (ContainerType)(reader.ReadByte() - 1); // type of container
                ccsid = reader.ReadInt(); // container CCSID
                int length = reader.ReadInt(); // response data length
                if (length > 0)
                {
                    // Reuses the existing array when the length matches. GetBitData hands out
                    // copies, so arrays held by callers are not overwritten.
                    if (bitData != null && length == bitData.Length) // just overwrite the array
                    {
                        reader.ReadBytes(bitData, 0, length);
                    }
                    else
                    {
                        bitData = reader.ReadBytes(length);
                    }

                    // We will have received string data in its raw format so decode it back to a .NET string.
                    if (Type == ContainerType.CHAR)
                    {
                        // Decodes with the CCSID just read from the stream, which replaces the one
                        // set when the container was created.
                        charData = CcsidMappings.GetEncodingFromCcsId(Ccsid).GetString(bitData);
                        bitData = null;
                    }
                }
                else
                {
                    // A length of zero or less clears both data fields.
                    bitData = null;
                    charData = null;
                }
            }
            Trace.Exit(this, 0x180D, "ReadObject", retVal);
            return retVal;
        }
        #endregion

        #region IDisposable Members

        /// <summary>
        /// Dispose of a Container object, freeing associated resources.
        /// <para>
        /// This method deletes the container with the given name from the Channel.
        /// Once a container has been deleted, it may not be used in subsequent calls.
        /// </para>
        /// </summary>
        public void Dispose()
        {
            Trace.Entry(this, 0x1810, "Dispose", new Object[] { });

            lock (lockObj)
            {
                // A second Dispose call does nothing.
                if (!isDisposed)
                {
                    try
                    {
                        // A missing container is tolerated so Dispose still completes. Any other
                        // exception propagates with isDisposed still false, so Dispose can be
                        // called again.
                        parent.DeleteContainer(Name);
                    }
                    catch (ContainerNotFoundException ex)
                    {
                        // Unable to delete the container, container not found exception was thrown.
                        Trace.Line(this, 0x1812, "Container has already been deleted. {0}", ex.Message);
                    }
                    bitData = null;
                    charData = null;
                    isDisposed = true;

                    GC.SuppressFinalize(this); // to avoid the finalizer being called
                }
            }
            Trace.Exit(this, 0x1811, "Dispose");
        }

        private void ExceptionIfDisposed()
        {
            Trace.Entry(this, 0x1813, "ExceptionIfDisposed", new Object[] { });
            
            if (isDisposed)
            {
                ObjectDisposedException ode = new ObjectDisposedException("Container");
                Trace.Exc(this, 0x1815, ode);
                throw ode;
            }
            
            Trace.Exit(this, 0x1814, "ExceptionIfDisposed");
        }
        #endregion
    } //class Container
} //namespace IBM.CTG
