using System;

namespace ValraVan.Infrastructure.Inbox
{
    /// <summary>
    /// Represents error that occur because of a malformed, semantically invalid, 
    /// or unsafe inbox expression.
    /// </summary>
    public sealed class InboxExpressionException : Exception
    {
        /// <summary>
        /// Initializes a new InboxExpressionException instance.
        /// </summary>
        /// <param name="message">
        /// The error message that explains the reason for the exception.
        /// </param>
        public InboxExpressionException(string message) : base(message) { }

        /// <summary>
        /// Initializes a new InboxExpressionException instance.
        /// </summary>
        /// <param name="message">
        /// The error message that explains the reason for the exception.
        /// </param>
        /// <param name="inner">
        /// The exception that is the cause of the current exception, or a null reference 
        /// if no inner exception is specified.
        /// </param>
        public InboxExpressionException(string message, Exception inner) : base(message, inner) { }

        /// <summary>
        /// Leaves Message as the base Exception's default text and InnerException null, so nothing
        /// says which expression failed or why; use a message-taking constructor when that detail
        /// is known.
        /// </summary>
        public InboxExpressionException() { }
    }
}
