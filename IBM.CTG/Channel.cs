using System;
using System.Collections.Generic;
using System.Globalization;


namespace IBM.CTG 
{
	/// <summary>
	/// A Channel holds a collection of Containers.
	/// </summary>
	/// <remarks>
	/// This class is used to build a collection of CICS Containers.<br/>
	/// Containers can be used either between the client and CICS to pass data to the server application
	/// through the CICS channel - or to return data from the server application back to the client.
	/// </remarks>
	public sealed class Channel	: IDisposable
	{
		/// <summary>
		/// Allowed name characters, matched exactly. Letters are ASCII only and space is absent, so
		/// a name with an embedded or trailing space is rejected.
		/// </summary>
		private const string ValidNameChars = "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789<>$@#/%&?!:|\"=';.-_";

		/// <summary>
		/// Guards containers, ccsid and isDisposed. Monitor locks are re-entrant, so the public
		/// CreateContainer overloads can call the private one while already holding this lock.
		/// </summary>
		private readonly object lockObj = new object();
		/// <summary>
		/// Keys use the default case-sensitive comparer, so "DATA" and "data" can be two
		/// containers.
		/// </summary>
		private readonly Dictionary<String, Container> containers = [];

		private bool isDisposed;
		private readonly string name;

		/// <summary>
		/// Channel CCSID, where 0 means not yet set. The first CHAR container fixes it, and
		/// WriteObject falls back to 1208. Example: a BIT container, then a CHAR container with
		/// CCSID 37, gives 37.
		/// </summary>
		private int ccsid;

		/// <summary>
		/// The token-identifier of this channel.
		/// </summary>
		public string Name
		{
			get { return name; }
		}

		/// <summary>
		/// True if the channel is disposed.
		/// </summary>
		internal bool IsDisposed
		{
			get { return isDisposed; }
		}

		#region Public Methods
		/// <summary>
		/// Creates a channel.
		/// </summary>
		/// <param name="name">The name of the channel (maximum of 16 characters).</param>
		/// <exception cref="InvalidNameException">Thrown when the name is invalid as per the CICS rules.</exception>
		public Channel(string name)
		{
			Trace.Entry(this, 5888, "Channel", name);

			if (!ValidateName(name, "name"))
			{
				var ex = new InvalidNameException(
					String.Format(CultureInfo.CurrentCulture, Messages.InvalidName_Channel, name));
				Trace.Exc(this, 5929, ex);
				throw ex;
			}

			this.name = name;

			Trace.Exit(this, 5889, "Channel"); // Ctor, no return val
		}

		/// <summary>
		/// Validates a name against the rules design by CICS.
		/// </summary>
		/// <param name="name">The name to be validated.</param>
		/// <param name="argumentName">The name of the parameter with which name corresponds.</param>
		/// <returns>true, if name is valid; otherwise, false.</returns>
		/// <exception cref="ArgumentNullException"><paramref name="name"/> is null.</exception>
		private static Boolean ValidateName(string name, string argumentName)
		{
			Trace.Entry(typeof(Channel), 5920, "ValidateName", name);
			Boolean valid = true;
			
			// A null name throws instead of returning false; argumentName lets the exception name
			// the caller's parameter.
			if (name == null)
			{
				var ex = new ArgumentNullException(argumentName);
				Trace.Exc(typeof(Channel), 5930, ex);
				throw ex;
			}

			// Length must be 1 to 16: "" and a 17-character name both fail, though the character
			// scan below still runs.
			if ((name.Length < 1) || (name.Length > 16))
			{
				valid = false;
			}

			foreach (var c in name)
			{
				if (ValidNameChars.IndexOf(c) == -1)
				{
					valid = false;
					break;
				}
			}
			Trace.Exit(typeof(Channel), 5921, "ValidateName", valid);
			return valid;
		}

		/// <summary>
		/// Creates a binary container in the channel.
		/// </summary>
		/// <param name="containerName">Name of the container to be created.</param>
		/// <param name="bitData">The data to be added to the container.</param>
		/// <returns>The created container.</returns>
		public Container CreateContainer(String containerName, byte[]? bitData)
		{
			Trace.Entry(this, 5892, "CreateContainer", containerName, bitData);
			Container container;

			lock (lockObj)
			{
				ExceptionIfDisposed();

				// BIT containers pass CCSID 0, so they never set the channel CCSID.
				container = CreateContainer(containerName, 0, ContainerType.BIT);
				container.SetData(bitData);
			}
			Trace.Exit(this, 5893, "CreateContainer", container);
			return container;
		}

