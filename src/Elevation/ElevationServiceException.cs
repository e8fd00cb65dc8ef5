/*
 * Represents failures from elevation-service code as an ApplicationException; each of the four
 * constructors hands its arguments unchanged to the base class.
 */
using System;
using System.Runtime.Serialization;

namespace Service.Mapping.Lib.Elevation
{
    /// <summary>
    /// Exception for generic elevation service exceptins.
    /// </summary>
    public class ElevationServiceException : ApplicationException
    {
        public ElevationServiceException() { }

        public ElevationServiceException(string message)
            : base(message) { }

        /// <summary>
        /// Use this overload to keep the underlying cause reachable through InnerException.
        /// </summary>
        public ElevationServiceException(string message, Exception innerException)
            : base(message, innerException) { }

        /// <summary>
        /// Runtime serialization calls this when deserializing, so the base class restores its
        /// stored message and inner exception.
        /// </summary>
        public ElevationServiceException(SerializationInfo info, StreamingContext context)
            : base(info, context) { }
    }
}
