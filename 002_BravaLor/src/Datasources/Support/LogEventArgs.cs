/*
 * Carries a log message and its severity to event handlers; LogLevel values rise from Off (0) to
 * Trace (5).
 */
using System;

namespace BravaLor.Datasources.Support
{
    public enum LogLevel { Off, Error, Warning, Info, Debug, Trace }
    public class LogEventArgs : EventArgs
    {
        private readonly LogLevel _level;
        public LogEventArgs(LogLevel level, string message)
        {
            _level = level;
            Message = message;
        }

        public string Message { get; private set; }
        public LogLevel Level { get { return _level; } }
    }
}
