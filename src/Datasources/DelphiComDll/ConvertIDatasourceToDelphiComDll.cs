/*
 * Wraps an IDatasource so a COM host can call it. Each call passes straight to the wrapped
 * datasource, and results that are objects or collections come back as JSON strings. The
 * constructor subscribes to the datasource's log and progress events and re-raises them through
 * plain-typed delegates. The log level is sent as its enum's integer, so Warning arrives as 4. The
 * class keeps only the datasource reference, so the call order and read state are the wrapped
 * datasource's.
 */
using BravaLor.Datasources.DelphiComDll.Interface;
using BravaLor.Datasources.RUS2015.Interface;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Runtime.InteropServices;

namespace BravaLor.Datasources.DelphiComDll
{
    public delegate void OnLogDelegate(int LogLevel, string Message);

    public delegate void OnProgressInfoDelegate(string Description, int Progress, int TotalRecords);

    [
    ComVisible(true),
    Guid("27BF4573-21C2-4BFC-9608-CD2410A1B6D7"),
    ClassInterface(ClassInterfaceType.None)
    ]
    public class ConvertIDatasourceToDelphiComDll : IDatasourceDelphiComDll
    {
        readonly IDatasource _datasource;

        public event OnLogDelegate OnLog;

        public event OnProgressInfoDelegate OnProgressInfo;

        public ConvertIDatasourceToDelphiComDll(IDatasource Datasource)
        {
            _datasource = Datasource;

            //Numbers that are not known reach the host as -1
            _datasource.OnLog += (sender, e) => OnLog?.Invoke((int)e.LogLevel, e.Message);
            _datasource.OnProgressInfo += (sender, e) => OnProgressInfo?.Invoke(e.Description, e.Progress ?? -1, e.TotalRecords ?? -1);
        }

        public string Initialize(string JsonDatasourceSettings, bool FullImport)
        {
            return _datasource.Initialize(JsonDatasourceSettings, FullImport);
        }

        public string AutoCreateFields()
        {
            // StringEnumConverter writes each FieldType by name, so Phone goes out as "Phone"
            // rather than 2, which is the form the settings test reads back.
            return JsonConvert.SerializeObject(_datasource.AutoCreateFields(), new StringEnumConverter());
        }

        public int GetTotalRecords()
        {
            return _datasource.GetTotalRecords();
        }

        public void PrepareForPreview(int PreviewSize)
        {
            _datasource.PrepareForPreview(PreviewSize);
        }

        public void PrepareForRead()
        {
            _datasource.PrepareForRead();
        }

        public string ReadNextData(int Portion)
        {
            // Newtonsoft turns a null sequence into the text null and an empty one into [], so the
            // host gets one of these when a portion has no records.
            return JsonConvert.SerializeObject(_datasource.ReadNextData(Portion));
        }

        public bool FinishedReading
        {
            get
            {
                return _datasource.FinishedReading;
            }
        }

        public void FinalizeDatasource()
        {
            _datasource.FinalizeDatasource();
        }

        public string GetInfo(string JsonDatasourceGetInfoRequest)
        {
            return JsonConvert.SerializeObject(_datasource.GetInfo(JsonDatasourceGetInfoRequest));
        }
    }
}