		/// <summary>
		/// Creates a character container in the channel.
		/// </summary>
		/// <remarks>
		/// Note that the container CCSID will be defaulted to 1208 in this case.
		/// </remarks>
		/// <param name="containerName">Name of the container to be created.</param>
		/// <param name="charData">The data to be added to the container.</param>
		/// <returns>The created container.</returns>
		public Container CreateContainer(String containerName, String? charData)
		{
			// Data longer than Trace.DataDumpLength is traced only by its length, as in
			// "string[5000]", which keeps large payloads out of the trace.
			if (Trace.TraceLevel >= TraceLevel.Terse)
			{
				var trcStr = charData;
				if (trcStr != null && trcStr.Length > Trace.DataDumpLength)
					trcStr = String.Format(CultureInfo.InvariantCulture, "string[{0}]", trcStr.Length);
				Trace.Entry(this, 5894, "CreateContainer", containerName, trcStr);
			}
			
			Container container;

			lock (lockObj)
			{
				ExceptionIfDisposed();
				container = CreateContainer(containerName, CcsidMappings.DefaultContainerCcsid, ContainerType.CHAR);
				container.SetData(charData);
			}
			
			Trace.Exit(this, 5895, "CreateContainer", container);
			return container;
		}

		/// <summary>
		/// Creates a character container in the channel.
		/// </summary>
		/// <param name="containerName">Name of the container to be created.</param>
		/// <param name="charData">The data to be added to the container.</param>
		/// <param name="ccsid">The ccsid of the character data.</param>
		/// <returns>The created container.</returns>
		/// <exception cref="System.ArgumentOutOfRangeException">Thrown if <paramref name="ccsid"/> is less than one.</exception>
		/// <exception cref="System.NotSupportedException">Thrown if <paramref name="ccsid"/> is not a supported .NET encoding.</exception>
		public Container CreateContainer(String containerName, byte[]? charData, int ccsid)
		{
			Trace.Entry(this, 5896, "CreateContainer", containerName, charData, ccsid);
			Container container;

			lock (lockObj) {
				ExceptionIfDisposed();

				// Checked before the lookup so that 0 and negatives raise
				// ArgumentOutOfRangeException, not NotSupportedException.
				if (ccsid < 1) {
					var ex = new ArgumentOutOfRangeException(nameof(ccsid), Messages.ArgumentOutOfRange_Ccsid);
					Trace.Exc(this, 5928, ex);
					throw ex;
				}

				// The bytes are decoded here with this encoding and stored as a string; the
				// container is given the CCSID.
				System.Text.Encoding? charEnc = CcsidMappings.GetEncodingFromCcsId(ccsid);
				if (charEnc == null) {
					var ex = new System.NotSupportedException(string.Format(CultureInfo.CurrentCulture, Messages.NotSupported_CCSID, ccsid));
					Trace.Exc(this, 5919, ex);
					throw ex;
				}

				// Created only after the encoding resolves, so an unsupported CCSID leaves the
				// channel unchanged.
				container = CreateContainer(containerName, ccsid, ContainerType.CHAR);
				if (charData != null)
					container.SetData(charEnc.GetString(charData));
				else
					container.SetData((String?)null);
			}

			Trace.Exit(this, 5897, "CreateContainer", container);
			return container;
		}

