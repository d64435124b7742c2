/*
 * Exception type for client configuration errors: three public constructors pass message and inner
 * exception to Exception, and a protected one supports serialization.
 */
using System;
using System.Runtime.Serialization;
using System.Security.Permissions;

namespace IBM.CTG
{
    [SerializableAttribute]
    public class ClientConfigurationException : Exception
    {

        public ClientConfigurationException()
        {
        }

        public ClientConfigurationException(string message)
            : base(message)
        {
        }

        public ClientConfigurationException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        /// <summary>
        /// Runtime serialization calls this constructor to rebuild the exception from stored data.
        /// </summary>
        [SecurityPermission(SecurityAction.LinkDemand, Flags = SecurityPermissionFlag.SerializationFormatter)]
        protected ClientConfigurationException(SerializationInfo info, StreamingContext context) : base(info, context) { }

    }

}
