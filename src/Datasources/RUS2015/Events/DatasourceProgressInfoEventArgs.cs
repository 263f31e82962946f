/*
 * Holds immutable progress event data: a description and nullable progress and total, which the
 * COM adapter sends as -1 when null.
 */
using System;

namespace BravaLor.Datasources.RUS2015.Events
{
    public class DatasourceProgressInfoEventArgs : EventArgs
    {
        public DatasourceProgressInfoEventArgs(string Description, int? Progress, int? TotalRecords)
        {
            this.Description = Description;
            this.Progress = Progress;
            this.TotalRecords = TotalRecords;
        }

        public string Description { get; }

        public int? Progress { get; }

        public int? TotalRecords { get; }
    }
}
