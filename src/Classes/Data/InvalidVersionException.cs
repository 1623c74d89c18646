/*
 * Exception type for a data version that cannot be handled; it adds no fields and forwards each
 * constructor to Exception.
 */
using System;
using System.Runtime.Serialization;

namespace Rendazo.Kontoticker.Classes.Data
{
    [Serializable]
    public class InvalidVersionException : Exception
    {
        public InvalidVersionException()
        {
        }

        public InvalidVersionException(string message)
            : base(message)
        {
        }

        public InvalidVersionException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        /// <summary>
        /// Rebuilds the exception when it is deserialized, which goes with the Serializable
        /// attribute on the class.
        /// </summary>
        protected InvalidVersionException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
