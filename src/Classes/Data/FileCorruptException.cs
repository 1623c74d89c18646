/*
 * Exception type that marks a stored file as corrupt; it adds no data of its own and forwards
 * every constructor to Exception.
 */
using System;
using System.Runtime.Serialization;

namespace Rendazo.Kontoticker.Classes.Data
{
    [Serializable]
    public class FileCorruptException : Exception
    {
        public FileCorruptException()
        {
        }

        public FileCorruptException(string message)
            : base(message)
        {
        }

        public FileCorruptException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        /// <summary>
        /// Rebuilds the exception from serialized data, which goes with the Serializable attribute
        /// on the class.
        /// </summary>
        protected FileCorruptException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
