using System;
using System.Runtime.Serialization;
using System.Security.Permissions;

namespace IBM.CTG
{
    /// <summary>
    /// This exception indicates that a container already exists on a channel.
    /// It is thrown when attempting to add a container to a channel, when a container with the same name already
    /// resides on the channel.  The existing container is unaffected.
    /// </summary>
    [Serializable]
    public class ContainerExistsException : System.Exception
    {
        /// <summary>
        /// Constructs a new instance of class
        /// <see cref="ContainerExistsException" />
        /// with no message text and with no inner exception.
        /// </summary>
        public ContainerExistsException()
            : base()
        {
        }

        /// <summary>
        /// Constructs a new instance of class
        /// <see cref="ContainerExistsException" />
        /// with the specified message text.
        /// </summary>
        /// <param name="message">
        /// The message text.
        /// </param>
        public ContainerExistsException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// Constructs a new instance of class
        /// <see cref="ContainerExistsException" />
        /// with the specified message text and 
        /// inner exception.
        /// </summary>
        /// <param name="message">
        /// The message text.
        /// </param>
        /// <param name="innerException">
        /// The inner exception.
        /// </param>
        public ContainerExistsException(string message, System.Exception innerException)
            : base(message, innerException)
        {
        }

        /// <summary>
        /// Constructs a new instance of class
        /// <see cref="ContainerExistsException" />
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
        protected ContainerExistsException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
