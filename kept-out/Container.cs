using System;
using System.Globalization;

namespace IBM.CTG
{
    /// <summary>
    /// A named data item of type BIT (bytes) or CHAR (a string encoded with Ccsid on send). Data is
    /// held in bitData or charData according to the type.
    /// </summary>
    public sealed class Container : IDisposable
    {
        private Boolean isDisposed;
        private Channel parent;
        private String name;
        private ContainerType type;
        private Int32 ccsid;
        private Byte[] bitData;
        private String charData;

        /// <summary>
        /// Returns the ID, which is the name with which this Container was created.
        /// </summary>
        public String Name
        {
            get
            {
                return name;
            }
        }

        /// <summary>
        /// Returns the Container type, either ContainerType.BIT or ContainerType.CHAR.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Naming", "CA1721:PropertyNamesShouldNotMatchGetMethods", Justification = "Fix later")]
        public ContainerType Type
        {
            get
            {
                return type;
            }
        }

        /// <summary>
        /// Returns the CCSID of this Container. This is specified as part of an override method when creating character containers.
        /// Where there is no override method specified when creating character containers the CCSID used is 1208 (UTF-8).
        /// </summary>
        public Int32 Ccsid
        {
            get
            {
                return ccsid;
            }
        }

        private Object lockObj = new Object();

        /// <summary>
        /// Used for containers that first appear in a reply. Type and CCSID keep their default
        /// values until ReadObject fills them.
        /// </summary>
        internal Container(String name, Channel parent)
        {
            Trace.Entry(this, 0x180e, "Container", name, parent);
            this.name = name;
            this.parent = parent;
            Trace.Exit(this, 0x180f, "Container");
        }

        // throws NotSupportedException
        internal Container(String name, ContainerType type, Int32 ccsid, Channel parent) : this(name, parent)
        {
            Trace.Entry(this, 0x1800, "Container", name, type, ccsid, parent);
            this.type = type;

            // Only CHAR containers need a CCSID that CcsidMappings accepts. BIT containers take 0
            // without any check.
            if (type == ContainerType.CHAR && !CcsidMappings.ValidateCcsid(ccsid))
            {
                NotSupportedException e = new NotSupportedException(String.Format(CultureInfo.CurrentCulture,
                    Messages.NotSupported_CCSID, ccsid));
                Trace.Exc(this, 0x1816, e);
                throw e;
            }
            this.ccsid = ccsid;
            Trace.Exit(this, 0x1801, "Container");
        }

        /// <summary>
        /// Returns the bit data held in this container.
        /// </summary>
        /// <exception cref="ContainerTypeException">If this container is not of type ContainerType.BIT</exception>
        /// <returns>The data held by this container or null if no data has been set</returns>
        public Byte[] GetBitData()
        {
            Trace.Entry(this, 0x1802, "GetBitData");
            Byte[] b = null;
            lock (lockObj)
            {
                ExceptionIfDisposed();

                if (Type != ContainerType.BIT)
                {
                    throw ContainerTypeException.CreateContainerTypeException("GetBitData", type);
                }

                if (bitData != null)
                {
                    // A copy is returned so callers cannot change the stored array. This also lets
                    // ReadObject refill bitData in place.
                    b = (Byte[])bitData.Clone();
                }
            }
            Trace.Exit(this, 0x1803, "GetBitData", b);
            return b;
        }

        /// <summary>
        /// Returns the character data held in this container.
        /// </summary>
        /// <exception cref="ContainerTypeException">If this container is not of type ContainerType.CHAR</exception>
        /// <returns>The data held by this container or null if no data has been set</returns>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate")]
        public String GetCharData()
        {
            Trace.Entry(this, 0x1804, "GetCharData");
            lock (lockObj)
            {
                ExceptionIfDisposed();

                if (Type != ContainerType.CHAR)
                {
                    throw ContainerTypeException.CreateContainerTypeException("GetCharData", type);
                }
                if (Trace.TraceLevel >= TraceLevel.Full)
                {
                    String tracedData = charData;
                    if (tracedData != null && tracedData.Length > Trace.DataDumpLength)
                    {
                        tracedData = String.Format(CultureInfo.InvariantCulture, "string[{0}]", tracedData.Length);
                    }
                    Trace.Exit(this, 0x1805, "GetCharData", tracedData);
                }
                return charData;
            }
        }

        /// <summary>
        /// Set the bit data of this container
        /// </summary>
        /// <param name="bitData">The bit data to set</param>
        /// <exception cref="ContainerTypeException">If this container is not of type ContainerType.BIT</exception>
        public void SetData(Byte[] bitData)
        {
            Trace.Entry(this, 0x1806, "SetData", bitData);
            lock (lockObj)
            {
                ExceptionIfDisposed();

                if (Type != ContainerType.BIT)
                {
                    throw ContainerTypeException.CreateContainerTypeException("SetData(byte[])", type);
                }

                if (bitData != null)
                {
                    // The caller's array is copied, so later changes to it do not affect the
                    // container.
                    this.bitData = (Byte[])bitData.Clone();
                }
                else
                {
                    this.bitData = bitData;
                }
            }
            Trace.Exit(this, 0x1807, "SetData");
        }

