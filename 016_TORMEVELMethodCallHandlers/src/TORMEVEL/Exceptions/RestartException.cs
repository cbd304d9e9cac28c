/*
 * Defines the exception that signals a requested restart. It has message, inner-exception,
 * parameterless and serialization constructors, so it can be created and carried like any other
 * Exception.
 */
using System;
using System.Runtime.Serialization;

namespace TORMEVEL.Exceptions
{
    [Serializable]
    public class RestartException : Exception
    {
        public RestartException(string message)
            : base(message)
        {
        }

        public RestartException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        public RestartException()
        {
        }

        protected RestartException(SerializationInfo serializationInfo, StreamingContext streamingContext)
        {
            base.GetObjectData(serializationInfo, streamingContext);
        }
    }
}
