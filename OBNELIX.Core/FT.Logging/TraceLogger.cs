/*
 * Writes leveled log lines to System.Diagnostics.Trace listeners, gated by one TraceSwitch that
 * all TraceLogger instances share. Each public method checks the switch level first and only then
 * builds its text. Every message ends up in Write, which prefixes the local time, the level and
 * the logger's name. Profiling pairs a start call with an end call under the same key and times
 * the gap with a per-instance Stopwatch.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using OBNELIX.Helper;
using OBNELIX.Logging.ExtraErrorsLogger;

namespace FT.Logging
{
    /// <summary>
    /// Produces message text on demand; the logger invokes it only when Verbose output is on, so
    /// costly text is never built otherwise.
    /// </summary>
    public delegate string AbstractLogMessageGenerator();

    public interface IAbstractLogger
    {
        void Debug(AbstractLogMessageGenerator generator);
        void Debug(string format, params object[] args);
        void Info(string format, params object[] args);
        void Warn(string message);
        void Error(string message);
        void ErrorException(string message, Exception ex, ExtraErrorInfo extraErrorInfo = null);
        void Trace(AbstractLogMessageGenerator generator);
        void ProfilingStartLog(string key, LoggerProfilerType profilerType = default, bool logStart = false);
        void ProfilingEndLog(string key, string message = null);
    }

    public class TraceLogger : IAbstractLogger
    {
        // Level of the messages written; Debug, Trace and profiling messages need Verbose.
        public static readonly TraceSwitch Switch = new TraceSwitch("OBNELIX", "OBNELIX logging", "Info");

        private readonly string name;
        /// <summary>
        /// Running stopwatches by profiling key; the concurrent dictionary lets starts and ends for
        /// different keys come from several threads.
        /// </summary>
        private readonly ConcurrentDictionary<string, Stopwatch> profilers = new ConcurrentDictionary<string, Stopwatch>();

        public TraceLogger(string name)
        {
            this.name = name;
        }

        public void Debug(AbstractLogMessageGenerator generator)
        {
            if (Switch.TraceVerbose)
            {
                Write("DEBUG", generator());
            }
        }

        public void Debug(string format, params object[] args)
        {
            if (Switch.TraceVerbose)
            {
                Write("DEBUG", Format(format, args));
            }
        }

        public void Info(string format, params object[] args)
        {
            if (Switch.TraceInfo)
            {
                Write("INFO", Format(format, args));
            }
        }

        public void Warn(string message)
        {
            if (Switch.TraceWarning)
            {
                Write("WARN", message);
            }
        }

        public void Error(string message)
        {
            if (Switch.TraceError)
            {
                Write("ERROR", message);
            }
        }

        public void ErrorException(string message, Exception ex, ExtraErrorInfo extraErrorInfo = null)
        {
            if (Switch.TraceError)
            {
                // The extra info is appended through its string form after a space, then the
                // exception's ToString, which includes its type and stack trace, on a new line.
                Write("ERROR", message + (extraErrorInfo == null ? string.Empty : " " + extraErrorInfo) + Environment.NewLine + ex);
            }
        }

        public void Trace(AbstractLogMessageGenerator generator)
        {
            if (Switch.TraceVerbose)
            {
                Write("TRACE", generator());
            }
        }

        public void ProfilingStartLog(string key, LoggerProfilerType profilerType = default, bool logStart = false)
        {
            // Starting a key that is already running replaces its stopwatch, so the earlier start
            // is lost; timing runs whatever the switch level.
            profilers[key] = Stopwatch.StartNew();
            if (logStart && Switch.TraceVerbose)
            {
                Write("PROFILE", key + " started");
            }
        }

        public void ProfilingEndLog(string key, string message = null)
        {
            // An unknown or already ended key logs nothing; the entry is removed even when Verbose
            // is off, so the dictionary does not keep it.
            if (profilers.TryRemove(key, out var stopwatch) && Switch.TraceVerbose)
            {
                Write("PROFILE", string.Format("{0} took {1} ms{2}", key, stopwatch.ElapsedMilliseconds, message == null ? string.Empty : ": " + message));
            }
        }

        private static string Format(string format, object[] args)
        {
            // Without arguments the text is used as is, so braces in a plain message do not make
            // string.Format throw.
            return args == null || args.Length == 0 ? format : string.Format(format, args);
        }

        private void Write(string level, string message)
        {
            // Each line reads: local timestamp with milliseconds, level, logger name in brackets,
            // message.
            System.Diagnostics.Trace.WriteLine(string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} {1} [{2}] {3}", DateTime.Now, level, name, message));
        }
    }
}
