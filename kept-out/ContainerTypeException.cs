/*
 * Exception thrown when a Container's data is read or set through the accessor for the other type,
 * such as GetBitData on a CHAR container; because it derives from InvalidOperationException,
 * callers can catch it as a misuse of the object's state.
 */
using System;
using System.Globalization;
using System.Runtime.Serialization;
using System.Security.Permissions;

namespace IBM.CTG
{
    [Serializable]
    public class ContainerTypeException : InvalidOperationException
    {
        public ContainerTypeException()
        {
        }

        public ContainerTypeException(String message) : base(message)
        {
        }

        public ContainerTypeException(String message, Exception innerException) : base(message, innerException)
        {
        }

        [SecurityPermission(SecurityAction.LinkDemand, Flags = SecurityPermissionFlag.SerializationFormatter)]
        protected ContainerTypeException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }

        /// <summary>
        /// Builds the message from the rejected method's name and the container's current type.
        /// </summary>
        internal static ContainerTypeException CreateContainerTypeException(String method, ContainerType type)
        {
            return new ContainerTypeException(String.Format(CultureInfo.CurrentCulture,
                Messages.ContainerType_InvalidOperation, method, type));
        }
    }
}
