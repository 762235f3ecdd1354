/*
 * GetLogger builds a new TraceLog on every call, holding only the type's short name plus ": ",
 * which is put in front of each format string before Trace fills in the arguments.
 */
using System;
using System.Diagnostics;

namespace FilrLog
{
    /// <summary>
    /// Hands the log on to System.Diagnostics.Trace; the program adds a trace listener where it wants the log.
    /// </summary>
    public static class FilrLogManager
    {
        public static IFilrLog GetLogger(Type type)
        {
            return new TraceLog(type.Name + ": ");
        }

        private class TraceLog : IFilrLog
        {
            private readonly string _prefix;

            public TraceLog(string prefix)
            {
                _prefix = prefix;
            }

            public void Info(string format, params object[] args)
            {
                // Example: a logger for IpcClient calling Info("sent {0}", "sync") writes
                // "IpcClient: sent sync" at information level.
                Trace.TraceInformation(_prefix + format, args);
            }

            public void Warn(string format, params object[] args)
            {
                Trace.TraceWarning(_prefix + format, args);
            }

            public void Error(string format, params object[] args)
            {
                Trace.TraceError(_prefix + format, args);
            }
        }
    }
}