        /// <summary>
        /// Set the character data of this container
        /// </summary>
        /// <param name="charData">The data to set</param>
        /// <exception cref="ContainerTypeException">If this container is not of type ContainerType.CHAR</exception>
        public void SetData(String charData)
        {
            if (Trace.TraceLevel >= TraceLevel.Full)
            {
                String tracedData = charData;
                if (tracedData != null && tracedData.Length > Trace.DataDumpLength)
                {
                    tracedData = String.Format(CultureInfo.InvariantCulture, "string[{0}]", tracedData.Length);
                }
                Trace.Entry(this, 0x1808, "SetData", tracedData);
            }
            lock (lockObj)
            {
                ExceptionIfDisposed();

                if (Type != ContainerType.CHAR)
                {
                    throw ContainerTypeException.CreateContainerTypeException("SetData(String)", type);
                }

                this.charData = charData;
            }
            Trace.Exit(this, 0x1809, "SetData");
        }

        /// <remarks>
        /// Constructs the bytes to be sent to CTG as part of the ECI request.
        /// </remarks>
        internal void WriteObject(JavaStreamWriter writer)
        {
            Trace.Entry(this, 0x180a, "WriteObject", writer);
            lock (lockObj)
            {
                // Record layout: a 16-byte NUL-padded name, the byte 0x01, two zero bytes, the
                // type plus 1, the CCSID, the data length, then the data. ReadObject reads the
                // same layout.
                writer.WritePaddedString(Name + '\0', 0x10);
                writer.WriteByte(0x01);
                writer.WriteByte(0x00);
                writer.WriteByte(0x00);
                // On the wire the type is the enum value plus 1. ReadObject subtracts 1.
                writer.WriteByte((Byte)((Int32)Type + 1));
                writer.WriteInt(Ccsid);
                Byte[] data = bitData;
                if (type == ContainerType.CHAR)
                {
                    if (charData != null)
                    {
                        // CHAR data is encoded on every send, so the length written is in bytes,
                        // not characters.
                        data = CcsidMappings.GetEncodingFromCcsId(Ccsid).GetBytes(charData);
                    }
                    else
                    {
                        data = null;
                    }
                }
                if (data != null)
                {
                    writer.WriteInt(data.Length);
                    writer.WriteBytes(data, 0, data.Length);
                }
                else
                {
                    writer.WriteInt(0);
                }
            }
            Trace.Exit(this, 0x180b, "WriteObject");
        }

        /// <param name="reader">The incoming ECI reply</param>
        internal ModifyType ReadObject(JavaStreamReader reader)
        {
            Trace.Entry(this, 0x180c, "ReadObject", reader);
            ModifyType result;
            lock (lockObj)
            {
                // In a reply, the first byte of the record is the modify type.
                result = (ModifyType)reader.ReadByte();
                reader.ReadByte(); //skip empty bytes
                reader.ReadByte();
                // The reply can change both the type and the CCSID of an existing container.
                type = (ContainerType)(reader.ReadByte() - 1);
                ccsid = reader.ReadInt();

                int dataLength = reader.ReadInt();
                if (dataLength > 0)
                {
                    // When the length is unchanged the existing array is refilled instead of
                    // allocating a new one. No caller holds this array, because SetData and
                    // GetBitData copy it.
                    if (bitData != null && dataLength == bitData.Length)
                    {
                        reader.ReadBytes(bitData, 0, dataLength);
                    }
                    else
                    {
                        bitData = reader.ReadBytes(dataLength);
                    }

                    // decode any character data returned here
                    if (Type == ContainerType.CHAR)
                    {
                        // Character replies arrive as bytes and are decoded with the CCSID just
                        // read. bitData is then cleared so only one of the two stores holds data.
                        charData = CcsidMappings.GetEncodingFromCcsId(Ccsid).GetString(bitData);

                        bitData = null;
                    }
                }
                else
                {
                    // A length of zero or less clears both stores, so the getters return null.
                    bitData = null;
                    charData = null;
                }
            }

            Trace.Exit(this, 0x180d, "ReadObject", result);
            return result;
        }

        public void Dispose()
        {
            Trace.Entry(this, 0x1810, "Dispose");
            lock (lockObj)
            {
                if (!isDisposed)
                {
                    try
                    {
                        // This removes the container from its parent's map.
                        // ContainerNotFoundException means it was already removed by
                        // DeleteContainer or by a reply.
                        parent.DeleteContainer(Name);
                    }
                    catch (ContainerNotFoundException e)
                    {
                        Trace.Line(this, 0x1812, "Container has already been deleted. {0}", e.Message);
                    }

                    bitData = null;
                    charData = null;
                    isDisposed = true;
                    GC.SuppressFinalize(this);
                }
            }
            Trace.Exit(this, 0x1811, "Dispose");
        }

        private void ExceptionIfDisposed()
        {
            Trace.Entry(this, 0x1813, "ExceptionIfDisposed");
            if (isDisposed)
            {
                ObjectDisposedException e = new ObjectDisposedException("Container");
                Trace.Exc(this, 0x1815, e);
                throw e;
            }
            Trace.Exit(this, 0x1814, "ExceptionIfDisposed");
        }
    }
}
