using System;

namespace Oblatix.ManicTime.Shared.Logging
{
    /// <summary>
    /// An exception as plain data, for JSON.
    /// </summary>
    public class ExceptionInfo
    {
        public string Type { get; private set; }

        public string Message { get; private set; }

        public string StackTrace { get; private set; }

        public ExceptionInfo Inner { get; private set; }

        /// <summary>
        /// Null for a null exception.
        /// </summary>
        public static ExceptionInfo Create(Exception ex)
        {
            return ex == null
                ? null
                : new ExceptionInfo { Type = ex.GetType().FullName, Message = ex.Message, StackTrace = ex.StackTrace, Inner = Create(ex.InnerException) };
        }
    }
}
