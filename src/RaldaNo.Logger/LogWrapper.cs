/*
 * A logging interface with one implementation that writes through System.Diagnostics.Trace.
 * LogWrapperManager hands out a wrapper tagged with a type's full name, and the Format methods
 * build their text before passing it to the plain methods. Where the output ends up depends on the
 * configured Trace listeners.
 */
using System;
using System.Diagnostics;

namespace RaldaNo.Logger
{
    public interface ILogWrapper
    {
        void Info(string message);

        void InfoFormat(string format, params object[] args);

        void Debug(string message);

        void DebugFormat(string format, params object[] args);

        void Error(string message, Exception exception);

        void Fatal(string message, Exception exception);
    }

    /// <summary>
    /// Hands out loggers that write through System.Diagnostics.Trace, one per type.
    /// </summary>
    public static class LogWrapperManager
    {
        public static ILogWrapper GetLogWrapper(Type type)
        {
            // A null type gives an empty category, and each call makes a new wrapper; none is
            // cached.
            return new TraceLogWrapper(type?.FullName ?? "");
        }

        private class TraceLogWrapper : ILogWrapper
        {
            private readonly string m_Category;

            public TraceLogWrapper(string category)
            {
                m_Category = category;
            }

            public void Info(string message) => Trace.TraceInformation("{0}: {1}", m_Category, message);

            public void InfoFormat(string format, params object[] args) => Info(string.Format(format, args));

            /// <summary>
            /// Debug goes through Trace.WriteLine with the category, so it carries no information
            /// or error level.
            /// </summary>
            public void Debug(string message) => Trace.WriteLine(message, m_Category);

            public void DebugFormat(string format, params object[] args) => Debug(string.Format(format, args));

            public void Error(string message, Exception exception) => Trace.TraceError("{0}: {1} {2}", m_Category, message, exception);

            /// <summary>
            /// Fatal is written at the same error level as Error and is set apart only by the word
            /// FATAL.
            /// </summary>
            public void Fatal(string message, Exception exception) => Trace.TraceError("{0}: FATAL {1} {2}", m_Category, message, exception);
        }
    }
}
