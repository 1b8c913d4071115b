/*
 * Exception type for MCU communication failures, with a message-only constructor and one that
 * wraps the underlying cause.
 */
using System;

namespace ZalroRia.PoeMcu.Communication
{
    public sealed class PoeMcuCommunicationException : Exception
    {
        public PoeMcuCommunicationException(string message) : base(message)
        {
        }

        public PoeMcuCommunicationException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
