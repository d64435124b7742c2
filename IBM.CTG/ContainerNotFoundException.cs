using System;
using System.Runtime.Serialization;
using System.Security.Permissions;

namespace IBM.CTG
{
    /// <summary>
    /// This exception indicates that a requested container was not found on a channel.
    /// </summary>
    [Serializable]
    public class ContainerNotFoundException : System.Exception
    {
        /// <summary>
        /// Constructs a new instance of class
        /// <see cref="ContainerNotFoundException" />
        /// with no message text and with no inner exception.
        /// </summary>
        public ContainerNotFoundException()
            : base()
        {
        }

        /// <summary>
        /// Constructs a new instance of class
        /// <see cref="ContainerNotFoundException" />
        /// with the specified message text.
        /// </summary>
        /// <param name="message">
        /// The message text.
        /// </param>
        public ContainerNotFoundException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// Constructs a new instance of class
        /// <see cref="ContainerNotFoundException" />
        /// with the specified message text and 
        /// inner exception.
        /// </summary>
        /// <param name="message">
        /// The message text.
        /// </param>
        /// <param name="innerException">
        /// The inner exception.
        /// </param>
        public ContainerNotFoundException(string message, System.Exception innerException)
            : base(message, innerException)
        {
        }

        /// <summary>
        /// Constructs a new instance of class
        /// <see cref="ContainerNotFoundException" />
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
        protected ContainerNotFoundException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
