/*
 * Writes error-level events with event id 0 to a TraceSource named System.Reactive.Contrib,
 * filling a format string from its arguments.
 */
using System.Diagnostics;

namespace System.Reactive.Contrib.Helpers
{
    internal static class TraceSourceHelper
    {
        private static readonly TraceSource s_traceSource = new TraceSource("System.Reactive.Contrib");

        public static void Error(string format, params object[] args)
        {
            s_traceSource.TraceEvent(TraceEventType.Error, 0, format, args);
        }
    }
}
