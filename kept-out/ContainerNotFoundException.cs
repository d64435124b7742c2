/*
 * Exception that Channel raises when DeleteContainer or GetContainer gets a name not in its
 * container dictionary; Container.Dispose catches it and only traces it, since the channel may
 * already have dropped that entry.
 */
using System;
using System.Runtime.Serialization;
using System.Security.Permissions;

namespace IBM.CTG
{
    [Serializable]
    public class ContainerNotFoundException : Exception
    {
        public ContainerNotFoundException()
        {
        }

        public ContainerNotFoundException(String message) : base(message)
        {
        }

        public ContainerNotFoundException(String message, Exception innerException) : base(message, innerException)
        {
        }

        [SecurityPermission(SecurityAction.LinkDemand, Flags = SecurityPermissionFlag.SerializationFormatter)]
        protected ContainerNotFoundException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
