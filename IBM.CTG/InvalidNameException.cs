using System;
using System.Runtime.Serialization;
using System.Security.Permissions;

namespace IBM.CTG
{
    /// <summary>
    /// <para>InvalidNameException exceptions are thrown when trying to create a non-blocking
    /// request using a name that is already in use by an outstanding request.</para>
    /// </summary>
    [Serializable()]
    public class InvalidNameException : ArgumentException
    {
        /// <summary>
        /// <para>Constructs an InvalidNameException.</para>
        /// </summary>
        public InvalidNameException()
            : base()
        {
        }

        /// <summary>
        /// <para>Constructs an InvalidNameException with the specified message.</para>
        /// </summary>
        /// <param name="message">An description of the exception.</param>
        public InvalidNameException(String message)
            : base(message)
        {
        }

        /// <summary>
        /// <para>Constructs an InvalidNameException with the specified message and
        /// inner exception.</para>
        /// </summary>
        /// <param name="message">An description of the exception.</param>
        /// <param name="innerException">The exception that caused this exception.</param>
        public InvalidNameException(String message, Exception innerException)
            : base(message, innerException)
        {
        }

        /// <summary>
        /// This constructor is needed so the exception can be deserialized. The class adds no
        /// fields, so there is nothing extra to restore.
        /// </summary>
        [SecurityPermissionAttribute(SecurityAction.LinkDemand, Flags = SecurityPermissionFlag.SerializationFormatter)]
        protected InvalidNameException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
