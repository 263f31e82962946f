/*
 * Holds immutable event data for endpoint progress: a progress count that is always set and a
 * total that may be null.
 */
using System;

namespace BravaLor.Datasources.RUS2015.Events
{
    public class DatasourceEndpointProgressInfoEventArgs : EventArgs
    {
        public DatasourceEndpointProgressInfoEventArgs(int Progress, int? TotalRecords)
        {
            this.Progress = Progress;
            this.TotalRecords = TotalRecords;
        }

        public int Progress { get; }

        public int? TotalRecords { get; }
    }
}
