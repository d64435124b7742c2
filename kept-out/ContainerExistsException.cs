/*
 * Exception that Channel raises when a container is created under a name already held in its
 * container dictionary; the caller formats the message with the duplicate name.
 */
using System;
using System.Runtime.Serialization;
using System.Security.Permissions;

namespace IBM.CTG
{
    [Serializable]
    public class ContainerExistsException : Exception
    {
        public ContainerExistsException()
        {
        }

        public ContainerExistsException(String message) : base(message)
        {
        }

        public ContainerExistsException(String message, Exception innerException) : base(message, innerException)
        {
        }

        /// <summary>
        /// Deserialization constructor that restores state through the base Exception, guarded by a
        /// serialization formatter link demand.
        /// </summary>
        [SecurityPermission(SecurityAction.LinkDemand, Flags = SecurityPermissionFlag.SerializationFormatter)]
        protected ContainerExistsException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
