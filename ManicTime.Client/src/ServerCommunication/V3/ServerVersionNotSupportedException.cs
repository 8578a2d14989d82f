/*
 * Exception for a server version the client cannot work with, carrying the lowest supported
 * version so a catcher can report it. The version survives serialization: GetObjectData stores it
 * under the property's name and the protected constructor reads it back by that same key.
 */
using System;
using System.Runtime.Serialization;

namespace ManicTime.Client.ServerCommunication.V3
{
    [Serializable]
    public class ServerVersionNotSupportedException : Exception
    {
        /// <summary>
        /// Lowest server version the thrower reports as supported; null if none was given.
        /// </summary>
        public Version MinSupportedVersion { get; }

        /// <summary>
        /// Chains to the full constructor with no inner exception.
        /// </summary>
        public ServerVersionNotSupportedException(string message, Version minSupportedVersion)
            : this(message, minSupportedVersion, null)
        {
        }

        public ServerVersionNotSupportedException(string message, Version minSupportedVersion, Exception inner)
            : base(message, inner)
        {
            MinSupportedVersion = minSupportedVersion;
        }

        protected ServerVersionNotSupportedException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            // The key must match the one written in GetObjectData; a stored null comes back as
            // null.
            MinSupportedVersion = (Version)info.GetValue(nameof(MinSupportedVersion), typeof(Version));
        }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            // Base data goes in first, so the message and inner exception travel with the version.
            base.GetObjectData(info, context);
            info.AddValue(nameof(MinSupportedVersion), MinSupportedVersion);
        }
    }
}
