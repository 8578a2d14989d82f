/*
 * Exception type the timeline synchronization code throws for inconsistent change logs, with the
 * standard constructors plus the serialization constructor that a [Serializable] exception needs.
 */
using System;
using System.Runtime.Serialization;

namespace ManicTime.Client
{
    [Serializable]
    public class TimelineSynchronizationException : Exception
    {
        public TimelineSynchronizationException()
        {
        }

        public TimelineSynchronizationException(string message)
            : base(message)
        {
        }

        public TimelineSynchronizationException(string message, Exception inner)
            : base(message, inner)
        {
        }

        protected TimelineSynchronizationException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
