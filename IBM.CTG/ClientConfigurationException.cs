using System;
using System.Runtime.Serialization;
using System.Security.Permissions;
namespace IBM.CTG
{
    /// <summary>
    /// This exception indicates that a client configuration error has occurred. The error may be due to missing 
    /// client configuration properties, due to incorrect client configuration properties, or due to conflicts 
    /// between client configuration properties, server definition properties, and server connection properties.
    /// </summary>
    [Serializable]
    public class ClientConfigurationException : System.Exception
    {
        /// <summary>
        /// Constructs a new instance of class
        /// <see cref="ClientConfigurationException" />
        /// with no message text and with no inner exception.
        /// </summary>
        public ClientConfigurationException()
            : base()
        {
        }

        /// <summary>
        /// Constructs a new instance of class
        /// <see cref="ClientConfigurationException" />
        /// with the specified message text.
        /// </summary>
        /// <param name="message">
        /// The message text.
        /// </param>
        public ClientConfigurationException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// Constructs a new instance of class
        /// <see cref="ClientConfigurationException" />
        /// with the specified message text and 
        /// inner exception.
        /// </summary>
        /// <param name="message">
        /// The message text.
        /// </param>
        /// <param name="innerException">
        /// The inner exception.
        /// </param>
        public ClientConfigurationException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        /// <summary>
        /// Constructs a new instance of class
        /// <see cref="ClientConfigurationException" />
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
        protected ClientConfigurationException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
