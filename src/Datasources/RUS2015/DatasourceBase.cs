/*
 * Gives datasources a template in which each public IDatasource member forwards to a protected
 * abstract method with a Datasource prefix. A subclass implements only those methods, while this
 * base owns the events. Subclasses report through the fire helpers, each of which raises its event
 * only when something is subscribed.
 */
using BravaLor.Datasources.RUS2015.Events;
using BravaLor.Datasources.RUS2015.Interface;
using BravaLor.Datasources.RUS2015.Support;
using System;
using System.Collections.Generic;

namespace BravaLor.Datasources.RUS2015
{
    public abstract class DatasourceBase : IDatasource
    {
        public event EventHandler<DatasourceLogEventArgs> OnLog;

        public event EventHandler<DatasourceProgressInfoEventArgs> OnProgressInfo;

        /// <summary>
        /// This event is protected and not part of IDatasource, so only this class and its
        /// subclasses can subscribe, and the COM adapter never passes these reports on.
        /// </summary>
        protected event EventHandler<DatasourceEndpointProgressInfoEventArgs> OnEndpointProgressInfo;

        /// <summary>
        /// Only a subclass can set this, and the base never does, so a caller's loop on
        /// FinishedReading ends only when the subclass sets it true.
        /// </summary>
        public bool FinishedReading { get; protected set; }

        public string Initialize(string JsonDatasourceSettings, bool FullImport)
        {
            return DatasourceInitialize(JsonDatasourceSettings, FullImport);
        }

        public IEnumerable<DatasourceField> AutoCreateFields()
        {
            return DatasourceAutoCreateFields();
        }

        public int GetTotalRecords()
        {
            return DatasourceGetTotalRecords();
        }

        public void PrepareForPreview(int PreviewSize)
        {
            DatasourcePrepareForPreview(PreviewSize);
        }

        public void PrepareForRead()
        {
            DatasourcePrepareForRead();
        }

        public IEnumerable<object> ReadNextData(int Portion)
        {
            return DatasourceReadNextData(Portion);
        }

        public void FinalizeDatasource()
        {
            DatasourceFinalize();
        }

        public object GetInfo(string JsonDatasourceGetInfoRequest)
        {
            return DatasourceGetInfo(JsonDatasourceGetInfoRequest);
        }

        protected abstract string DatasourceInitialize(string JsonDatasourceSettings, bool FullImport);

        protected abstract IEnumerable<DatasourceField> DatasourceAutoCreateFields();

        protected abstract int DatasourceGetTotalRecords();

        protected abstract void DatasourcePrepareForPreview(int PreviewSize);

        protected abstract void DatasourcePrepareForRead();

        protected abstract IEnumerable<object> DatasourceReadNextData(int Portion);

        protected abstract void DatasourceFinalize();

        protected abstract object DatasourceGetInfo(string JsonDatasourceGetInfoRequest);

        protected void fireLog(DatasourceLogLevel LogLevel, string Message)
        {
            OnLog?.Invoke(this, new DatasourceLogEventArgs(LogLevel, Message));
        }

        protected void fireProgressInfo(string Description)
        {
            // Both numbers go out as null, so fireProgressInfo("X") reaches a COM host as ("X",
            // -1, -1).
            fireProgressInfo(Description, null, null);
        }

        protected void fireProgressInfo(string Description, int? Progress, int? TotalRecords)
        {
            OnProgressInfo?.Invoke(this, new DatasourceProgressInfoEventArgs(Description, Progress, TotalRecords));
        }

        /// <summary>
        /// Progress is required here, while the total may be null.
        /// </summary>
        protected void fireDatasourceEndpointProgressInfo(int Progress, int? TotalRecords)
        {
            OnEndpointProgressInfo?.Invoke(this, new DatasourceEndpointProgressInfoEventArgs(Progress, TotalRecords));
        }
    }
}
