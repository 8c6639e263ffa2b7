using System;

namespace BrisaRel.Api
{
    /// <summary>
    /// The single exception type the agent raises. Parse, cast and service errors all arrive here
    /// with only their message.
    /// </summary>
    public class DalnoViaException : Exception
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="BrisaRel.Api.DalnoViaException"/> class.
        /// </summary>
        /// <param name="message">Message.</param>
        public DalnoViaException(string message): base(message) {}

        /// <summary>
        /// Initializes a new instance of the <see cref="BrisaRel.Api.DalnoViaException"/> class.
        /// </summary>
        /// <param name="message">Message.</param>
        /// <param name="innerException">Inner exception.</param>
        public DalnoViaException(string message, Exception innerException): base(message, innerException) {}
    }
}