		/// <summary>
		/// Creates a container in the channel.
		/// </summary>
		/// <param name="containerName">Name of the container to be created.</param>
		/// <param name="containerCcsid">The ccsid of the container.</param>
		/// <param name="containerType">The type of the container.</param>
		/// <exception cref="InvalidNameException">If <paramref name="containerName"/> is invalid according to CICS rules.</exception>
		/// <exception cref="ContainerExistsException">If a container with the same name already exists in the channel.</exception>
		/// <returns>The created container.</returns>
		private Container CreateContainer(String containerName, int containerCcsid, ContainerType containerType)
		{
			// Callers must check disposal first; this method does not.
			Trace.Entry(this, 5898, "CreateContainer", containerName, containerCcsid, containerType);
			Container container;

			lock (lockObj)
			{
				if (!ValidateName(containerName, "containerName"))
				{
					var ex = new InvalidNameException(
						String.Format(CultureInfo.CurrentCulture, Messages.InvalidName_Container, containerName));
					Trace.Exc(this, 5931, ex);
					throw ex;
				}

				// An existing name is never replaced; delete the container first to reuse its
				// name.
				if (containers.ContainsKey(containerName))
				{
					var existEx = new ContainerExistsException(
						String.Format(CultureInfo.CurrentCulture, Messages.ContainerExists_ContainerAlreadyInChannel, containerName));
					Trace.Exc(this, 5900, existEx);
					throw existEx;
				}

				// Later CHAR containers keep their own CCSID without changing the channel's.
				if (containerType == ContainerType.CHAR && ccsid == 0)
				{
					ccsid = containerCcsid;
				}
				container = new Container(containerName, containerType, containerCcsid, this);
				containers.Add(containerName, container);
			}

			Trace.Exit(this, 5899, "CreateContainer", container);
			return container;
		}

		/// <summary>
		/// Deletes a container from this channel.
		/// </summary>
		/// <param name="name">The name of the container to be deleted.</param>
		/// <exception cref="ContainerNotFoundException">If the container referred to by <paramref name="name"/> is not found in this channel.</exception>
		public void DeleteContainer(String name)
		{
			Trace.Entry(this, 5909, "DeleteContainer", name);
			lock (lockObj)
			{
				ExceptionIfDisposed();

				// A null name makes Remove throw ArgumentNullException rather than
				// ContainerNotFoundException.
				if (!containers.Remove(name))
				{
					var ex = new ContainerNotFoundException(
						String.Format(CultureInfo.CurrentCulture, Messages.ContainerNotFound_ContainerNotInChannel, name));
					Trace.Exc(this, 5911, ex);
					throw ex;
				}
			}
			Trace.Exit(this, 5910, "DeleteContainer"); // void
		}

		/// <summary>
		/// Gets a container from this channel.
		/// </summary>
		/// <param name="name">The name of the container to be returned.</param>
		/// <exception cref="ContainerNotFoundException">If the container referred to by <paramref name="name"/> is not found in this channel.</exception>
		/// <returns>The container referred to by <paramref name="name"/>.</returns>
		/// <seealso cref="Container"/>
		public Container GetContainer(String name)
		{
			Trace.Entry(this, 5912, "GetContainer", name);
			Container container;

			lock (lockObj)
			{
				ExceptionIfDisposed();

				if (!containers.TryGetValue(name, out container))
				{
					var ex = new ContainerNotFoundException(
						String.Format(CultureInfo.CurrentCulture, Messages.ContainerNotFound_ContainerNotInChannel, name));
					Trace.Exc(this, 5914, ex);
					throw ex;
				}
			}
			Trace.Exit(this, 5913, "GetContainer", container);
			return container;
		}

		/// <summary>
		/// Gets the names of all the containers in this channel.
		/// </summary>
		/// <returns>The names of all containers added to this channel.</returns>
		public String[] GetContainerNames()
		{
			Trace.Entry(this, 5915, "GetContainerNames");
			String[] retVal;

			lock (lockObj)
			{
				ExceptionIfDisposed();

				// Returns a snapshot, so later changes to the channel don't affect it. The order
				// follows dictionary enumeration and is not guaranteed.
				retVal = new String[containers.Count];
				containers.Keys.CopyTo(retVal, 0);
			}
			Trace.Exit(this, 5916, "GetContainerNames", retVal);
			return retVal;
		}

		/// <summary>
		/// Gets all the containers from this channel.
		/// </summary>
		/// <returns>All containers added to this channel.</returns>
		/// <seealso cref="Container"/>
		public Container[] GetContainers()
		{
			Trace.Entry(this, 5917, "GetContainers");
			Container[] retVal;

			lock (lockObj)
			{
				ExceptionIfDisposed();

				retVal = new Container[containers.Count];
				containers.Values.CopyTo(retVal, 0);
			}
			Trace.Exit(this, 5918, "GetContainers", retVal);
			return retVal;
		}
		#endregion Public Methods

