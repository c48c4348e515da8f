namespace Nordetra.Diagnostics
{
    using System;
    using System.Diagnostics;
    using System.Globalization;

    /// <summary>
    /// Writes formatted trace events through a TraceSource; the source's level decides which
    /// events are written.
    /// </summary>
    public class DiagnosticUtility
    {
        private readonly TraceSource _source;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="source"></param>
        public DiagnosticUtility(TraceSource source)
        {
            _source = source;
        }

        /// <summary>
        /// Formats the message and writes it as an event of the given type and id; an exception or
        /// data object, when given, goes out with it.
        /// </summary>
        public void Trace(TraceEventType eventType, int id, Exception exception, object data, string format, params object[] args)
        {
            String message = String.Format(CultureInfo.InvariantCulture, format, args);
            if (exception != null)
                message += Environment.NewLine + exception;
            if (data != null)
                message += Environment.NewLine + data;
            _source.TraceEvent(eventType, id, message);
        }
    }
}
