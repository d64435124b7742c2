using System;
using System.Globalization;
using System.Runtime.Serialization;
using System.Security.Permissions;

namespace IBM.CTG
{
    /// <summary>
    /// This exception indicates that a container operation is invalid for the type of a container.
    /// </summary>
    [Serializable]
    public class ContainerTypeException : System.InvalidOperationException
    {
        /// <summary>
        /// Constructs a new instance of class
        /// <see cref="ContainerTypeException" />
        /// with no message text and with no inner exception.
        /// </summary>
        public ContainerTypeException()
            : base()
        {
        }

        /// <summary>
        /// Constructs a new instance of class
        /// <see cref="ContainerTypeException" />
        /// with the specified message text.
        /// </summary>
        /// <param name="message">
        /// The message text.
        /// </param>
        public ContainerTypeException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// Constructs a new instance of class
        /// <see cref="ContainerTypeException" />
        /// with the specified message text and 
        /// inner exception.
        /// </summary>
        /// <param name="message">
        /// The message text.
        /// </param>
        /// <param name="innerException">
        /// The inner exception.
        /// </param>
        public ContainerTypeException(string message, System.Exception innerException)
            : base(message, innerException)
        {
        }

        /// <summary>
        /// Constructs a new instance of class
        /// <see cref="ContainerTypeException" />
        /// with serialized data passed through a serialization stream.
        /// </summary>
        /// <param name="info">
        /// The SerializationInfo that holds the serialized 
        /// object data about the exception being thrown.
        /// </param>
        /// <param name="context">
        /// The StreamingContext that contains contextual 
        /// information about the source or destination.
        /// </param>
        [SecurityPermissionAttribute(SecurityAction.LinkDemand, Flags = SecurityPermissionFlag.SerializationFormatter)]
        protected ContainerTypeException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }

        /// <summary>
        /// Returns the exception without throwing it; callers throw it. The method text is the
        /// first format argument and the container's actual type the second. Callers pass the
        /// signature, such as "SetData(byte[])", so overloads can be told apart in the message. The
        /// message is formatted in the current culture because it is meant for users, while trace
        /// text uses the invariant culture.
        /// </summary>
        internal static ContainerTypeException CreateContainerTypeException(string method, ContainerType type)
        {
            return new ContainerTypeException(
                String.Format(CultureInfo.CurrentCulture, Messages.ContainerType_InvalidOperation, method, type));
        }
    }
}