		internal void WriteObject(JavaStreamWriter writer)
		{
			Trace.Entry(this, 5901, "WriteObject", writer);
			
			lock (lockObj)
			{
				writer.WritePaddedString(Name + "\0", 16);
				// The default is stored, not just written, so the CCSID stays 1208 even if a CHAR
				// container is created afterwards.
				if (ccsid == 0)
				{
					ccsid = CcsidMappings.DefaultContainerCcsid;
					Trace.Line(this, 5927, "CCSID has been set to the default value of {0}", ccsid);
				}
				writer.WriteInt(ccsid);
				// The count and the containers are written under the same lock, so no container
				// can be added between them and the count always matches.
				writer.WriteInt(containers.Count);

				foreach (var container in containers.Values)
				{
					container.WriteObject(writer);
				}
			}
			Trace.Exit(this, 5902, "WriteObject"); // void
		}

		/// <summary>
		/// Reads the contents of this channel from the gateway response. The channel name is not read
		/// here because it was read in previously to lookup the channel object in the first place.
		/// </summary>
		/// <param name="reader"></param>
		internal void ReadObject(JavaStreamReader reader)
		{
			Trace.Entry(this, 5903, "ReadObject", reader);
			
			lock (lockObj)
			{
				// The name and CCSID are read only to advance the stream; their values are
				// discarded.
				reader.ReadAndTrimString(16);
				reader.ReadInt();

				var containerCount = reader.ReadInt();
				for (var i = 0; i < containerCount; i++)
				{
					var containerName = reader.ReadAndTrimString(16);

					Container? container;

					// A name the channel doesn't hold comes from the host, so it is validated
					// before a Container is built. The new object joins the dictionary only on
					// Added.
					if (!containers.TryGetValue(containerName, out container))
					{
						if (!ValidateName(containerName, "containerName"))
						{
							var ex = new InvalidNameException(
								String.Format(CultureInfo.CurrentCulture, Messages.InvalidName_Container, containerName));
							Trace.Exc(this, 5932, ex);
							throw ex;
						}
						container = new Container(containerName, this);
					}

					var modifyType = container.ReadObject(reader);
					switch (modifyType)
					{
					case ModifyType.Added:
						// Added for a name already held (deleted and re-added on the host) keeps
						// the existing object, which ReadObject has just read into.
						if (containers.ContainsKey(container.Name))
						{
							Trace.Line(this, 5905, "Container {0} deleted and added in CICS", containerName);
						}
						else
						{
							Trace.Line(this, 5906, "Container {0} added in CICS", containerName);
							containers.Add(containerName, container);
						}
						break;
					case ModifyType.Deleted:
						Trace.Line(this, 5907, "Container {0} deleted in CICS", containerName);
						// Removing a name the channel never held does nothing.
						containers.Remove(container.Name);
						break;
					case ModifyType.Modified:
						Trace.Line(this, 5908, "Container {0} modified in CICS", containerName);
						break;
					}
				}
			}
			Trace.Exit(this, 5904, "ReadObject"); // void
		}

		#region IDisposable implementation
		/// <summary>
		/// Releases all resources used by this channel object.
		/// </summary>
		public void Dispose()
		{
			Trace.Entry(this, 5922, "Dispose");
			
			lock (lockObj)
			{
				if (!isDisposed)
				{
					// Dispose ourselves of any outstanding containers
					var allContainers = new Container[containers.Count];
					containers.Values.CopyTo(allContainers, 0);
					foreach (var container in allContainers) {
						container.Dispose();
					}

					// Mark as disposed and suppress calls to the (currently non-existent) finalizer
					isDisposed = true;
					GC.SuppressFinalize(this);
				}
			}
			Trace.Exit(this, 5923, "Dispose"); // void
		}

		private void ExceptionIfDisposed()
		{
			Trace.Entry(this, 5924, "ExceptionIfDisposed");
			
			if (isDisposed)
			{
				var ex = new ObjectDisposedException("Channel");
				Trace.Exc(this, 5926, ex);
				throw ex;
			}
			Trace.Exit(this, 5925, "ExceptionIfDisposed"); // void
		}
		#endregion IDisposable implementation
	}
}
