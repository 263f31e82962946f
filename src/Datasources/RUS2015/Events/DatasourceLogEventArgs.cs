/*
 * Holds an immutable log event: a level and its message, both set once in the constructor.
 */
using BravaLor.Datasources.RUS2015.Support;
using System;

namespace BravaLor.Datasources.RUS2015.Events
{
    public class DatasourceLogEventArgs : EventArgs
    {
        public DatasourceLogEventArgs(DatasourceLogLevel LogLevel, string Message)
        {
            this.LogLevel = LogLevel;
            this.Message = Message;
        }

        public DatasourceLogLevel LogLevel { get; }

        public string Message { get; }
    }
}
