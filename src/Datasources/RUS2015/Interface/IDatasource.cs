/*
 * Defines what a datasource offers: JSON settings in, field definitions, a count, records read in
 * portions until FinishedReading, and info answers as objects. Log and progress come as standard
 * EventHandler events.
 */
using BravaLor.Datasources.RUS2015.Events;
using BravaLor.Datasources.RUS2015.Support;
using System;
using System.Collections.Generic;

namespace BravaLor.Datasources.RUS2015.Interface
{
    public interface IDatasource
    {
        event EventHandler<DatasourceLogEventArgs> OnLog;

        event EventHandler<DatasourceProgressInfoEventArgs> OnProgressInfo;

        string Initialize(string JsonDatasourceSettings, bool FullImport);

        IEnumerable<DatasourceField> AutoCreateFields();

        int GetTotalRecords();

        void PrepareForPreview(int PreviewSize);

        void PrepareForRead();

        IEnumerable<object> ReadNextData(int Portion);

        bool FinishedReading { get; }

        void FinalizeDatasource();

        object GetInfo(string JsonDatasourceGetInfoRequest);
    }
}
