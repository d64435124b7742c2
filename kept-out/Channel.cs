using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace IBM.CTG
{
    /// <summary>
    /// Holds the named containers that travel with an ECI request. All access to the container map
    /// goes through lockObj, and every public method fails with ObjectDisposedException once the
    /// channel is disposed.
    /// </summary>
    public sealed class Channel : IDisposable
    {
        /// <summary>
        /// A name is valid only if every character appears in this list. A space or any non-ASCII
        /// letter therefore makes it invalid.
        /// </summary>
        private const String ValidNameChars =
            "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789<>$@#/%&?!:|\"=';.-_";

        private Boolean isDisposed;
        private String name;
        /// <summary>
        /// Zero means no channel CCSID has been chosen yet. The first CHAR container created sets
        /// it; otherwise WriteObject sets it to 1208 on the first send and it keeps that value
        /// afterwards.
        /// </summary>
        private Int32 ccsid;

        /// <summary>
        /// The name of this channel. The channel name must contain 1 to 16 characters. Valid characters are:
        /// A-Z, a-z, 0-9, and the following characters: $ @ # / &#37; &amp; ? ! : | " = ' ; . - _ and &lt; &gt;.
        /// </summary>
        public String Name
        {
            get
            {
                return name;
            }
        }

        internal Boolean IsDisposed
        {
            get
            {
                return isDisposed;
            }
        }
        private Object lockObj = new Object();
        /// <summary>
        /// The default string comparer is ordinal and case-sensitive, so "Data" and "DATA" are two
        /// separate containers.
        /// </summary>
        private Dictionary<String, Container> containers = new Dictionary<String, Container>();

        /// <summary>
        /// Initializes a new instance of the Channel class.
        /// </summary>
        /// <remarks>
        /// Channels are identified by the specified name.
        /// </remarks>
        /// <param name="name">The name of the channel</param>
        public Channel(String name)
        {
            Trace.Entry(this, 0x1700, "Channel", name);
            // ValidateName throws ArgumentNullException for null and returns false for other bad
            // names, so null never reaches the InvalidNameException below.
            if (!ValidateName(name, "name"))
            {
                InvalidNameException e = new InvalidNameException(String.Format(CultureInfo.CurrentCulture,
                    Messages.InvalidName_Channel, name));
                Trace.Exc(this, 0x1729, e);
                throw e;
            }
            this.name = name;
            Trace.Exit(this, 0x1701, "Channel");
        }

        /// <summary>
        /// Check the characters of a channel or container is valid
        /// </summary>
        /// <param name="a_name">The channel or container name</param>
        /// <param name="argumentName">The name of the argument to be placed in any exceptions</param>
        private static Boolean ValidateName(String a_name, String argumentName)
        {
            Trace.Entry(typeof(Channel), 0x1720, "ValidateName", a_name);
            Boolean ok = true;
            // Null is an argument error, not an invalid name, so it throws here instead of
            // returning false.
            if (a_name == null)
            {
                ArgumentNullException e = new ArgumentNullException(argumentName);
                Trace.Exc(typeof(Channel), 0x172a, e);
                throw e;
            }

            // The name must be 1 to 16 characters long. An empty string fails here, and the
            // character loop below does not run for it.
            if (a_name.Length < 1 || a_name.Length > 16)
            {
                ok = false;
            }

            foreach (Char c in a_name)
            {
                if (ValidNameChars.IndexOf(c) == -1)
                {
                    ok = false;
                    break;
                }
            }
            Trace.Exit(typeof(Channel), 0x1721, "ValidateName", ok);

            return ok;
        }

        /// <summary>
        /// Creates a Container, of BIT type, which contains bit data, within this Channel.
        /// </summary>
        /// <remarks>
        /// The container name becomes the ID of the container.
        /// Containers are sent to CICS as part of an ECI request.
        /// </remarks>
        /// <param name="containerName">The ID of this container. Each container must have a unique ID.</param>
        /// <param name="bitData">The bit data for the container</param>
        /// <returns>The newly created container</returns>
        /// <exception cref="ContainerExistsException">The name already exists in the channel</exception>
        /// <exception cref="InvalidNameException">The specified name is invalid</exception>
        public Container CreateContainer(String containerName, Byte[] bitData)
        {
            Trace.Entry(this, 0x1704, "CreateContainer", containerName, bitData);
            Container c;
            lock (lockObj)
            {
                // The private overload takes lockObj again. Monitor locks are re-entrant, so the
                // nested lock on the same thread does not block.
                ExceptionIfDisposed();
                // BIT containers get CCSID 0. The container constructor checks the CCSID only for
                // CHAR containers.
                c = CreateContainer(containerName, 0, ContainerType.BIT);
                c.SetData(bitData);
            }
            Trace.Exit(this, 0x1705, "CreateContainer", c);
            return c;
        }

        /// <summary>
        /// Creates a Container, of CHAR type, which contains character data in the form of a string, within this Channel.
        /// </summary>
        /// <remarks>
        /// The container name becomes the ID of the container.
        /// Containers are sent to CICS as part of an ECI request.
        /// </remarks>
        /// <param name="containerName">The ID of this container. Each container must have a unique ID.</param>
        /// <param name="charData">The character data for the container</param>
        /// <returns>The newly created container</returns>
        /// <exception cref="ContainerExistsException">The name already exists in the channel</exception>
        /// <exception cref="InvalidNameException">The specified name is invalid</exception>
        public Container CreateContainer(String containerName, String charData)
        {
            // Strings longer than Trace.DataDumpLength are traced only by their length. For
            // example, a 5000-character string is logged as "string[5000]".
            if (Trace.TraceLevel >= TraceLevel.Full)
            {
                String tracedData = charData;
                if (tracedData != null && tracedData.Length > Trace.DataDumpLength)
                {
                    tracedData = String.Format(CultureInfo.InvariantCulture, "string[{0}]", tracedData.Length);
                }
                Trace.Entry(this, 0x1706, "CreateContainer", containerName, tracedData);
            }
            Container c;
            lock (lockObj)
            {
                ExceptionIfDisposed();
                // 1208 is the CCSID that the Container.Ccsid documentation gives as UTF-8.
                c = CreateContainer(containerName, 1208, ContainerType.CHAR);
                c.SetData(charData);
            }
            Trace.Exit(this, 0x1707, "CreateContainer", c);
            return c;
        }

        /// <summary>
        /// Create a Container, of CHAR type, which contains character data in the form of a byte array, within this Channel.
        /// This method allows you to override the CCSID specified on this Channel - this is not required when communicating with a CICS server.
        /// </summary>
        /// <remarks>
        /// The container name becomes the ID of the container.
        /// Containers are sent to CICS as part of an ECI request.
        /// </remarks>
        /// <param name="containerName">The ID of this container. Each container must have a unique ID.</param>
        /// <param name="charData">The character data for the container</param>
        /// <param name="ccsid">The specific CCSID to be used (e.g. 1208, 1252 etc)</param>
        /// <returns>The newly created container</returns>
        /// <exception cref="ArgumentOutOfRangeException">The ccsid parameter is out of range</exception>
        /// <exception cref="ContainerExistsException">The name already exists in the channel</exception>
        /// <exception cref="NotSupportedException">The specified CCSID is not supported</exception>
        /// <exception cref="InvalidNameException">The specified name is invalid</exception>
        public Container CreateContainer(String containerName, Byte[] charData, Int32 ccsid)
        {
            Trace.Entry(this, 0x1708, "CreateContainer", containerName, charData, ccsid);
            Container c;
            lock (lockObj)
            {
                ExceptionIfDisposed();

                // Zero and negative CCSIDs are rejected before the mapping lookup.
                if (ccsid < 1)
                {
                    ArgumentOutOfRangeException e = new ArgumentOutOfRangeException(
                        "ccsid", Messages.ArgumentOutOfRange_Ccsid);
                    Trace.Exc(this, 0x1728, e);
                    throw e;
                }

                // Is the specified CCSID supported?
                Encoding encoding = CcsidMappings.GetEncodingFromCcsId(ccsid);
                if (encoding == null)
                {
                    NotSupportedException e = new NotSupportedException(
                        String.Format(CultureInfo.CurrentCulture, Messages.NotSupported_CCSID, ccsid));
                    Trace.Exc(this, 0x171f, e);
                    throw e;
                }
                // The bytes are decoded with the given CCSID and stored as a string. WriteObject
                // encodes them again with the container's CCSID when the request is sent.
                c = CreateContainer(containerName, ccsid, ContainerType.CHAR);
                if (charData != null)
                {
                    c.SetData(encoding.GetString(charData));
                }
                else
                {
                    // A null array stores null data, which WriteObject sends as length 0.
                    c.SetData((String)null);
                }
            }
            Trace.Exit(this, 0x1709, "CreateContainer", c);
            return c;
        }

        //throws ContainerExistsException()
        private Container CreateContainer(String containerName, Int32 containerCcsid, ContainerType containerType)
        {
            Trace.Entry(this, 0x170a, "CreateContainer", containerName, containerCcsid, containerType);
            Container c;
            lock (lockObj)
            {
                // The name is checked before the duplicate test, so an invalid name always reports
                // InvalidNameException.
                if (!ValidateName(containerName, "containerName"))
                {
                    InvalidNameException e = new InvalidNameException(String.Format(CultureInfo.CurrentCulture,
                        Messages.InvalidName_Container, containerName));
                    Trace.Exc(this, 0x172b, e);
                    throw e;
                }

                // check containers contains name
                if (containers.ContainsKey(containerName))
                {
                    ContainerExistsException e = new ContainerExistsException(String.Format(CultureInfo.CurrentCulture,
                        Messages.ContainerExists_ContainerAlreadyInChannel, containerName));
                    Trace.Exc(this, 0x170c, e);
                    throw e;
                }

                // The channel CCSID comes from the first CHAR container created while it is still
                // 0. Later containers do not change it.
                if ((containerType == ContainerType.CHAR) && (ccsid == 0))
                {
                    ccsid = containerCcsid;
                }
                c = new Container(containerName, containerType, containerCcsid, this);
                // The container is added only after its constructor returns. A
                // NotSupportedException from the constructor therefore leaves the map unchanged.
                containers.Add(containerName, c);
            }
            Trace.Exit(this, 0x170b, "CreateContainer", c);
            return c;
        }

        /// <summary>
        /// Deletes a container from the channel. The container will also be deleted in CICS at the end of the next ECI call.
        /// </summary>
        /// <exception cref="ContainerNotFoundException">The named container could not be found</exception>
        public void DeleteContainer(String name)
        {
            Trace.Entry(this, 0x1715, "DeleteContainer", name);
            lock (lockObj)
            {
                ExceptionIfDisposed();

                // Dictionary.Remove throws ArgumentNullException for a null name instead of
                // returning false.
                Boolean success = containers.Remove(name);
                if (!success)
                {
                    ContainerNotFoundException e = new ContainerNotFoundException(
                        String.Format(CultureInfo.CurrentCulture, Messages.ContainerNotFound_ContainerNotInChannel, name));
                    Trace.Exc(this, 0x1717, e);
                    throw e;
                }
            }
            Trace.Exit(this, 0x1716, "DeleteContainer");
        }

        /// <summary>
        /// Returns the container specified by the given name
        /// </summary>
        /// <param name="name">The id of the container to be returned</param>
        /// <returns>The Container with specified id</returns>
        /// <exception cref="ContainerNotFoundException">The named container could not be found</exception>
        public Container GetContainer(String name)
        {
            Trace.Entry(this, 0x1718, "GetContainer", name);
            Container container;
            lock (lockObj)
            {
                ExceptionIfDisposed();

                if (!containers.TryGetValue(name, out container))
                {
                    ContainerNotFoundException e = new ContainerNotFoundException(
                        String.Format(CultureInfo.CurrentCulture, Messages.ContainerNotFound_ContainerNotInChannel, name));
                    Trace.Exc(this, 0x171a, e);
                    throw e;
                }
            }
            Trace.Exit(this, 0x1719, "GetContainer", container);
            return container;
        }

        /// <summary>
        /// Returns the ids of all containers held in this Channel.
        /// </summary>
        /// <remarks>
        /// The returned array may be of any size from 0 (if this Channel is empty) upwards.
        /// </remarks>
        /// <returns>The ids of all containers in the channel</returns>
        public String[] GetContainerNames()
        {
            Trace.Entry(this, 0x171b, "GetContainerNames");
            String[] names;
            lock (lockObj)
            {
                ExceptionIfDisposed();
                // The copy is a snapshot taken under the lock. Callers can iterate it while the
                // channel changes, and its order follows dictionary enumeration.
                names = new String[containers.Count];
                containers.Keys.CopyTo(names, 0);
            }
            Trace.Exit(this, 0x171c, "GetContainerNames", names);
            return names;
        }

        /// <summary>
        /// Returns all the containers held in the channel.
        /// </summary>
        /// <remarks>
        /// The returned array may be of any size from 0 (if this Channel is empty) upwards.
        /// </remarks>
        /// <returns>All of the containers within this channel</returns>
        public Container[] GetContainers()
        {
            Trace.Entry(this, 0x171d, "GetContainers");
            Container[] c;
            lock (lockObj)
            {
                ExceptionIfDisposed();
                c = new Container[containers.Count];
                containers.Values.CopyTo(c, 0);
            }
            Trace.Exit(this, 0x171e, "GetContainers", c);
            return c;
        }

        /// <remarks>
        /// Constructs the bytes to be sent to CTG as part of the ECI request.
        /// </remarks>
        internal void WriteObject(JavaStreamWriter writer)
        {
            Trace.Entry(this, 0x170d, "WriteObject", writer);
            lock (lockObj)
            {
                // The name plus a terminating NUL is written into a 16-byte field.
                writer.WritePaddedString(Name + '\0', 0x10);
                if (ccsid == 0)
                {
                    ccsid = 1208;
                    Trace.Line(this, 0x1727, "CCSID has been set to the default value of {0}", ccsid);
                }
                writer.WriteInt(ccsid);
                // The count must match the number of container records that follow, because
                // ReadObject on the reply side reads exactly this many.
                writer.WriteInt(containers.Count);
                foreach (Container c in containers.Values)
                {
                    c.WriteObject(writer);
                }
            }
            Trace.Exit(this, 0x170e, "WriteObject");
        }

        /// <summary>
        /// Reads the data supplied by CTG as part of an ECI reply and uses it to manipulate the containers held in this Channel.
        /// </summary>
        /// <param name="reader">The object that encapsulates all the reply data.</param>
        /// <exception cref="ContainerExistsException">If the reply causes a new container to be created with the same ID as an existing container</exception>
        internal void ReadObject(JavaStreamReader reader)
        {
            Trace.Entry(this, 0x170f, "ReadObject", reader);
            lock (lockObj)
            {
                // The channel name and CCSID in the reply header are read only to advance the
                // stream. Their values are discarded.
                reader.ReadAndTrimString(0x10); //channel name
                reader.ReadInt();
                int containerCount = reader.ReadInt();

                for (int i = 0; i < containerCount; i++)
                {
                    string containerName = reader.ReadAndTrimString(0x10);
                    Container c;
                    // A container the channel does not know about is built from the reply. Its
                    // name is validated first, so an invalid name throws before anything is added.
                    if (!containers.TryGetValue(containerName, out c))
                    {
                        if (!ValidateName(containerName, "containerName"))
                        {
                            InvalidNameException e = new InvalidNameException(String.Format(CultureInfo.CurrentCulture,
                                Messages.InvalidName_Container, containerName));
                            Trace.Exc(this, 0x172c, e);
                            throw e;
                        }
                        c = new Container(containerName, this);
                    }
                    // c.ReadObject overwrites the type, CCSID and data of an existing container in
                    // place, whatever the modify type is.
                    switch (c.ReadObject(reader))
                    {
                        case ModifyType.Added:
                            // If the name is already present, c is the container that was just
                            // updated in place, so it must not be added a second time.
                            if (containers.ContainsKey(c.Name))
                            {
                                Trace.Line(this, 0x1711, "Container {0} deleted and added in CICS", containerName);
                            }
                            else
                            {
                                Trace.Line(this, 0x1712, "Container {0} added in CICS", containerName);
                                containers.Add(containerName, c);
                            }
                            break;
                        case ModifyType.Deleted:
                            Trace.Line(this, 0x1713, "Container {0} deleted in CICS", containerName);
                            // For a name that was never in the map, Remove does nothing and the
                            // temporary container is dropped.
                            containers.Remove(c.Name);
                            break;
                        case ModifyType.Modified:
                            Trace.Line(this, 0x1714, "Container {0} modified in CICS", containerName);
                            break;
                    }
                }
            }
            Trace.Exit(this, 0x1710, "ReadObject");
        }


        public void Dispose()
        {
            Trace.Entry(this, 0x1722, "Dispose");
            lock (lockObj)
            {
                if (!isDisposed)
                {
                    // Copying first is needed because each Container.Dispose calls
                    // DeleteContainer, which removes entries from the map. Enumerating Values
                    // directly while it changes would throw InvalidOperationException.
                    Container[] allContainers = new Container[containers.Count];
                    containers.Values.CopyTo(allContainers, 0);
                    foreach (var container in allContainers)
                    {
                        container.Dispose();
                    }

                    // isDisposed is set only after the containers are disposed, so their
                    // DeleteContainer calls still pass ExceptionIfDisposed.
                    isDisposed = true;
                    GC.SuppressFinalize(this);
                }
            }
            Trace.Exit(this, 0x1723, "Dispose");
        }

        private void ExceptionIfDisposed()
        {
            Trace.Entry(this, 0x1724, "ExceptionIfDisposed");
            if (isDisposed)
            {
                ObjectDisposedException e = new ObjectDisposedException("Channel");
                Trace.Exc(this, 0x1726, e);
                throw e;
            }
            Trace.Exit(this, 0x1725, "ExceptionIfDisposed");
        }
    }
}
